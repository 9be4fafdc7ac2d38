/*
 * Domain service for instrument lookups and for reading and changing an instrument's test links.
 * Queries are built over the instrument repository and reach links through SelectMany. Most of
 * them return IQueryable, so callers can page or project before the query runs. Changes load the
 * instrument with GetAsync, edit its link collection in memory, then save the whole aggregate with
 * autoSave. This relies on the links being auto-included when the instrument loads.
 */
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using gardenor.lims.autovalidation.Test;
using gardenor.lims.autovalidation.TestInstrument;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace gardenor.lims.autovalidation.Instrument;

/// <summary>
/// Instrument lookups and the rules for an instrument's test links, which are parts of the
/// instrument aggregate and are changed through it.
/// </summary>
public class InstrumentManager : DomainService
{
    private readonly IInstrumentRepository InstrumentRepository;
    private readonly IRepository<TestEntity, Guid> TestRepository;

    public InstrumentManager(IInstrumentRepository instrumentRepository, IRepository<TestEntity, Guid> testRepository)
    {
        InstrumentRepository = instrumentRepository;
        TestRepository = testRepository;
    }

    /// <summary>
    /// Flattens the links of all instruments into one queryable, so filters added later run in the
    /// database.
    /// </summary>
    private async Task<IQueryable<TestInstrumentEntity>> GetTestInstrumentQueryableAsync() =>
        (await InstrumentRepository.GetQueryableAsync()).SelectMany(x => x.TestInstrumentCollection);

    public async Task<TestInstrumentEntity?> GetTestInstrumentEntityByTestIdAndInstrumentIdAsync(Guid instrumentId, Guid testId) =>
        await AsyncExecuter.FirstOrDefaultAsync((await GetTestInstrumentQueryableAsync()).Where(x => x.InstrumentId == instrumentId && x.TestId == testId));

    public async Task<IQueryable<TestInstrumentEntity>> GetTestInstrumentEntitiesByInstrumentId(Guid instrumentId) =>
        (await GetTestInstrumentQueryableAsync()).Where(x => x.InstrumentId == instrumentId);

    /// <summary>
    /// Filters by the instrument's lab-system id and by the link's own GlabTestId. The result is
    /// null when either has no match.
    /// </summary>
    public async Task<TestInstrumentEntity?> GetTestInstrumentEntityByGlabInstrumentAndGlabTestId(int glabInstrumentId, int glabTestId) =>
        await AsyncExecuter.FirstOrDefaultAsync((await InstrumentRepository.GetQueryableAsync())
            .Where(x => x.GlabInstrumentId == glabInstrumentId)
            .SelectMany(x => x.TestInstrumentCollection)
            .Where(x => x.GlabTestId == glabTestId));

    public Task<bool> IsGlabInstrumentIdExistAsync(int glabInstrumentId) =>
        InstrumentRepository.AnyAsync(x => x.GlabInstrumentId == glabInstrumentId);

    public Task<InstrumentEntity?> GetInstrumentEntityByGlabInstrumentId(int glabInstrumentId) =>
        InstrumentRepository.FirstOrDefaultAsync(x => x.GlabInstrumentId == glabInstrumentId);

    /// <summary>
    /// The cast to Guid? makes a missing instrument give null instead of an empty Guid.
    /// </summary>
    public async Task<Guid?> GetInstrumentGuidByGlabInstrumentId(int glabInstrumentId) =>
        await AsyncExecuter.FirstOrDefaultAsync((await InstrumentRepository.GetQueryableAsync())
            .Where(x => x.GlabInstrumentId == glabInstrumentId)
            .Select(x => (Guid?)x.Id));

    public async Task<InstrumentEntity> AddOrUpdateTestInstrumentCollectionAsync(Guid instrumentId, List<TestInstrumentEntity> testInstruments)
    {
        // GetAsync throws EntityNotFoundException for an unknown id, so no null check follows.
        var instrument = await InstrumentRepository.GetAsync(instrumentId);
        instrument.AddOrUpdateTestInstrumentCollection(testInstruments);
        return await InstrumentRepository.UpdateAsync(instrument, autoSave: true);
    }

    /// <summary>False when the instrument has no link to the test.</summary>
    public async Task<bool> DeleteTestInstrumentAsync(Guid instrumentId, Guid testId)
    {
        var instrument = await InstrumentRepository.GetAsync(instrumentId);
        // RemoveAll returns the number removed. Zero means no link existed, and nothing is saved.
        if (instrument.TestInstrumentCollection.RemoveAll(x => x.TestId == testId) == 0)
        {
            return false;
        }
        await InstrumentRepository.UpdateAsync(instrument, autoSave: true);
        return true;
    }

    public async Task<bool> IsExistTestInstrument(Guid instrumentId, Guid testId) =>
        await GetTestInstrumentEntityByTestIdAndInstrumentIdAsync(instrumentId, testId) != null;

    public async Task<(IQueryable<InstrumentEntity> query, int TotalCount)> GetInstrumentEntitiesForAutoComplete(string term)
    {
        // Matching ignores case and trims the term. A blank term returns all instruments.
        var query = (await InstrumentRepository.GetQueryableAsync())
            .WhereIf(!string.IsNullOrWhiteSpace(term), x => x.Name.ToLower().Contains(term.ToLower().Trim()));
        // The count is taken on the filtered query, and the query itself is returned unpaged.
        return (query, await AsyncExecuter.CountAsync(query));
    }

    public Task<IQueryable<InstrumentEntity>> WithDetailsAsNoTrackingAsync(params Expression<Func<InstrumentEntity, object>>[] propertySelectors) =>
        InstrumentRepository.WithDetailsAsNoTrackingAsync(propertySelectors);

    public async Task<(IQueryable<TestInstrumentEntity> query, int TotalCount)> GetTestInstrumentEntitiesCollection(
        Guid? instrumentId, Guid? testId, bool? isActive, bool? avActive, int skipCount, int maxResultCount, string? sorting)
    {
        var query = (await GetTestInstrumentQueryableAsync())
            .WhereIf(instrumentId.HasValue, x => x.InstrumentId == instrumentId!.Value)
            .WhereIf(testId.HasValue, x => x.TestId == testId!.Value)
            .WhereIf(isActive.HasValue, x => x.IsActive == isActive!.Value)
            .WhereIf(avActive.HasValue, x => x.AVActive == avActive!.Value);
        // The total is counted before sorting and paging, so it covers all matches. With 45
        // matches, skipCount 40 and maxResultCount 10, five rows come back and TotalCount is 45.
        var totalCount = await AsyncExecuter.CountAsync(query);
        // Without a sorting string, links are ordered by GlabTestId. Otherwise
        // System.Linq.Dynamic.Core parses the string, for example "LinearityMin desc".
        query = string.IsNullOrWhiteSpace(sorting) ? query.OrderBy(x => x.GlabTestId) : query.OrderBy(sorting);
        return (query.Skip(skipCount).Take(maxResultCount), totalCount);
    }

    public async Task<(IQueryable<TestEntity> query, int TotalCount)> GetTestEntitiesCollectionByInstrumentIdForAutocomplete(Guid instrumentId, string term)
    {
        // testIds stays a query, so Contains becomes a subquery and the ids are not loaded first.
        var testIds = (await GetTestInstrumentEntitiesByInstrumentId(instrumentId)).Select(x => x.TestId);
        var query = (await TestRepository.GetQueryableAsync())
            .Where(x => testIds.Contains(x.Id))
            .WhereIf(!string.IsNullOrWhiteSpace(term), x => x.Name.ToLower().Contains(term.ToLower().Trim()));
        return (query, await AsyncExecuter.CountAsync(query));
    }

    public async Task<List<TestEntity>> GetTestListByGlabInstrumentIdAndTermAsync(string term, int glabInstrumentId)
    {
        // The same subquery approach, but here the instrument is found by its lab-system id.
        var testIds = (await InstrumentRepository.GetQueryableAsync())
            .Where(x => x.GlabInstrumentId == glabInstrumentId)
            .SelectMany(x => x.TestInstrumentCollection)
            .Select(x => x.TestId);
        return await AsyncExecuter.ToListAsync((await TestRepository.GetQueryableAsync())
            .Where(x => testIds.Contains(x.Id))
            .WhereIf(!string.IsNullOrWhiteSpace(term), x => x.Name.ToLower().Contains(term.ToLower().Trim())));
    }

    public async Task<TestInstrumentEntity> UpdateTestInstrumentEntity(Guid instrumentId, Guid testId, bool isActive, bool? avActive,
        bool? qcActive, float? linearityMin, float? linearityMax, string? flagsCheck)
    {
        var instrument = await InstrumentRepository.GetAsync(instrumentId);
        // A missing link throws EntityNotFoundException with the test id. Only the settings below
        // change, not GlabTestId.
        var testInstrument = instrument.TestInstrumentCollection.FirstOrDefault(x => x.TestId == testId)
                             ?? throw new EntityNotFoundException(typeof(TestInstrumentEntity), testId);
        testInstrument.IsActive = isActive;
        testInstrument.AVActive = avActive;
        testInstrument.QCActive = qcActive;
        testInstrument.LinearityMin = linearityMin;
        testInstrument.LinearityMax = linearityMax;
        testInstrument.FlagsCheck = flagsCheck;
        await InstrumentRepository.UpdateAsync(instrument, autoSave: true);
        return testInstrument;
    }

    /// <summary>
    /// Returns every instrument, each with its links auto-included.
    /// </summary>
    public Task<List<InstrumentEntity>> GetInstrumentEntitiyListAsync() => InstrumentRepository.GetListAsync();
}
