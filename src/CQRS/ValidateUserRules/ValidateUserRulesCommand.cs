/*
 * Command carrying a result, its test and instrument; RuleId is read only in dry-run mode.
 */
namespace gardenor.lims.autovalidation.CQRS.ValidateUserRules;

public sealed record ValidateUserRulesCommand(
    ResultData.ResultDataDto ResultData,
    Test.TestDto TestDto,
    TestInstrument.TestInstrumentDto TestInstrumentDto,
    bool DryRun = false,
    Guid? RuleId = null
) :Mediator.ICommand<common.ExecutionResult>;
