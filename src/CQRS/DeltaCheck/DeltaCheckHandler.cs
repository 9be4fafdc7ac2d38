/*
 * Runs a delta check on a numeric result. It compares the result against the newest previous
 * result, taken by ResultDate. The check passes when the change is below the test's limit, read as
 * absolute or as a percentage, and the previous result is no older than the configured day count.
 * The test's settings are checked first, then the result data in a fixed order, and the first
 * failing step is returned at once. Only a passing check, outside a dry run, sends the clarity
 * update, and a failed update is returned instead of success.
 */
using Microsoft.Extensions.Logging;
using Mediator;
using gardenor.lims.common;
using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.autovalidation.Test;

namespace gardenor.lims.autovalidation.CQRS.DeltaCheck;

public class DeltaCheckHandler : ICommandHandler<DeltaCheckCommand, ExecutionResult>
{
    private ILogger<DeltaCheckHandler> Logger;
    private readonly IMediator Mediator;

    public DeltaCheckHandler(ILogger<DeltaCheckHandler> logger,IMediator mediator)
    {
        Logger = logger;
        Mediator = mediator;
    }

    public async ValueTask<ExecutionResult> Handle(DeltaCheckCommand command, CancellationToken cancellationToken)
    {
        ExecutionResult result = ExecutionResult.Success();
        if(command.TestDto.ToString()==string.Empty || !TestHasDeltaCheckConfiguration(command.TestDto))
        {
            return ExecutionResult.Failure(new Error("2","Test doesn't have a delta check config"));
        }
        else if(!command.TestDto.DeltaCheckValue.HasValue)
        {
              return ExecutionResult.Failure(new Error("3","Test delta check value is null. Delta check cannot be completed"));
        }
        else if(command.TestDto.DeltaCheckIsPercentage==null)
        {
              return ExecutionResult.Failure(new Error("4","Test delta check is percentage is null. Delta check cannot be completed"));
        }
        else if(command.TestDto.DeltaCheckDayCount==null)
        {
              return ExecutionResult.Failure(new Error("5","Test delta check day count is null. Delta check cannot be completed"));
        }

        else
        {
            // Order matters: the later steps call First() on PreviousResults, and this step has
            // already shown the list is not empty.
            result=HasPreviousResults(command.ResultData);
            if(!result.IsSuccess)
            {
                return result;

            }

            result=ResultsIsValidForCaluculation(command.ResultData);
            if(!result.IsSuccess)
            {
                return result;
            }

            // The nullable settings were checked for null above, so these casts always have
            // values.
            result=PreviousResultsDurationCheck((int)command.TestDto.DeltaCheckDayCount,command.ResultData);
            if(!result.IsSuccess)
            {
                return result;
            }

            // A worked example as a percentage check with limit 10, result "110" and last result
            // "100": the change is 10%, and 10 < 10 is false, so it fails. The comparison is
            // strict.
            result=PreviousResultsValueCheck((float)command.TestDto.DeltaCheckValue,(bool)command.TestDto.DeltaCheckIsPercentage,command.ResultData.Result,command.ResultData.PreviousResults);
            if(!result.IsSuccess)
            {
                return result;
            }
        }

        if(!command.DryRun)
        {
            // result.Message here is the message of the last successful step.
            var clarityCommand = new UpdateResultValidationClarityCommand(command.ResultData,result.Message);
            ExecutionResult clarityResult = await Mediator.Send(clarityCommand).ConfigureAwait(false);
            if(!clarityResult.IsSuccess)
            {
                return clarityResult;
            }
        }
        return ExecutionResult.Success();
    }
    private ExecutionResult PreviousResultsValueCheck(float deltaCheckValue, bool deltaCheckIsPercentage, string result,List<PreviousResultDto> previousResults)
    {
        // The list is sorted newest first, so First() is the most recent previous result.
        var orderedResults = previousResults.OrderByDescending(x => x.ResultDate).ToList();
        if(!previousResults.Any())
        {
            return ExecutionResult.Failure(new Error("5","previousResults is empty"));
        }
        var lastResult = float.Parse(orderedResults.First().Result);
        float difference = Math.Abs(float.Parse(result)-lastResult);
        // When the last result is 0, the float division gives infinity or NaN, and both compare
        // false, so a percentage check then fails.
        double differenceAsPercentage = Math.Abs((float.Parse(result)-lastResult)/lastResult*100d);

        if((deltaCheckIsPercentage & differenceAsPercentage<deltaCheckValue)
        ||((!deltaCheckIsPercentage) & difference<deltaCheckValue))
        {
            return ExecutionResult.Success();
        }
        return ExecutionResult.Failure(new Error("5","deltaCheck equation faild"));
    }
    private ExecutionResult PreviousResultsDurationCheck(int deltaCheckDayCount, ResultDataDto resultData)
    {
        var previousResults = resultData.PreviousResults.OrderByDescending(x=>x.ResultDate).ToList();
        // The gap is positive when the new result is later, and it counts fractional days. For
        // example, 3.5 days against a limit of 3 fails.
        double numOfDaysSinceLastResult = (resultData.ResultDate-previousResults.First().ResultDate).TotalDays;
        if(numOfDaysSinceLastResult>deltaCheckDayCount )
        {
            return ExecutionResult.Failure(new Error("4",$"Days since last result is greater than {deltaCheckDayCount}"));

        }
        return ExecutionResult.Success();
    }

    private ExecutionResult ResultsIsValidForCaluculation(ResultDataDto resultData)
    {
        // Both parses use the current culture, as float.Parse in the value check does.
        if(!float.TryParse(resultData.Result,out _))
        {
            return ExecutionResult.Failure(new Error("2","Result in invalid format"));
        }
        // Only the newest previous result is parsed, because it is the one the value check uses. A
        // null list or entry hands null to TryParse, which returns false.
        if(!float.TryParse(resultData.PreviousResults?.OrderByDescending(x => x.ResultDate).FirstOrDefault()?.Result,out _))
        {
            return ExecutionResult.Failure(new Error("3","PreviousResults contains results in an invalid format"));
        }
        return ExecutionResult.Success();
    }
    private ExecutionResult HasPreviousResults(ResultDataDto resultData)
    {
        if(resultData.PreviousResults.Any())
        {
            return ExecutionResult.Success();
        }
        return ExecutionResult.Failure(new Error("2","There are no previous results"));
    }
    private bool TestHasDeltaCheckConfiguration(TestDto testDto)
    {
        // Only DeltaCheckValue decides whether a configuration exists; the percentage flag and day
        // count are checked separately.
        bool overall = testDto.DeltaCheckValue.HasValue;
        return overall;
    }
}
