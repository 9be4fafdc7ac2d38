/*
 * Exposes instruments through ABP's generic CRUD service and adds operations on the
 * test–instrument link records, plus lookups by glab integer ids. Most methods hand the query or
 * change to InstrumentManager and then map the entity results to DTOs with ObjectMapper. When the
 * manager returns an IQueryable, it is run through AsyncExecuter before mapping. Paged and
 * autocomplete methods get a query plus a TotalCount from the manager, run the query, and wrap the
 * mapped items with that count. Single lookups return null when the manager finds nothing.
 */
using System;
using System.Collections.Generic;
using gardenor.lims.autovalidation.PagedResultToSelectTwo;
using System.Linq;
using System.Threading.Tasks;
using gardenor.lims.autovalidation.Test;
using gardenor.lims.autovalidation.TestInstrument;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace gardenor.lims.autovalidation.Instrument;

public class InstrumentAppService : CrudAppService<
    InstrumentEntity,
    InstrumentDto,
    Guid,
    InstrumentGetListDto,
    CreateInstrumentDto,
    UpdateInstrumentDto>,
    IInstrumentAppService
{
    /// <summary>
    /// Holds the domain queries and updates. The inherited Repository is used directly only by
    /// UpdateAVActiveForAllAsync.
    /// </summary>
    private readonly InstrumentManager InstrumentManager;

    public InstrumentAppService(
        IInstrumentRepository repository,
        InstrumentManager instrumentManager)
        : base(repository)
    {
        InstrumentManager = instrumentManager;
    }

    /// <summary>
    /// Arguments go to the manager in the same order, instrumentId then testId. Only a non-null
    /// entity is mapped, so a missing link yields null rather than an exception.
    /// </summary>
    public async Task<TestInstrumentDto?> GetTestInstrumentByTestIdAndInstrumentIdAsync(Guid instrumentId, Guid testId)
    {
        var result = await InstrumentManager.GetTestInstrumentEntityByTestIdAndInstrumentIdAsync(instrumentId, testId);
        return result != null ? ObjectMapper.Map<TestInstrumentEntity, TestInstrumentDto>(result) : null;
    }

    public async Task<List<TestInstrumentDto>> GetTestInstrumentsByInstrumentId(Guid instrumentId)
    {
        var result = await InstrumentManager.GetTestInstrumentEntitiesByInstrumentId(instrumentId);
        // The manager returns a query, not data; ToListAsync executes it through the provider's
        // async path before mapping.
        var entities = await AsyncExecuter.ToListAsync(result);
        return ObjectMapper.Map<List<TestInstrumentEntity>, List<TestInstrumentDto>>(entities);
    }

    /// <summary>
    /// The parameter order here is glabInstrumentId then glabTestId, and it is forwarded unchanged.
    /// </summary>
    public async Task<TestInstrumentDto?> GetTestInstrumentByGlabTestIdAndGlabInstrumentIdAsync(int glabInstrumentId, int glabTestId)
    {
        var result = await InstrumentManager.GetTestInstrumentEntityByGlabInstrumentAndGlabTestId(glabInstrumentId, glabTestId);
        return result != null ? ObjectMapper.Map<TestInstrumentEntity, TestInstrumentDto>(result) : null;
    }

    public async Task<bool> IsGlabInstrumentIdExistAsync(int glabInstrumentId)
    {
        return await InstrumentManager.IsGlabInstrumentIdExistAsync(glabInstrumentId);
    }

    public async Task<InstrumentDto?> GetByGlabInstrumentIdAsync(int glabInstrumentId)
    {
        var result = await InstrumentManager.GetInstrumentEntityByGlabInstrumentId(glabInstrumentId);
        return result != null ? ObjectMapper.Map<InstrumentEntity, InstrumentDto>(result) : null;
    }

    public async Task<Guid?> GetIdByGlabInstrumentIdAsync(int glabInstrumentId)
    {
        return await InstrumentManager.GetInstrumentGuidByGlabInstrumentId(glabInstrumentId) ?? null;
    }

    public async Task<InstrumentDto> AddOrUpdateTestInstrumentAsync(
        Guid instrumentId,
        ICollection<UpdateTestInstrumentDto> input)
    {
        // Each incoming DTO is mapped to a new link entity, and SetInstrumentId is chained on it
        // with the instrumentId argument. The whole list is built before the manager applies it as
        // one collection.
        var dtos = input
            .Select(m => ObjectMapper.Map<UpdateTestInstrumentDto, TestInstrumentEntity>(m)
                .SetInstrumentId(instrumentId)).ToList();
        var updatedInstrument =
            await InstrumentManager.AddOrUpdateTestInstrumentCollectionAsync(instrumentId, dtos);
        // The result is the instrument returned by the manager after the collection change.
        return ObjectMapper.Map<InstrumentEntity, InstrumentDto>(updatedInstrument);
    }

    public async Task<bool> DeleteTestInstrument(Guid instrumentId, Guid testId)
    {
        return await InstrumentManager.DeleteTestInstrumentAsync(instrumentId, testId);
    }

    public async Task<bool> IsTestInstrumentExistAsync(Guid instrumentId, Guid testId)
    {
        return await InstrumentManager.IsExistTestInstrument(instrumentId, testId);
    }

    public async Task<bool> UpdateAVActiveForAllAsync(bool enabled)
    {
        // Only instruments whose flag differs from enabled are loaded, so rows that already match
        // are never rewritten. Example: with three instruments, two already true, calling with
        // true loads one, flips it, saves it and returns true.
        var instruments = await Repository.GetListAsync(x => x.AVActive != enabled);
        if (instruments == null || instruments.Count == 0)
        {
            // False here means there was nothing to change, for example when every instrument
            // already has the requested value. It does not mean a failure.
            return false;
        }

        foreach (var instrument in instruments)
        {
            instrument.AVActive = enabled;
        }

        // All changed instruments are saved in one batch after every flag has been set in memory.
        await Repository.UpdateManyAsync(instruments);
        return true;
    }

    public async Task<PagedResultSelectDto<SelectTwoDto<Guid>>> GetInstrumentsForAutoComplete(string term)
    {
        var collectionForResult = await InstrumentManager.GetInstrumentEntitiesForAutoComplete(term);
        var entities = await AsyncExecuter.ToListAsync(collectionForResult.query);
        var dtos = ObjectMapper.Map<List<InstrumentEntity>, List<SelectTwoDto<Guid>>>(entities.ToList());

        // TotalCount is passed on as the manager reports it. It is not taken from the number of
        // mapped items.
        return new PagedResultSelectDto<SelectTwoDto<Guid>>(collectionForResult.TotalCount, dtos);
    }

    /// <summary>
    /// Replaces the base single-entity load, so GetAsync and the update path see the instrument
    /// together with its TestInstrumentCollection, read without change tracking. FirstAsync throws
    /// when no instrument has the id.
    /// </summary>
    protected override async Task<InstrumentEntity> GetEntityByIdAsync(Guid id)
    {
        var queryable = await InstrumentManager.WithDetailsAsNoTrackingAsync(x => x.TestInstrumentCollection);
        return await AsyncExecuter.FirstAsync(queryable.Where(x => x.Id == id));
    }

    protected override async Task<IQueryable<InstrumentEntity>> CreateFilteredQueryAsync(InstrumentGetListDto input)
    {
        // No extra filtering is applied; list queries behave exactly as in the base class.
        return await base.CreateFilteredQueryAsync(input);
    }

    public async Task<PagedResultDto<TestInstrumentDto>> GetTestInstrumentListAsync(
        TestInstrumentGetListDto input)
    {
        // Applies the same get-list permission check the inherited list endpoint uses, before any
        // query is built.
        await CheckGetListPolicyAsync();
        // Filters, paging and sorting all go to the manager, which returns the query together with
        // the total match count.
        var TestInstrumentCollection =
            await InstrumentManager.GetTestInstrumentEntitiesCollection(input.instrumentId, input.TestId,
                input.IsActive,
                input.AVActive, input.SkipCount, input.MaxResultCount, input.Sorting);
        var entities = await AsyncExecuter.ToListAsync(TestInstrumentCollection.query);
        var testInstruments = ObjectMapper.Map<List<TestInstrumentEntity>, List<TestInstrumentDto>>(entities.ToList());

        return new PagedResultDto<TestInstrumentDto>(
            TestInstrumentCollection.TotalCount,
            testInstruments.ToList());
    }

    public async Task<PagedResultSelectDto<SelectTwoDto<Guid>>> GetTestInstrumentsForAutoComplete(
        Guid instrumentId,
        string term
    )
    {
        var testCollection =
            await InstrumentManager.GetTestEntitiesCollectionByInstrumentIdForAutocomplete(instrumentId, term);
        var entities = await AsyncExecuter.ToListAsync(testCollection.query);
        var result = ObjectMapper.Map<List<TestEntity>, List<SelectTwoDto<Guid>>>(entities);

        return new PagedResultSelectDto<SelectTwoDto<Guid>>(testCollection.TotalCount, result);
    }

    public async Task<PagedResultSelectDto<SelectTwoDto<int>>> GetTestListByGlabInstrumentIdAndTerm(
        string term,
        int glabInstrumentId
    )
    {
        // Here the manager returns materialized entities. The total is therefore entities.Count(),
        // equal to the number of items returned.
        var entities = await InstrumentManager.GetTestListByGlabInstrumentIdAndTermAsync(term, glabInstrumentId);
        var result = ObjectMapper.Map<List<TestEntity>, List<SelectTwoDto<int>>>(entities);

        return new PagedResultSelectDto<SelectTwoDto<int>>(entities.Count(), result);
    }

    public async Task<UpdateTestInstrumentDto> GetUpdateTestInstrumentDtoByInstrumentIdAndTestIdAsync(
        Guid instrumentId,
        Guid testId
    )
    {
        // Builds the edit model from the same nullable lookup as
        // GetTestInstrumentByTestIdAndInstrumentIdAsync.
        var testInstrumentDto = await GetTestInstrumentByTestIdAndInstrumentIdAsync(instrumentId, testId);
        var updateTestInstrumentDto = ObjectMapper.Map<TestInstrumentDto, UpdateTestInstrumentDto>(testInstrumentDto);
        return updateTestInstrumentDto;
    }
    
    public async Task<TestInstrumentDto> UpdateTestInstrumentEntity(
        Guid instrumentId,
        UpdateTestInstrumentDto input
    )
    {
        // The link is addressed by instrumentId and input.TestId. Only the listed fields of input
        // reach the manager.
        var entity = await InstrumentManager.UpdateTestInstrumentEntity(instrumentId,
            input.TestId,
            input.IsActive,
            input.AVActive,
            input.QCActive,
            input.LinearityMin,
            input.LinearityMax,
            input.FlagsCheck
        );
        return ObjectMapper.Map<TestInstrumentEntity, TestInstrumentDto>(entity);
    }

    public async Task<UpdateInstrumentDto> GetUpdateInstrumentDtoAsync(
        Guid instrumentId
    )
    {
        // GetAsync goes through the overridden GetEntityByIdAsync, so the loaded instrument
        // includes its test-instrument collection.
        var instrumentDto = await GetAsync(instrumentId);
        return ObjectMapper.Map<InstrumentDto, UpdateInstrumentDto>(instrumentDto);
    }

    public async Task<List<SelectTwoDto<int>>> GetSelectTwoInstrumentListAsync()
    {
        // Maps the manager's full instrument list to int-keyed select options. This differs from
        // the Guid-keyed autocomplete results above.
        var entities = await InstrumentManager.GetInstrumentEntitiyListAsync();
        return ObjectMapper.Map<List<InstrumentEntity>, List<SelectTwoDto<int>>>(entities);
    }
}
