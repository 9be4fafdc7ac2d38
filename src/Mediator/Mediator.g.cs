namespace Mediator
{
    [System.CodeDom.Compiler.GeneratedCode("Mediator.SourceGenerator", "2.1.0.0")]
    [System.Diagnostics.DebuggerNonUserCode]
    [System.Diagnostics.DebuggerStepThrough]
   internal sealed class StreamQueryClassHandlerWrapper<TRequest, TResponse>
    where TRequest : class, IStreamQuery<TResponse>
    {
        private readonly StreamHandlerDelegate<TRequest, TResponse> _rootHandler;

        public StreamQueryClassHandlerWrapper(
            IStreamQueryHandler<TRequest, TResponse> concreteHandler,
            System.Collections.Generic.IEnumerable<IStreamPipelineBehavior<TRequest, TResponse>> pipelineBehaviours)
        {
            var handler = new StreamHandlerDelegate<TRequest, TResponse>(concreteHandler.Handle);

            foreach (var pipeline in System.Linq.Enumerable.Reverse(pipelineBehaviours))
            {
                var handlerCopy = handler;
                var pipelineCopy = pipeline;

                handler = (message, cancellationToken) => pipelineCopy.Handle(message, handlerCopy, cancellationToken);
            }

            _rootHandler = handler;
        }

        public System.Collections.Generic.IAsyncEnumerable<TResponse> Handle(
            TRequest request,
            System.Threading.CancellationToken cancellationToken)
        {
            return _rootHandler(request, cancellationToken);
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("Mediator.SourceGenerator", "2.1.0.0")]
    [System.Diagnostics.DebuggerNonUserCode]
    [System.Diagnostics.DebuggerStepThrough]
    internal sealed class StreamQueryStructHandlerWrapper<TRequest, TResponse>
    where TRequest : struct, IStreamQuery<TResponse>
    {
        private readonly StreamHandlerDelegate<TRequest, TResponse> _rootHandler;

        public StreamQueryStructHandlerWrapper(
            IStreamQueryHandler<TRequest, TResponse> concreteHandler,
            System.Collections.Generic.IEnumerable<IStreamPipelineBehavior<TRequest, TResponse>> pipelineBehaviours)
        {
            var handler = new StreamHandlerDelegate<TRequest, TResponse>(concreteHandler.Handle);

            foreach (var pipeline in System.Linq.Enumerable.Reverse(pipelineBehaviours))
            {
                var handlerCopy = handler;
                var pipelineCopy = pipeline;

                handler = (message, cancellationToken) => pipelineCopy.Handle(message, handlerCopy, cancellationToken);
            }

            _rootHandler = handler;
        }

        public System.Collections.Generic.IAsyncEnumerable<TResponse> Handle(
            TRequest request,
            System.Threading.CancellationToken cancellationToken)
        {
            return _rootHandler(request, cancellationToken);
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("Mediator.SourceGenerator", "2.1.0.0")]
    [System.Diagnostics.DebuggerNonUserCode]
    [System.Diagnostics.DebuggerStepThrough]
    public sealed class Mediator : IMediator
    {
        public static Microsoft.Extensions.DependencyInjection.ServiceLifetime ServiceLifetime { get; } = Microsoft.Extensions.DependencyInjection.ServiceLifetime.Transient;

        private readonly System.IServiceProvider _sp;

        private DICache _diCache;

        private readonly System.Func<System.Collections.Generic.IEnumerable<object>, int> _getServicesLength;

        public Mediator(System.IServiceProvider sp)
        {
            _sp = sp;
            _diCache = new DICache(_sp);
            _getServicesLength = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetServices<Microsoft.Extensions.DependencyInjection.MediatorDependencyInjectionExtensions.Dummy>(sp) is Microsoft.Extensions.DependencyInjection.MediatorDependencyInjectionExtensions.Dummy[]
              ? static s => ((object[])s).Length
              : s => System.Linq.Enumerable.Count(s);
        }

        readonly struct DICache
        {
            private readonly System.IServiceProvider _sp;

            public CommandClassHandlerWrapper<gardenor.lims.autovalidation.CreateUpdateResultCommand, gardenor.lims.common.ExecutionResult> Wrapper_For_gardenor_lims_autovalidation_CreateUpdateResultCommand => Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<CommandClassHandlerWrapper<gardenor.lims.autovalidation.CreateUpdateResultCommand, gardenor.lims.common.ExecutionResult>>(_sp);

            public CommandClassHandlerWrapper<gardenor.lims.autovalidation.CQRS.CheckQcStatus.CheckQCStatusCommand, gardenor.lims.common.ExecutionResult> Wrapper_For_gardenor_lims_autovalidation_CQRS_CheckQcStatus_CheckQCStatusCommand => Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<CommandClassHandlerWrapper<gardenor.lims.autovalidation.CQRS.CheckQcStatus.CheckQCStatusCommand, gardenor.lims.common.ExecutionResult>>(_sp);

            public CommandClassHandlerWrapper<gardenor.lims.autovalidation.CQRS.DeltaCheck.DeltaCheckCommand, gardenor.lims.common.ExecutionResult> Wrapper_For_gardenor_lims_autovalidation_CQRS_DeltaCheck_DeltaCheckCommand => Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<CommandClassHandlerWrapper<gardenor.lims.autovalidation.CQRS.DeltaCheck.DeltaCheckCommand, gardenor.lims.common.ExecutionResult>>(_sp);

            public CommandClassHandlerWrapper<gardenor.lims.autovalidation.CQRS.LinearityCheck.LinearityCheckCommand, gardenor.lims.common.ExecutionResult> Wrapper_For_gardenor_lims_autovalidation_CQRS_LinearityCheck_LinearityCheckCommand => Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<CommandClassHandlerWrapper<gardenor.lims.autovalidation.CQRS.LinearityCheck.LinearityCheckCommand, gardenor.lims.common.ExecutionResult>>(_sp);

            public CommandClassHandlerWrapper<gardenor.lims.autovalidation.CQRS.StopResult.StopResultCommand, gardenor.lims.common.ExecutionResult> Wrapper_For_gardenor_lims_autovalidation_CQRS_StopResult_StopResultCommand => Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<CommandClassHandlerWrapper<gardenor.lims.autovalidation.CQRS.StopResult.StopResultCommand, gardenor.lims.common.ExecutionResult>>(_sp);

            public CommandClassHandlerWrapper<gardenor.lims.autovalidation.CQRS.ValidateUserRules.ValidateUserRulesCommand, gardenor.lims.common.ExecutionResult> Wrapper_For_gardenor_lims_autovalidation_CQRS_ValidateUserRules_ValidateUserRulesCommand => Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<CommandClassHandlerWrapper<gardenor.lims.autovalidation.CQRS.ValidateUserRules.ValidateUserRulesCommand, gardenor.lims.common.ExecutionResult>>(_sp);

            public CommandClassHandlerWrapper<gardenor.lims.autovalidation.CQRS.UpdateResultValidationClarityCommand, gardenor.lims.common.ExecutionResult> Wrapper_For_gardenor_lims_autovalidation_CQRS_UpdateResultValidationClarityCommand => Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<CommandClassHandlerWrapper<gardenor.lims.autovalidation.CQRS.UpdateResultValidationClarityCommand, gardenor.lims.common.ExecutionResult>>(_sp);

            public CommandClassHandlerWrapper<gardenor.lims.autovalidation.CQRS.RuleAction.RuleActionCommand, gardenor.lims.common.ExecutionResult> Wrapper_For_gardenor_lims_autovalidation_CQRS_RuleAction_RuleActionCommand => Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<CommandClassHandlerWrapper<gardenor.lims.autovalidation.CQRS.RuleAction.RuleActionCommand, gardenor.lims.common.ExecutionResult>>(_sp);

            public DICache(System.IServiceProvider sp)
            {
                _sp = sp;
            }
        }
      public System.Threading.Tasks.ValueTask<gardenor.lims.common.ExecutionResult> Send(gardenor.lims.autovalidation.CreateUpdateResultCommand message, System.Threading.CancellationToken cancellationToken = default)
        {
            ThrowIfNull(message, nameof(message));
            return _diCache.Wrapper_For_gardenor_lims_autovalidation_CreateUpdateResultCommand.Handle(message, cancellationToken);
        }


      public System.Threading.Tasks.ValueTask<gardenor.lims.common.ExecutionResult> Send(gardenor.lims.autovalidation.CQRS.CheckQcStatus.CheckQCStatusCommand message, System.Threading.CancellationToken cancellationToken = default)
        {
            ThrowIfNull(message, nameof(message));
            return _diCache.Wrapper_For_gardenor_lims_autovalidation_CQRS_CheckQcStatus_CheckQCStatusCommand.Handle(message, cancellationToken);
        }


      public System.Threading.Tasks.ValueTask<gardenor.lims.common.ExecutionResult> Send(gardenor.lims.autovalidation.CQRS.DeltaCheck.DeltaCheckCommand message, System.Threading.CancellationToken cancellationToken = default)
        {
            ThrowIfNull(message, nameof(message));
            return _diCache.Wrapper_For_gardenor_lims_autovalidation_CQRS_DeltaCheck_DeltaCheckCommand.Handle(message, cancellationToken);
        }


      public System.Threading.Tasks.ValueTask<gardenor.lims.common.ExecutionResult> Send(gardenor.lims.autovalidation.CQRS.LinearityCheck.LinearityCheckCommand message, System.Threading.CancellationToken cancellationToken = default)
        {
            ThrowIfNull(message, nameof(message));
            return _diCache.Wrapper_For_gardenor_lims_autovalidation_CQRS_LinearityCheck_LinearityCheckCommand.Handle(message, cancellationToken);
        }


      public System.Threading.Tasks.ValueTask<gardenor.lims.common.ExecutionResult> Send(gardenor.lims.autovalidation.CQRS.StopResult.StopResultCommand message, System.Threading.CancellationToken cancellationToken = default)
        {
            ThrowIfNull(message, nameof(message));
            return _diCache.Wrapper_For_gardenor_lims_autovalidation_CQRS_StopResult_StopResultCommand.Handle(message, cancellationToken);
        }


      public System.Threading.Tasks.ValueTask<gardenor.lims.common.ExecutionResult> Send(gardenor.lims.autovalidation.CQRS.ValidateUserRules.ValidateUserRulesCommand message, System.Threading.CancellationToken cancellationToken = default)
        {
            ThrowIfNull(message, nameof(message));
            return _diCache.Wrapper_For_gardenor_lims_autovalidation_CQRS_ValidateUserRules_ValidateUserRulesCommand.Handle(message, cancellationToken);
        }

      public System.Threading.Tasks.ValueTask<gardenor.lims.common.ExecutionResult> Send(gardenor.lims.autovalidation.CQRS.UpdateResultValidationClarityCommand message, System.Threading.CancellationToken cancellationToken = default)
        {
            ThrowIfNull(message, nameof(message));
            return _diCache.Wrapper_For_gardenor_lims_autovalidation_CQRS_UpdateResultValidationClarityCommand.Handle(message, cancellationToken);
        }

      public System.Threading.Tasks.ValueTask<gardenor.lims.common.ExecutionResult> Send(gardenor.lims.autovalidation.CQRS.RuleAction.RuleActionCommand message, System.Threading.CancellationToken cancellationToken = default)
        {
            ThrowIfNull(message, nameof(message));
            return _diCache.Wrapper_For_gardenor_lims_autovalidation_CQRS_RuleAction_RuleActionCommand.Handle(message, cancellationToken);
        }

        public System.Threading.Tasks.ValueTask<TResponse> Send<TResponse>(IRequest<TResponse> request, System.Threading.CancellationToken cancellationToken = default)
        {
            ThrowInvalidMessage(request);
            return default;
        }

        public System.Collections.Generic.IAsyncEnumerable<TResponse> CreateStream<TResponse>(
            IStreamRequest<TResponse> request,
            System.Threading.CancellationToken cancellationToken = default)
        {
            ThrowInvalidMessage(request);
            return null;
        }

        public System.Threading.Tasks.ValueTask<TResponse> Send<TResponse>(ICommand<TResponse> command, System.Threading.CancellationToken cancellationToken = default)
        {
            if (command is gardenor.lims.autovalidation.CreateUpdateResultCommand createupdateresultcommand)
            {
                var task = Send(createupdateresultcommand, cancellationToken);
                return System.Runtime.CompilerServices.Unsafe.As<System.Threading.Tasks.ValueTask<gardenor.lims.common.ExecutionResult>, System.Threading.Tasks.ValueTask<TResponse>>(ref task);
            }
            if (command is gardenor.lims.autovalidation.CQRS.CheckQcStatus.CheckQCStatusCommand checkqcstatuscommand)
            {
                var task = Send(checkqcstatuscommand, cancellationToken);
                return System.Runtime.CompilerServices.Unsafe.As<System.Threading.Tasks.ValueTask<gardenor.lims.common.ExecutionResult>, System.Threading.Tasks.ValueTask<TResponse>>(ref task);
            }
            if (command is gardenor.lims.autovalidation.CQRS.DeltaCheck.DeltaCheckCommand deltacheckcommand)
            {
                var task = Send(deltacheckcommand, cancellationToken);
                return System.Runtime.CompilerServices.Unsafe.As<System.Threading.Tasks.ValueTask<gardenor.lims.common.ExecutionResult>, System.Threading.Tasks.ValueTask<TResponse>>(ref task);
            }
            if (command is gardenor.lims.autovalidation.CQRS.LinearityCheck.LinearityCheckCommand linearitycheckcommand)
            {
                var task = Send(linearitycheckcommand, cancellationToken);
                return System.Runtime.CompilerServices.Unsafe.As<System.Threading.Tasks.ValueTask<gardenor.lims.common.ExecutionResult>, System.Threading.Tasks.ValueTask<TResponse>>(ref task);
            }
            if (command is gardenor.lims.autovalidation.CQRS.StopResult.StopResultCommand stopresultcommand)
            {
                var task = Send(stopresultcommand, cancellationToken);
                return System.Runtime.CompilerServices.Unsafe.As<System.Threading.Tasks.ValueTask<gardenor.lims.common.ExecutionResult>, System.Threading.Tasks.ValueTask<TResponse>>(ref task);
            }
            if (command is gardenor.lims.autovalidation.CQRS.ValidateUserRules.ValidateUserRulesCommand validateuserrulescommand)
            {
                var task = Send(validateuserrulescommand, cancellationToken);
                return System.Runtime.CompilerServices.Unsafe.As<System.Threading.Tasks.ValueTask<gardenor.lims.common.ExecutionResult>, System.Threading.Tasks.ValueTask<TResponse>>(ref task);
            }

            if (command is gardenor.lims.autovalidation.CQRS.UpdateResultValidationClarityCommand updateresultvalidationclaritycommand)
            {
                var task = Send(updateresultvalidationclaritycommand, cancellationToken);
                return System.Runtime.CompilerServices.Unsafe.As<System.Threading.Tasks.ValueTask<gardenor.lims.common.ExecutionResult>, System.Threading.Tasks.ValueTask<TResponse>>(ref task);
            }

            if (command is gardenor.lims.autovalidation.CQRS.RuleAction.RuleActionCommand ruleactioncommand)
            {
                var task = Send(ruleactioncommand, cancellationToken);
                return System.Runtime.CompilerServices.Unsafe.As<System.Threading.Tasks.ValueTask<gardenor.lims.common.ExecutionResult>, System.Threading.Tasks.ValueTask<TResponse>>(ref task);
            }

            ThrowArgumentNullOrInvalidMessage(command, nameof(command));
            return default;
        }

        public System.Collections.Generic.IAsyncEnumerable<TResponse> CreateStream<TResponse>(
            IStreamCommand<TResponse> command,
            System.Threading.CancellationToken cancellationToken = default)
        {
            ThrowInvalidMessage(command);
            return null;
        }

        public System.Collections.Generic.IAsyncEnumerable<object?> CreateStream(
            object message,
            System.Threading.CancellationToken cancellationToken = default)
        {
            ThrowInvalidMessage(message);
            return null;
        }

        public System.Threading.Tasks.ValueTask<TResponse> Send<TResponse>(IQuery<TResponse> query, System.Threading.CancellationToken cancellationToken = default)
        {
            ThrowInvalidMessage(query);
            return default;
        }

        public System.Collections.Generic.IAsyncEnumerable<TResponse> CreateStream<TResponse>(
            IStreamQuery<TResponse> query,
            System.Threading.CancellationToken cancellationToken = default)
        {
            ThrowInvalidMessage(query);
            return null;
        }

        public async System.Threading.Tasks.ValueTask<object?> Send(object message, System.Threading.CancellationToken cancellationToken = default)
        {
            switch (message)
            {
               case gardenor.lims.autovalidation.CreateUpdateResultCommand command:
               {
                  var result = await Send(command, cancellationToken).ConfigureAwait(false);
                  return result;
               }
               case gardenor.lims.autovalidation.CQRS.CheckQcStatus.CheckQCStatusCommand command:
               {
                  var result = await Send(command, cancellationToken).ConfigureAwait(false);
                  return result;
               }
               case gardenor.lims.autovalidation.CQRS.DeltaCheck.DeltaCheckCommand command:
               {
                  var result = await Send(command, cancellationToken).ConfigureAwait(false);
                  return result;
               }
               case gardenor.lims.autovalidation.CQRS.LinearityCheck.LinearityCheckCommand command:
               {
                  var result = await Send(command, cancellationToken).ConfigureAwait(false);
                  return result;
               }
               case gardenor.lims.autovalidation.CQRS.StopResult.StopResultCommand command:
               {
                  var result = await Send(command, cancellationToken).ConfigureAwait(false);
                  return result;
               }
               case gardenor.lims.autovalidation.CQRS.ValidateUserRules.ValidateUserRulesCommand command:
               {
                  var result = await Send(command, cancellationToken).ConfigureAwait(false);
                  return result;
               }
               case gardenor.lims.autovalidation.CQRS.UpdateResultValidationClarityCommand command:
               {
                  var result = await Send(command, cancellationToken).ConfigureAwait(false);
                  return result;
               }
               case gardenor.lims.autovalidation.CQRS.RuleAction.RuleActionCommand command:
               {
                  var result = await Send(command, cancellationToken).ConfigureAwait(false);
                  return result;
               }
               default:
                  ThrowArgumentNullOrInvalidMessage(message, nameof(message));
                  return default!;
            }
        }

        public System.Threading.Tasks.ValueTask Publish(
            object notification,
            System.Threading.CancellationToken cancellationToken = default
        )
        {
            switch (notification) {
                default:
                  return default;
            }
        }

        public System.Threading.Tasks.ValueTask Publish<TNotification>(
            TNotification notification,
            System.Threading.CancellationToken cancellationToken = default
        ) where TNotification : INotification
        {
            switch (notification) {
                default:
                {
                  return default;
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.DoesNotReturn]
        private static void ThrowInvalidMessage(object msg) => throw new MissingMessageHandlerException(msg);

        [System.Diagnostics.CodeAnalysis.DoesNotReturn]
        private static void ThrowArgumentNull(string paramName) => throw new System.ArgumentNullException(paramName);

        private static void ThrowIfNull<T>(T argument, string paramName)
        {
            if (argument is null)
                ThrowArgumentNull(paramName);
        }

        [System.Diagnostics.CodeAnalysis.DoesNotReturn]
        private static void ThrowArgumentNullOrInvalidMessage(object? msg, string paramName)
        {
            if (msg is null)
                ThrowArgumentNull(paramName);

            ThrowInvalidMessage(msg!);
        }

        [System.Diagnostics.CodeAnalysis.DoesNotReturn]
        private static void ThrowAggregateException(System.Collections.Generic.List<System.Exception> exceptions) => throw new System.AggregateException(exceptions);

        private static void MaybeThrowAggregateException(System.Collections.Generic.List<System.Exception>? exceptions)
        {
            if (exceptions is not null)
                ThrowAggregateException(exceptions);
        }
    }
}
