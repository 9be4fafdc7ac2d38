using gardenor.lims.autovalidation.av.EventArgs;
using gardenor.lims.autovalidation.TestInstrument;
using Volo.Abp.DependencyInjection;
using Volo.Abp.ObjectMapping;

namespace gardenor.lims.autovalidation.Mapper;

/// <summary>
/// Resolves the external instrument and test ids of an add event to internal ids, as for a delete,
/// and carries the link's active flag.
/// </summary>
public class AddTestInstrumentEventArgs_TestInstrumentDtoMapper : IObjectMapper<AddTestInstrumentEventArgs, TestInstrumentDto>, ITransientDependency
{
    public IAbpLazyServiceProvider LazyServiceProvider { get; set; }

    public TestInstrumentDto Map(AddTestInstrumentEventArgs source)
    {
        // Null when either external id is unknown; callers must handle a null result.
        var testInstrumentDto = LazyServiceProvider.LazyGetRequiredService<IObjectMapper<DeleteTestInstrumentEventArgs, TestInstrumentDto>>().Map(source);
        if (testInstrumentDto != null)
        {
            testInstrumentDto.IsActive = source.IsActive;
        }

        return testInstrumentDto;
    }

    public TestInstrumentDto Map(AddTestInstrumentEventArgs source, TestInstrumentDto destination)
    {
        // The destination is ignored and a new object or null is returned.
        return Map(source);
    }
}

/// <summary>
/// Maps an edit event the way an add event is mapped.
/// </summary>
public class EditTestInstrumentEventArgs_TestInstrumentDtoMapper : IObjectMapper<EditTestInstrumentEventArgs, TestInstrumentDto>, ITransientDependency
{
    public IAbpLazyServiceProvider LazyServiceProvider { get; set; }

    public TestInstrumentDto Map(EditTestInstrumentEventArgs source)
    {
        return LazyServiceProvider.LazyGetRequiredService<IObjectMapper<AddTestInstrumentEventArgs, TestInstrumentDto>>().Map(source);
    }

    public TestInstrumentDto Map(EditTestInstrumentEventArgs source, TestInstrumentDto destination)
    {
        return Map(source);
    }
}
