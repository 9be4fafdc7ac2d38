/*
 * Maps an UpdateTestInstrumentDto onto a TestInstrumentEntity, copying the test id and link
 * settings and refreshing GlabTestId from the test repository. The one-argument Map creates an
 * entity from the TestId alone and then delegates to the two-argument overload, so both paths set
 * the same fields.
 */
using System;
using gardenor.lims.autovalidation.Test;
using gardenor.lims.autovalidation.TestInstrument;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ObjectMapping;

namespace gardenor.lims.autovalidation.Mapper;

public class UpdateTestInstrumentDto_TestInstrumentEntityMapper : IObjectMapper<UpdateTestInstrumentDto, TestInstrumentEntity>, ITransientDependency
{
    private readonly IRepository<TestEntity, Guid> TestRepository;

    public UpdateTestInstrumentDto_TestInstrumentEntityMapper(IRepository<TestEntity, Guid> testRepository)
    {
        this.TestRepository = testRepository;
    }

    public TestInstrumentEntity Map(UpdateTestInstrumentDto source)
    {
        var destination = new TestInstrumentEntity(source.TestId);
        return Map(source, destination);
    }

    public TestInstrumentEntity Map(UpdateTestInstrumentDto source, TestInstrumentEntity destination)
    {
        var t = TestRepository.GetAsync(source.TestId).Result;
        // GlabTestId is copied only when a test is returned; otherwise the destination keeps its
        // current value.
        if(t!=null)
            destination.GlabTestId = t.GlabTestId;
        destination.TestId = source.TestId;
        destination.IsActive = source.IsActive;
        destination.AVActive = source.AVActive;
        destination.QCActive = source.QCActive;
        destination.LinearityMax = source.LinearityMax;
        destination.LinearityMin = source.LinearityMin;
        destination.FlagsCheck = source.FlagsCheck;
        return destination;
    }
}
