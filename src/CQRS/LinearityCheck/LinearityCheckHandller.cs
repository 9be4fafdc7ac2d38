/*
 * Turns a linearity check command into a generic rule action named "linearity_check" and sends it
 * back through the mediator, so the actual check runs in whichever handler serves
 * RuleAction.RuleActionCommand. The result id and dry-run flag pass through unchanged. The value
 * and the two bounds become named string parameters. The handler does no work of its own and
 * returns whatever the rule action handler returns.
 */
using gardenor.lims.autovalidation.StaticMapping;
using gardenor.lims.common;


namespace gardenor.lims.autovalidation.CQRS.LinearityCheck;

public sealed class LinearityCheckHandller : Mediator.ICommandHandler<LinearityCheckCommand,
    ExecutionResult>
{
    private readonly Mediator.IMediator Mediator;
    private readonly ILogger<LinearityCheckHandller> Logger;

    public LinearityCheckHandller(
        Mediator.IMediator mediator,
        ILogger<LinearityCheckHandller>
            logger
    )
    {
        Mediator = mediator;
        Logger = logger;
    }

    public async ValueTask<ExecutionResult> Handle(LinearityCheckCommand command,
        CancellationToken cancellationToken)
    {
        // Awaits the nested mediator call and passes on the caller's cancellation token, so
        // cancelling this command also cancels the rule action.
        return await Mediator.Send(new RuleAction.RuleActionCommand(
                ResultId: command.ResultId,
                RuleAction: new RuleAction.RuleActionInputDto()
                {
                    Name = "linearity_check",
                    Parameters =
                    [
                        new()
                        {
                            // The receiving rule action matches these parameter names, so renaming
                            // them changes which inputs it sees.
                            Name = "ResultValue",
                            Value = command.ResultValue
                        },
                        new()
                        {
                            Name = "LinearityMin",
                            Value = command.LinearityMin.ToString()
                        },
                        new()
                        {
                            Name = "LinearityMax",
                            Value = command.LinearityMax.ToString()
                        }
                    ]
                },
                DryRun: command.DryRun
            ), cancellationToken)
            .ConfigureAwait(false);
    }
}
