/*
 * Command that stops one result with a given reason, optionally as a dry run.
 */
namespace gardenor.lims.autovalidation.CQRS.StopResult;

public sealed record StopResultCommand(
    Int32 ResultId,
    string StopReason,
    bool DryRun = false
) : Mediator.ICommand<common.ExecutionResult>;
