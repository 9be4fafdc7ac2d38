/*
 * Command carrying the text to store as a result's validation clarity. It has constructors that
 * build the text from a QC check command or take a message for a given result.
 */
using gardenor.lims.autovalidation.CQRS.CheckQcStatus;
using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.common;
using Mediator;

namespace gardenor.lims.autovalidation.CQRS;

/// <summary>Records why a check decided as it did on the stored result with ResultId.</summary>
public sealed record UpdateResultValidationClarityCommand(int ResultId, string? ValidationClarity) : ICommand<ExecutionResult>
{
    /// <summary>
    /// An unset QC field prints as "not set" and a missing last QC check as "none". The check time
    /// uses the "u" universal sortable format.
    /// </summary>
    public UpdateResultValidationClarityCommand(CheckQCStatusCommand command)
        : this(command.ResultId, $"QC active: {command.QcActive?.ToString() ?? "not set"}, QC status: {command.QCStatusEnum?.ToString() ?? "not set"}, last QC check: {command.LastQCCheck?.ToString("u") ?? "none"}")
    {
    }

    public UpdateResultValidationClarityCommand(ResultDataDto resultData, string? message)
        : this(resultData.ResultId, message)
    {
    }
}
