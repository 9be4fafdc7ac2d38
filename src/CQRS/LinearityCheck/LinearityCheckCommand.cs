/*
 * Command that asks for a linearity check on one result, with optional bounds and a dry-run
 * switch.
 */
namespace gardenor.lims.autovalidation.CQRS.LinearityCheck;

public sealed record LinearityCheckCommand(
    int ResultId,
    string ResultValue,
    float? LinearityMin,
    float? LinearityMax,
    bool DryRun = false
) : Mediator.ICommand<common.ExecutionResult>;
