/*
 * Projects each TestInstrumentDto into an UpdateTestInstrumentDto, keeping the input order. It
 * copies the test id along with the active, AV, QC, flags and linearity settings.
 */
using System.Collections.Generic;
using System.Linq;
using gardenor.lims.autovalidation.Rule;
using gardenor.lims.autovalidation.TestInstrument;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.ObjectMapping;

namespace gardenor.lims.autovalidation.Mapper;

public class TestInstrumentDtoList_UpdateInstrumentDtoListMapper : IObjectMapper<List<TestInstrumentDto>, List<UpdateTestInstrumentDto>>, ITransientDependency
{
    public List<UpdateTestInstrumentDto> Map(List<TestInstrumentDto> source)
    {
        // InstrumentId, GlabTestId, TestName and TestHisCode from the source are not copied. An
        // empty source gives an empty list.
        return source.Select(x =>
        {
            var updateTestInstrumentDto = new UpdateTestInstrumentDto();
            updateTestInstrumentDto.TestId = x.TestId;
            updateTestInstrumentDto.IsActive = x.IsActive;
            updateTestInstrumentDto.AVActive = x.AVActive;
            updateTestInstrumentDto.QCActive = x.QCActive;
            updateTestInstrumentDto.FlagsCheck = x.FlagsCheck;
            updateTestInstrumentDto.LinearityMin = x.LinearityMin;
            updateTestInstrumentDto.LinearityMax = x.LinearityMax;
            return updateTestInstrumentDto;
        }).ToList();
    }

    /// <summary>
    /// The destination list is ignored and a new list is returned, so callers must use the return
    /// value.
    /// </summary>
    public List<UpdateTestInstrumentDto> Map(List<TestInstrumentDto> source, List<UpdateTestInstrumentDto> destination)
    {
        return Map(source);
    }
}
