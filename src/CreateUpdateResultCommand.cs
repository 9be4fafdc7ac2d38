/*
 * Mediator command that carries optional result data, an optional rule id and a dry-run flag.
 */
using System;
using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.common;
using Mediator;

namespace gardenor.lims.autovalidation;

public record CreateUpdateResultCommand(ResultDataDto? ResultData, Guid? RuleId = null, bool DryRun = false) : ICommand<ExecutionResult>
{
}
