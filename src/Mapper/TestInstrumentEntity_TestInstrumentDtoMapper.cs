/*
 * Builds display DTOs for a list of test-instrument links. Each link's own fields are copied, and
 * the test's HisCode and Name are added from the test app service. One lookup is made per element,
 * waiting synchronously, so the cost grows with the list length; the output order matches the
 * input.
 */
using System.Collections.Generic;
using gardenor.lims.autovalidation.Test;
using gardenor.lims.autovalidation.TestInstrument;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.ObjectMapping;

namespace gardenor.lims.autovalidation.Mapper;

internal class
    TestInstrumentEntity_TestInstrumentDtoMapper : IObjectMapper<List<TestInstrumentEntity>, List<TestInstrumentDto>>,
        ITransientDependency
{
    public IAbpLazyServiceProvider LazyServiceProvider { get; set; }

    public TestInstrumentEntity_TestInstrumentDtoMapper(IAbpLazyServiceProvider lazyServiceProvider)
    {
        LazyServiceProvider = lazyServiceProvider;
    }

    public List<TestInstrumentDto> Map(List<TestInstrumentEntity> source)
    {
        // The service is resolved once per call and reused for every element.
        var _testAppService = LazyServiceProvider.LazyGetRequiredService<ITestAppService>();
        var ret = new List<TestInstrumentDto>();
        foreach (var e in source)
        {
            // GlabTestId comes from the link itself, not from this fetched test.
            var testEntity = _testAppService.GetAsync(e.TestId).Result;
            ret.Add(new TestInstrumentDto
            {
                InstrumentId = e.InstrumentId,
                TestId = e.TestId,
                IsActive = e.IsActive,
                TestHisCode = testEntity.HisCode,
                TestName = testEntity.Name,
                GlabTestId = e.GlabTestId,
                AVActive = e.AVActive,
                QCActive = e.QCActive,
                FlagsCheck = e.FlagsCheck,
                LinearityMin = e.LinearityMin,
                LinearityMax = e.LinearityMax
            });
        }

        return ret;
    }

    /// <summary>
    /// The destination list is ignored, and a fresh list is returned.
    /// </summary>
    public List<TestInstrumentDto> Map(List<TestInstrumentEntity> source, List<TestInstrumentDto> destination)
    {
        return Map(source);
    }
}
