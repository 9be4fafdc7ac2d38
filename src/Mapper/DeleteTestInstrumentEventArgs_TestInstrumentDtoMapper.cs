/*
 * Converts a delete-link event, which carries Glab-side instrument and test ids, into a
 * TestInstrumentDto holding the matching local Guid ids. Both ids are resolved through the
 * instrument and test app services, and the code waits synchronously on each.
 */
using System;
using gardenor.lims.autovalidation.av.EventArgs;
using gardenor.lims.autovalidation.Instrument;
using gardenor.lims.autovalidation.Test;
using gardenor.lims.autovalidation.TestInstrument;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.ObjectMapping;

namespace gardenor.lims.autovalidation.Mapper;

public class DeleteTestInstrumentEventArgs_TestInstrumentDtoMapper : IObjectMapper<DeleteTestInstrumentEventArgs, TestInstrumentDto>, ITransientDependency
{
    public IAbpLazyServiceProvider LazyServiceProvider { get; set; }

    public TestInstrumentDto Map(DeleteTestInstrumentEventArgs source)
    {
        var instrumentAppService = this.LazyServiceProvider.LazyGetRequiredService<IInstrumentAppService>();
        var testAppService = this.LazyServiceProvider.LazyGetRequiredService<ITestAppService>();
        var instrumentId = instrumentAppService.GetIdByGlabInstrumentIdAsync(source.InstrumentId).Result;
        var testId = testAppService.GetIdByGlabTestIdAsync(source.TestId).Result;
        // If either lookup yields null or Guid.Empty, the mapper returns null instead of a DTO, so
        // callers must handle a null result. Otherwise only InstrumentId and TestId are filled.
        if (instrumentId != null && instrumentId.Value != default(Guid) && testId != null &&
            testId.Value != default(Guid))
        {
            return new TestInstrumentDto()
            {
                InstrumentId = instrumentId.Value,
                TestId = testId.Value
            };
        }

        return null;
    }

    /// <summary>
    /// The destination argument is ignored, and a new DTO or null is returned.
    /// </summary>
    public TestInstrumentDto Map(DeleteTestInstrumentEventArgs source, TestInstrumentDto destination)
    {
        return Map(source);
    }
}
