/*
 * Handles a result arriving for autovalidation. Unless it is a dry run, it first saves the result.
 * It then looks up the test and its per-instrument settings by the lab system's ids, sends each
 * check as a command through the mediator and collects the outcomes. In dry-run mode nothing is
 * stored here, and the flag is passed on to every check and to the stop command, so the checks
 * work on the incoming data. The caller receives all collected outcomes combined into one result.
 */
using gardenor.lims.autovalidation.CQRS.CheckQcStatus;
using gardenor.lims.autovalidation.CQRS.DeltaCheck;
using gardenor.lims.autovalidation.CQRS.LinearityCheck;
using gardenor.lims.autovalidation.CQRS.StopResult;
using gardenor.lims.autovalidation.CQRS.ValidateUserRules;
using gardenor.lims.autovalidation.Instrument;
using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.autovalidation.Test;
using gardenor.lims.common;
using Mediator;

namespace gardenor.lims.autovalidation.CQRS.CreateUpdateResult;

/// <summary>
/// Stores the result (unless DryRun), then runs the QC, linearity, delta and user-rule checks on it
/// in that order; the first failing check stops the result with that check's message.
/// </summary>
public sealed class CreateUpdateResultCommandHandler : ICommandHandler<CreateUpdateResultCommand, ExecutionResult>
{
    private readonly IMediator Mediator;
    private readonly IResultDataAppService ResultDataAppService;
    private readonly ITestAppService TestAppService;
    private readonly IInstrumentAppService InstrumentAppService;

    public CreateUpdateResultCommandHandler(IMediator mediator, IResultDataAppService resultDataAppService, ITestAppService testAppService, IInstrumentAppService instrumentAppService)
    {
        Mediator = mediator;
        ResultDataAppService = resultDataAppService;
        TestAppService = testAppService;
        InstrumentAppService = instrumentAppService;
    }

    public async ValueTask<ExecutionResult> Handle(CreateUpdateResultCommand command, CancellationToken cancellationToken)
    {
        var resultData = command.ResultData;
        // A null payload fails at once with code 1, before any storage, lookup or check runs.
        if (resultData == null)
        {
            return ExecutionResult.Failure(new Error("1", "No result data"));
        }
        if (!command.DryRun)
        {
            // Created, or updated when a result with the same ResultId is stored, as for a message from the lab system.
            var id = await ResultDataAppService.GetIdByResultIdAsync(resultData.ResultId).ConfigureAwait(false);
            var input = ResultDataMapper.ResultDataToCreateUpdateResultDataDto(resultData);
            // The stored copy returned by the service replaces the incoming one, so the lookups
            // and checks below see what was saved.
            resultData = id == null
                ? await ResultDataAppService.CreateAsync(input).ConfigureAwait(false)
                : await ResultDataAppService.UpdateAsync(id.Value, input).ConfigureAwait(false);
        }

        var test = await TestAppService.GetByGlabTestIdAsync(resultData.TestId).ConfigureAwait(false);
        // The instrument id is passed first, matching the parameter order of the service method
        // despite the order of words in its name.
        var testInstrument = await InstrumentAppService.GetTestInstrumentByGlabTestIdAndGlabInstrumentIdAsync(resultData.InstrumentId, resultData.TestId).ConfigureAwait(false);
        var results = new List<ExecutionResult>();
        // A missing test or a missing link between test and instrument gives one failure and no
        // check runs, but the stop below still follows.
        if (test == null || testInstrument == null)
        {
            results.Add(ExecutionResult.Failure(new Error("1", $"Test {resultData.TestId} is not set up on instrument {resultData.InstrumentId}")));
        }
        else
        {
            ICommand<ExecutionResult>[] checks =
            [
                new CheckQCStatusCommand(testInstrument.QCActive, resultData.ResultId, (QCStatusEnum?)resultData.QCStatusId, null, command.DryRun),
                new LinearityCheckCommand(resultData.ResultId, resultData.Result, testInstrument.LinearityMin, testInstrument.LinearityMax, command.DryRun),
                new DeltaCheckCommand(resultData, test, testInstrument, command.DryRun),
                new ValidateUserRulesCommand(resultData, test, testInstrument, command.DryRun, command.RuleId)
            ];
            foreach (var check in checks)
            {
                results.Add(await Mediator.Send(check, cancellationToken).ConfigureAwait(false));
                // results[^1] is the outcome just added. Breaking here leaves at most one failure
                // in the list, so FirstOrDefault below finds that one.
                if (!results[^1].IsSuccess)
                {
                    break;
                }
            }
        }

        var failure = results.FirstOrDefault(x => !x.IsSuccess);
        if (failure != null)
        {
            await Mediator.Send(new StopResultCommand(resultData.ResultId, failure.Error!.Message, command.DryRun), cancellationToken).ConfigureAwait(false);
        }
        return ExecutionResult.Combine(results.ToArray());
    }
}
