/*
 * Carries a result with its previous results, plus the test and test-instrument settings, to the
 * delta check handler; DryRun skips the clarity update.
 */
using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.autovalidation.Test;
using gardenor.lims.autovalidation.TestInstrument;
using gardenor.lims.common;
using Mediator;

namespace gardenor.lims.autovalidation.CQRS.DeltaCheck;

public sealed record DeltaCheckCommand(
    ResultDataDto ResultData,    
    TestDto TestDto,
    TestInstrumentDto TestInstrumentDto,
    bool DryRun = false) : ICommand<ExecutionResult>;
