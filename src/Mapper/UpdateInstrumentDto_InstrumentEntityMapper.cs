/*
 * Applies an UpdateInstrumentDto to an existing InstrumentEntity. Scalar fields are overwritten,
 * and when the DTO carries test links, a TestInstrumentEntity is built for each one and passed to
 * the entity's AddOrUpdateTestInstrumentCollection. Each link's GlabTestId is read from the test
 * repository by TestId. Creating a new instance from the DTO alone is not supported and throws.
 */
using System;
using System.Linq;
using gardenor.lims.autovalidation.Instrument;
using gardenor.lims.autovalidation.Test;
using gardenor.lims.autovalidation.TestInstrument;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ObjectMapping;

namespace gardenor.lims.autovalidation.Mapper;

public class UpdateInstrumentDto_InstrumentEntityMapper : IObjectMapper<UpdateInstrumentDto, InstrumentEntity>,
    ITransientDependency
{
    private IRepository<TestEntity, Guid> TestRepository;

    public UpdateInstrumentDto_InstrumentEntityMapper(IRepository<TestEntity, Guid> testRepository)
    {
        this.TestRepository = testRepository;
    }
    

    public InstrumentEntity Map(UpdateInstrumentDto source)
    {
        throw new NotSupportedException();
    }

    public InstrumentEntity Map(UpdateInstrumentDto source, InstrumentEntity destination)
    {
        destination.Name = source.Name;
        destination.GlabInstrumentId = source.GlabInstrumentId;
        destination.AVActive = source.AVActive;
        destination.IsActive = source.IsActive;
        destination.Branch = source.Branch;
        // With a null or empty link list, the existing links are not touched. What happens to
        // links that are absent from a non-empty list is decided by
        // AddOrUpdateTestInstrumentCollection.
        if (source.TestInstrumentDtos != null && source.TestInstrumentDtos.Count() > 0)
        {
            var testInstrumentList = source.TestInstrumentDtos.Select(x =>
            {
                var test = TestRepository.GetAsync(x.TestId).Result;
                // The links are keyed to destination.Id, so the destination must already carry its
                // id.
                return new TestInstrumentEntity(destination.Id, x.TestId)
                {
                    TestId = x.TestId,
                    GlabTestId = test.GlabTestId, 
                    AVActive = x.AVActive,
                    FlagsCheck = x.FlagsCheck,
                    InstrumentId = destination.Id,
                    LinearityMax = x.LinearityMax,
                    LinearityMin = x.LinearityMin,
                    QCActive = x.QCActive,
                    IsActive = x.IsActive
                };
            }).ToList();
            destination.AddOrUpdateTestInstrumentCollection(testInstrumentList);
        }

        return destination;
    }
}
