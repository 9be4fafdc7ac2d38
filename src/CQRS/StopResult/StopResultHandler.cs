/*
 * Handles a stop result command by calling the rule actions service directly, without going
 * through the mediator. It returns success once the service call completes.
 */
namespace gardenor.lims.autovalidation.CQRS.StopResult;

public sealed class StopResultHandler : Mediator.ICommandHandler<StopResultCommand, common.ExecutionResult>
{
    private readonly Rule.IRuleActionsAppService RuleActionsAppService;

    public StopResultHandler(Rule.IRuleActionsAppService ruleActionsAppService)
    {
        RuleActionsAppService = ruleActionsAppService;
    }

    public async ValueTask<common.ExecutionResult> Handle(StopResultCommand command, CancellationToken cancellationToken)
    {
        // Dry-run mode is switched on first so that the stop call which follows runs under it.
        if(command.DryRun)
        {
            await RuleActionsAppService.EnableDryRunAsync().ConfigureAwait(false);
        }
        await RuleActionsAppService.StopTestAsync(command.StopReason, command.ResultId).ConfigureAwait(false);
        // Success is returned unconditionally; a failure in either service call surfaces as an
        // exception instead.
        return common.ExecutionResult.Success();
    }
}
