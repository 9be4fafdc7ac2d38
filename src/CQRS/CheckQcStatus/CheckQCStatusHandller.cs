/*
 * Decides whether a result passes the QC check. It passes when QC is not active for the test
 * instrument and otherwise passes only when the status is InControl. Outside a dry run it then
 * sends a clarity update, and a failed update is returned in place of the decision.
 */
using Microsoft.Extensions.Logging;
using Mediator;
using gardenor.lims.common;
namespace gardenor.lims.autovalidation.CQRS.CheckQcStatus;

public class CheckQCStatusHandller : ICommandHandler<CheckQCStatusCommand, ExecutionResult>
{
    private readonly ILogger<CheckQCStatusHandller> Logger;
    private readonly IMediator Mediator;


public CheckQCStatusHandller(ILogger<CheckQCStatusHandller> logger, IMediator mediator)
{
    Logger = logger;
    this.Mediator = mediator;
}

    public async ValueTask<ExecutionResult> Handle(CheckQCStatusCommand command, CancellationToken cancellationToken)
    {

        ExecutionResult result = new ExecutionResult(IsSuccess:default);

        if(!IsQcStatusCheckEnabledForTestInstrument(command.QcActive))
        {
            result = ExecutionResult.Success();
        }
        else if (command.QCStatusEnum!=QCStatusEnum.InControl)
        {
            // A null status is also not InControl, so a missing status fails here too.
            result = ExecutionResult.Failure(new Error("3", "Qcstatus is out of control"));
        }
        else
        {
            result = ExecutionResult.Success();
        }

        if(!command.DryRun)
        {
            // The clarity update is built from the whole command and is sent whether the check
            // passed or failed.
            UpdateResultValidationClarityCommand clarityCommand = new UpdateResultValidationClarityCommand(command);
            ExecutionResult clarityResult = await Mediator.Send(clarityCommand).ConfigureAwait(false);
            if(!clarityResult.IsSuccess)
            {
                return clarityResult;
            }
        }
        return result;
    }
    private bool IsQcStatusCheckEnabledForTestInstrument(bool? qcActive)
    {
        // A null QcActive counts as disabled, so the result passes without looking at the status.
        bool isEnibled = qcActive.HasValue && qcActive.Value;
        return isEnibled;
    }
}
