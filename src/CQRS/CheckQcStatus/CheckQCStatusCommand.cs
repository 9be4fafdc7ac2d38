/*
 * Carries one result's QC activity flag and QC status to the QC status handler; DryRun skips the
 * clarity update.
 */
using gardenor.lims.common;
using Mediator;

namespace gardenor.lims.autovalidation.CQRS.CheckQcStatus;

public sealed record CheckQCStatusCommand(
    bool? QcActive,
    int ResultId,
    QCStatusEnum? QCStatusEnum,
    DateTime? LastQCCheck,
    bool DryRun = false
    ) : ICommand<ExecutionResult>;
