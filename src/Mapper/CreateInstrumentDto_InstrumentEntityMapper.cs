/*
 * Builds a new InstrumentEntity from a CreateInstrumentDto with a freshly generated id, and
 * attaches one TestInstrumentEntity for each test link in the DTO. Each link's GlabTestId is read
 * from the test repository by TestId, and the code waits synchronously on each lookup. Only the
 * one-argument Map works; mapping onto an existing entity throws.
 */
using System;
using System.Linq;
using gardenor.lims.autovalidation.Instrument;
using gardenor.lims.autovalidation.Test;
using gardenor.lims.autovalidation.TestInstrument;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.ObjectMapping;

namespace gardenor.lims.autovalidation.Mapper;

public class CreateInstrumentDto_InstrumentEntityMapper : IObjectMapper<CreateInstrumentDto, InstrumentEntity>, ITransientDependency
{
    private IGuidGenerator GuidGenerator;
    private IRepository<TestEntity, Guid> TestRepository;

    public CreateInstrumentDto_InstrumentEntityMapper(IGuidGenerator guidGenerator,
        IRepository<TestEntity, Guid> testRepository)
    {
        this.GuidGenerator = guidGenerator;
        this.TestRepository = testRepository;
    }

    public InstrumentEntity Map(CreateInstrumentDto source)
    {
        // The id is generated first so that the same value can be set as InstrumentId on every
        // link.
        var instrumentId = GuidGenerator.Create();
        var entity = new InstrumentEntity(instrumentId, source.GlabInstrumentId,
            source.Name, source.IsActive, source.Branch, source.AVActive);
        // With a null or empty link list, the instrument is returned without any call to
        // AddOrUpdateTestInstrumentCollection.
        if (source.TestInstrumentDtos != null && source.TestInstrumentDtos.Count() > 0)
        {
            var testInstrumentEntityList = source.TestInstrumentDtos.Select(x =>
            {
                // ToList runs these lookups here, one repository call per link. An unknown TestId
                // makes GetAsync throw, which fails the whole mapping.
                var t = TestRepository.GetAsync(x.TestId).Result;
                return new TestInstrumentEntity(instrumentId, x.TestId)
                {
                    TestId = x.TestId,
                    GlabTestId = t.GlabTestId,
                    AVActive = x.AVActive,
                    FlagsCheck = x.FlagsCheck,
                    InstrumentId = instrumentId,
                    LinearityMax = x.LinearityMax,
                    LinearityMin = x.LinearityMin,
                    QCActive = x.QCActive,
                    IsActive = x.IsActive
                };
            }).ToList();
            entity.AddOrUpdateTestInstrumentCollection(testInstrumentEntityList);
        }

        return entity;
    }

    public InstrumentEntity Map(CreateInstrumentDto source, InstrumentEntity destination)
    {
        throw new NotSupportedException();
    }
}
