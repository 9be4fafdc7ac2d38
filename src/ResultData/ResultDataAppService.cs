/*
 * Serves CRUD over stored lab results and adds lookups by the lab system's int ResultId. It also
 * adds state changes that each load rows, change AVStatusId or Comment through
 * StringHelper.Append, then save. Single-result calls go through GetByResultIdAsync, so an unknown
 * ResultId fails with the same business error everywhere. StopAsync instead works on every row of
 * a visit, sample or result at once. Both AutoValidateAsync and StopAsync refuse a row whose
 * status is already InProgress or Pass.
 */
using gardenor.lims.autovalidation.Utilities;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace gardenor.lims.autovalidation.ResultData;

/// <summary>
/// The stored results of the lab system. The auto-validate, stop, comment and rerun rules are the
/// live twin of SandBoxAppService's.
/// </summary>
public class ResultDataAppService : CrudAppService<ResultDataEntity, ResultDataDto, Guid, PagedAndSortedResultRequestDto, CreateUpdateResultDataDto>, IResultDataAppService
{
    public ResultDataAppService(IRepository<ResultDataEntity, Guid> repository) : base(repository)
    {
        // Points object mapping at the application module's profiles, so MapToGetOutputDto finds
        // the entity-to-DTO mappings.
        ObjectMapperContext = typeof(autovalidationApplicationModule);
    }

    /// <summary>
    /// Returns null rather than throwing when no row has this ResultId; if several rows share it,
    /// the first one the repository yields is used.
    /// </summary>
    public async Task<Guid?> GetIdByResultIdAsync(int resultId) =>
        (await Repository.FirstOrDefaultAsync(x => x.ResultId == resultId))?.Id;

    /// <summary>
    /// Unlike GetIdByResultIdAsync, a missing row throws the business error autovalidation:415, so
    /// callers never get a null entity.
    /// </summary>
    private async Task<ResultDataEntity> GetByResultIdAsync(int resultId) =>
        await Repository.FirstOrDefaultAsync(x => x.ResultId == resultId) ?? throw new BusinessException("autovalidation:415");

    public async Task<ResultDataDto> AutoValidateAsync(int resultId)
    {
        var entity = await GetByResultIdAsync(resultId);
        // Passed and in-progress rows are refused before anything changes, so a second call on the
        // same result fails with code 416 or 417 instead of appending the comment twice.
        if (entity.AVStatusId == (int)AVStatusEnum.Pass)
        {
            throw new BusinessException("autovalidation:416");
        }
        if (entity.AVStatusId == (int)AVStatusEnum.InProgress)
        {
            throw new BusinessException("autovalidation:417");
        }
        entity.AVStatusId = (byte)AVStatusEnum.InProgress;
        // The appended text depends on the row's TestStatusId, cast straight to TestStatusEnum; a
        // number the enum lacks is still cast and passed on.
        entity.Comment = StringHelper.Append(entity.Comment, TestStatusEnumExtensions.GetAutoValidateComment((TestStatusEnum)entity.TestStatusId));
        await Repository.UpdateAsync(entity);
        return MapToGetOutputDto(entity);
    }

    public async Task<List<ResultDataDto>> StopAsync(string comment, long? visitId = null, int? sampleId = null, int? resultId = null)
    {
        // Any one matching id selects a row: with visitId 7 and resultId 42 both given, every row
        // of visit 7 and the row with ResultId 42 are taken. A null id is skipped, so all three
        // null selects nothing.
        var entityList = await Repository.GetListAsync(x => (visitId != null && x.VisitId == visitId.Value)
            || (sampleId != null && x.SampleId == sampleId.Value)
            || (resultId != null && x.ResultId == resultId.Value));
        // An empty match, including the all-null call, fails with the same not-found error as a
        // single lookup.
        if (entityList.Count == 0)
        {
            throw new BusinessException("autovalidation:415");
        }
        foreach (var entity in entityList)
        {
            // One row in progress or passed throws before UpdateManyAsync runs, so this call saves
            // none of the batch.
            if (entity.AVStatusId == (int)AVStatusEnum.InProgress)
            {
                throw new BusinessException("autovalidation:417");
            }
            if (entity.AVStatusId == (int)AVStatusEnum.Pass)
            {
                throw new BusinessException("autovalidation:416");
            }
            entity.AVStatusId = (byte)AVStatusEnum.Pass;
            entity.Comment = StringHelper.Append(entity.Comment, CommentMapper(comment));
        }
        // One batched save, reached only after every row has passed both checks.
        await Repository.UpdateManyAsync(entityList);
        return entityList.Select(MapToGetOutputDto).ToList();
    }

    /// <summary>A stop comment naming a check's handler is replaced by that check's label.</summary>
    private static string? CommentMapper(string? comment) => comment switch
    {
        null => null,
        _ when comment.Contains("DeltaCheckHandler") => "Delta Check Failure",
        _ when comment.Contains("LinearityCheckHandller") => "Linearity Failure",
        _ when comment.Contains("ResultFlagsHandller") => "Flags Failure",
        _ when comment.Contains("CheckQCStatusHandller") => "QC Failure",
        _ => comment
    };

    public async Task<ResultDataDto> AddCommentAsync(int resultId, string comment)
    {
        // A null, empty or whitespace comment returns null without loading the row or checking
        // that it exists.
        if (string.IsNullOrWhiteSpace(comment))
        {
            return null!;
        }
        var entity = await GetByResultIdAsync(resultId);
        // The appended text comes from GetAddCommentComment for the row's TestStatusId, not from
        // the comment argument.
        entity.Comment = StringHelper.Append(entity.Comment, TestStatusEnumExtensions.GetAddCommentComment((TestStatusEnum)entity.TestStatusId));
        await Repository.UpdateAsync(entity);
        return MapToGetOutputDto(entity);
    }

    public async Task<ResultDataDto> RerunAsync(int resultId)
    {
        var entity = await GetByResultIdAsync(resultId);
        // Only the comment changes; AVStatusId is left as it is, so a rerun does not reset a
        // passed or in-progress row.
        entity.Comment = StringHelper.Append(entity.Comment, TestStatusEnumExtensions.GetRerunComment((TestStatusEnum)entity.TestStatusId));
        await Repository.UpdateAsync(entity);
        return MapToGetOutputDto(entity);
    }

    /// <summary>
    /// A visit with no rows gives an empty list, not an error.
    /// </summary>
    public async Task<List<ResultDataDto>> GetByVisitIdAsync(long visitId) =>
        (await Repository.GetListAsync(x => x.VisitId == visitId)).Select(MapToGetOutputDto).ToList();

    public async Task<bool> CheckResultsAsync(CheckTypeEnum checkType, long id)
    {
        // VISIT and SAMPLE filter by their own column; any other check type, RESULT included,
        // compares id with ResultId. The int columns are widened to long, so an id beyond int
        // range matches nothing.
        var results = await Repository.GetListAsync(checkType switch
        {
            CheckTypeEnum.VISIT => x => x.VisitId == id,
            CheckTypeEnum.SAMPLE => x => x.SampleId == id,
            _ => x => x.ResultId == id
        });
        // No rows gives false; otherwise every row needs a TestStatusId at or above Resulted, so
        // one Resulted row and one below it give false.
        return results.Count > 0 && results.All(x => x.TestStatusId >= (int)TestStatusEnum.Resulted);
    }
}
