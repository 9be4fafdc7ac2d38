// The part of the Mediator source generator's output that Mediator.g.cs relies on: the command
// handler wrapper and the AddMediator registration.
namespace Mediator
{
    /// <summary>Options of AddMediator.</summary>
    public sealed class MediatorOptions
    {
        public Microsoft.Extensions.DependencyInjection.ServiceLifetime ServiceLifetime { get; set; } = Microsoft.Extensions.DependencyInjection.ServiceLifetime.Singleton;
    }

    [System.CodeDom.Compiler.GeneratedCode("Mediator.SourceGenerator", "2.1.0.0")]
    internal sealed class CommandClassHandlerWrapper<TRequest, TResponse>
        where TRequest : class, ICommand<TResponse>
    {
        private readonly MessageHandlerDelegate<TRequest, TResponse> _rootHandler;

        public CommandClassHandlerWrapper(
            ICommandHandler<TRequest, TResponse> concreteHandler,
            System.Collections.Generic.IEnumerable<IPipelineBehavior<TRequest, TResponse>> pipelineBehaviours)
        {
            var handler = new MessageHandlerDelegate<TRequest, TResponse>(concreteHandler.Handle);

            foreach (var pipeline in System.Linq.Enumerable.Reverse(pipelineBehaviours))
            {
                var handlerCopy = handler;
                var pipelineCopy = pipeline;

                handler = (message, cancellationToken) => pipelineCopy.Handle(message, handlerCopy, cancellationToken);
            }

            _rootHandler = handler;
        }

        public System.Threading.Tasks.ValueTask<TResponse> Handle(TRequest request, System.Threading.CancellationToken cancellationToken)
        {
            return _rootHandler(request, cancellationToken);
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    [System.CodeDom.Compiler.GeneratedCode("Mediator.SourceGenerator", "2.1.0.0")]
    public static class MediatorDependencyInjectionExtensions
    {
        /// <summary>Registers the Mediator, the command handlers of this assembly and their wrappers.</summary>
        public static IServiceCollection AddMediator(this IServiceCollection services, System.Action<global::Mediator.MediatorOptions>? options = null)
        {
            var config = new global::Mediator.MediatorOptions();
            options?.Invoke(config);
            var lifetime = config.ServiceLifetime;

            services.Add(new ServiceDescriptor(typeof(global::Mediator.Mediator), typeof(global::Mediator.Mediator), lifetime));
            services.Add(new ServiceDescriptor(typeof(global::Mediator.IMediator), sp => sp.GetRequiredService<global::Mediator.Mediator>(), lifetime));
            services.Add(new ServiceDescriptor(typeof(global::Mediator.ISender), sp => sp.GetRequiredService<global::Mediator.Mediator>(), lifetime));
            services.Add(new ServiceDescriptor(typeof(global::Mediator.IPublisher), sp => sp.GetRequiredService<global::Mediator.Mediator>(), lifetime));
            services.Add(new ServiceDescriptor(typeof(global::Mediator.CommandClassHandlerWrapper<,>), typeof(global::Mediator.CommandClassHandlerWrapper<,>), lifetime));

            foreach (var type in typeof(MediatorDependencyInjectionExtensions).Assembly.GetTypes())
            {
                if (!type.IsClass || type.IsAbstract)
                {
                    continue;
                }
                foreach (var handlerInterface in type.GetInterfaces())
                {
                    if (handlerInterface.IsGenericType && handlerInterface.GetGenericTypeDefinition() == typeof(global::Mediator.ICommandHandler<,>))
                    {
                        services.Add(new ServiceDescriptor(handlerInterface, type, lifetime));
                    }
                }
            }

            services.AddSingleton<Dummy>();
            return services;
        }

        public sealed class Dummy
        {
        }
    }
}
