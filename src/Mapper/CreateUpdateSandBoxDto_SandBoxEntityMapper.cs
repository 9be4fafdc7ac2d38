/*
 * Expands a CreateUpdateSandBoxDto into sandbox entities by loading every result-data record whose
 * id is in ResultIds and passing that list to the general object mapper for conversion. Ids with
 * no matching record are left out, so the output can be shorter than ResultIds. Mapping onto an
 * existing list throws.
 */
using System;
using System.Collections.Generic;
using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.autovalidation.SandBox;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.ObjectMapping;

namespace gardenor.lims.autovalidation.Mapper;

public class CreateUpdateSandBoxDto_SandBoxEntityMapper : IObjectMapper<CreateUpdateSandBoxDto,List<SandBoxEntity>>, ITransientDependency
{
    public IReadOnlyRepository<ResultDataEntity, Guid> ResultDataRepository { get; set; }
    public IObjectMapper ObjectMapper { get; set; }
    

    public List<SandBoxEntity> Map(CreateUpdateSandBoxDto source)
    {
        var results = ResultDataRepository.GetListAsync(x => source.ResultIds.Contains(x.Id)).Result;
        var ret =  ObjectMapper.Map<List<ResultDataEntity>, List<SandBoxEntity>>(results);
        return ret;
    }

    public List<SandBoxEntity> Map(CreateUpdateSandBoxDto source, List<SandBoxEntity> destination)
    {
        throw new NotSupportedException();
    }
}
