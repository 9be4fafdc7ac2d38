/*
 * Stores one sandbox row per lab result and lets callers list, export and step those rows through
 * an auto-validation status. Reads go through CreateFilteredQueryAsync, which both the inherited
 * paged list and the Excel export use, and ApplySorting rewrites sort aliases before the base sort
 * runs. The status actions find rows by result, visit or sample id and reject missing or
 * already-finished rows with BusinessException codes. Each action then appends a comment to the
 * row's existing comment through StringHelper.Append and saves the row.
 */
using gardenor.lims.autovalidation.av;
using gardenor.lims.autovalidation.ExcelManager;
using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.autovalidation.StaticMapping;
using gardenor.lims.autovalidation.Utilities;
using Mediator;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Uow;

namespace gardenor.lims.autovalidation.SandBox
{
    /// <summary>
    /// Paging and single get, update and delete come from CrudAppService; this class overrides
    /// filtering, sorting and create, and adds the status actions.
    /// </summary>
    public class SandBoxAppService : CrudAppService<SandBoxEntity, SandBoxDto, Guid, SandBoxGetListDto, CreateUpdateSandBoxDto>, ISandBoxAppService
    {
        private readonly IAutoValidatorAppService AutoValidatorAppService;
        private readonly IMediator Mediator;

        public SandBoxAppService(
            IRepository<SandBoxEntity, Guid> repository,
            IAutoValidatorAppService autoValidatorAppService,
            IMediator mediator) : base(repository)
        {
            AutoValidatorAppService = autoValidatorAppService;
            this.Mediator = mediator;
        }

        /// <summary>
        /// Every filter applies only when its input field is set, so an empty input returns all
        /// rows, and the set filters combine with AND. WithDetails chooses the repository's
        /// with-details query over the base query. TestId matches any id in the array. Text filters
        /// lower-case and trim both sides and match by substring, so Result "5.2" matches a stored
        /// "15.2 mmol".
        /// </summary>
        protected override async Task<IQueryable<SandBoxEntity>> CreateFilteredQueryAsync(SandBoxGetListDto input)
        {
            return (input.WithDetails
                ? await Repository.WithDetailsAsync().ConfigureAwait(false)
                : await base.CreateFilteredQueryAsync(input).ConfigureAwait(false))
                .WhereIf(input.VisitId.HasValue, x => x.VisitId == input.VisitId.Value)
                .WhereIf(input.SampleId.HasValue, x => x.SampleId == input.SampleId.Value)
                .WhereIf(input.ResultId.HasValue, x => x.ResultId == input.ResultId.Value)
                .WhereIf(input.TestId != null && input.TestId.Length > 0, x => input.TestId.Contains(x.TestId))
                .WhereIf(input.InstrumentId.HasValue, x => x.InstrumentId == input.InstrumentId.Value)
                .WhereIf(input.SampleTypeId.HasValue, x => x.SampleTypeId == input.SampleTypeId.Value)
                .WhereIf(input.RangeFlagId.HasValue, x => x.RangeFlagId == (int)input.RangeFlagId.Value)
                .WhereIf(input.PatientId.HasValue, x => x.PatientId == input.PatientId.Value)
                .WhereIf(input.PatientGenderId.HasValue, x => x.PatientGenderId == (int)input.PatientGenderId.Value)
                .WhereIf(input.PatientBloodTypeId.HasValue, x => x.PatientBloodTypeId == (int?)input.PatientBloodTypeId.Value)
                .WhereIf(input.PatientLocationId.HasValue, x => x.PatientLocationId == input.PatientLocationId.Value)
                .WhereIf(input.QCStatusId.HasValue, x => x.QCStatusId == (int?)input.QCStatusId.Value)
                .WhereIf(input.PatientAge.HasValue, x => x.PatientAge == input.PatientAge.Value)
                .WhereIf(input.TestStatusId.HasValue, x => x.TestStatusId == (int)input.TestStatusId.Value)
                .WhereIf(input.AVStatusId.HasValue, x => x.AVStatusId == (int)input.AVStatusId.Value)
                .WhereIf(!string.IsNullOrWhiteSpace(input.Result), x => x.Result.ToLower().Trim().Contains(input.Result.ToLower().Trim()))
                .WhereIf(!string.IsNullOrWhiteSpace(input.TextResult), x => x.TextResult.ToLower().Trim().Contains(input.TextResult.ToLower().Trim()))
                .WhereIf(!string.IsNullOrWhiteSpace(input.InstrumentFlags), x => x.InstrumentFlags.ToLower().Trim().Contains(input.InstrumentFlags.ToLower().Trim()))
                .WhereIf(!string.IsNullOrWhiteSpace(input.Comment), x => x.Comment.ToLower().Trim().Contains(input.Comment.ToLower().Trim()));
        }

        protected override IQueryable<SandBoxEntity> ApplySorting(IQueryable<SandBoxEntity> query, SandBoxGetListDto input)
        {
            // This writes the rewritten string back into the caller's input object before the base
            // class sorts by it.
            input.Sorting = NormalizeSorting(input.Sorting);
            return base.ApplySorting(query, input);
        }

        private static string NormalizeSorting(string sorting)
        {
            // A null or empty sort string is passed through untouched to the base sorting.
            if (sorting.IsNullOrEmpty())
            {
                return sorting;
            }

            // Each alias is mapped to its property path. For example "testName desc" becomes
            // "Test.Name desc".
            if (sorting.Contains("testName", StringComparison.OrdinalIgnoreCase))
            {
                // The replacement ignores case, so "TESTNAME asc" also becomes "Test.Name asc".
                sorting = sorting.Replace("testName", "Test.Name", StringComparison.OrdinalIgnoreCase);
            }
            if (sorting.Contains("instrumentName", StringComparison.OrdinalIgnoreCase))
            {
                sorting = sorting.Replace("instrumentName", "Instrument.Name", StringComparison.OrdinalIgnoreCase);
            }

            return sorting;
        }

        /// <summary>
        /// Each stored result named in the input becomes one sandbox row; the first row is returned.
        /// </summary>
        public override async Task<SandBoxDto> CreateAsync(CreateUpdateSandBoxDto input)
        {
            // The mapper decides how many rows one input yields.
            var entities = ObjectMapper.Map<CreateUpdateSandBoxDto, List<SandBoxEntity>>(input);
            // autoSave writes the rows at once, so they are stored before the first one is mapped
            // back.
            await Repository.InsertManyAsync(entities, autoSave: true).ConfigureAwait(false);
            return entities.FirstOrDefault().SandBoxEntityToSandBoxDto();
        }

        public async Task DeleteAllAsync()
        {
            // The delete runs in a fresh scope and a new transactional unit of work (requiresNew),
            // so it commits on its own rather than joining any outer unit of work.
            var scopeFactory = LazyServiceProvider.LazyGetRequiredService<IServiceScopeFactory>();

            using var scope = scopeFactory.CreateScope();
            using var uow = scope.ServiceProvider.GetService<IUnitOfWorkManager>().Begin(requiresNew: true, isTransactional: true);
            // The id query is deferred and runs inside DeleteManyAsync.
            var ids = (await Repository.GetQueryableAsync().ConfigureAwait(false)).Select(x => x.Id);
            await Repository.DeleteManyAsync(ids).ConfigureAwait(false);
            // Without CompleteAsync the new unit of work would not commit the deletes.
            await uow.CompleteAsync().ConfigureAwait(false);
        }

        public async Task<SandBoxDto> AutoValidateAsync(int resultId)
        {
            // Only the first row with this result id is checked and changed.
            var entity = await Repository.FirstOrDefaultAsync(x => x.ResultId == resultId)
                .ConfigureAwait(false);
            if (entity == null)
            {
                throw new BusinessException("autovalidation:415");
            }
            if (entity.AVStatusId == (int)AVStatusEnum.Pass)
            {
                throw new BusinessException("autovalidation:416");
            }

            if (entity.AVStatusId == (int)AVStatusEnum.InProgress)
            {
                throw new BusinessException("autovalidation:417");
            }

            // Setting InProgress makes a second call for the same result fail with 417.
            entity.AVStatusId = (byte)AVStatusEnum.InProgress;
            entity.Comment = StringHelper.Append(entity.Comment, TestStatusEnumExtensions.GetAutoValidateComment((TestStatusEnum)entity.TestStatusId));
            entity.SandBoxEntityToCreateUpdateSandBoxDto();
            await Repository.UpdateAsync(entity)
                .ConfigureAwait(false);
            return entity.SandBoxEntityToSandBoxDto();
        }

        public async Task<List<SandBoxDto>> StopAsync(string comment, long? visitId, int? sampleId, int? resultId)
        {
            // The three ids are OR-ed, and a null id drops its clause. For example, visitId 10
            // with resultId 7 selects every row of visit 10 plus any row with result 7. If all
            // three are null, nothing matches and 415 is thrown.
            var entityList = await Repository.GetListAsync(x => (visitId != null && x.VisitId == visitId.Value)
                     || (sampleId != null && x.SampleId == sampleId.Value)
                     || (resultId != null && x.ResultId == resultId.Value))
                .ConfigureAwait(false);

            if (entityList == null || entityList.Count == 0)
            {
                throw new BusinessException("autovalidation:415");
            }


            // Here InProgress is tested before Pass, the reverse of AutoValidateAsync. One
            // in-progress or passed row aborts the whole call before anything is saved, because
            // the update follows the loop.
            foreach (var entity in entityList)
            {
                if (entity.AVStatusId == (int)AVStatusEnum.InProgress)
                {
                    throw new BusinessException("autovalidation:417");
                }

                if (entity.AVStatusId == (int)AVStatusEnum.Pass)
                {
                    throw new BusinessException("autovalidation:416");
                }

                entity.AVStatusId = (byte)AVStatusEnum.Pass;
                // A null comment maps to null and is appended as an empty string.
                entity.Comment = StringHelper.Append(entity.Comment, CommentMapper(comment) ?? "");
            }

            await Repository.UpdateManyAsync(entityList)
            .ConfigureAwait(false);

            return entityList.SandBoxEntityListToSandBoxDtoList();
        }
        /// <summary>
        /// The checks run in order and the first match wins. A comment containing
        /// "DeltaCheckHandler" becomes "Delta Check Failure", while any other text is returned
        /// unchanged.
        /// </summary>
        private string CommentMapper(string comment)
        {
            if (comment == null)
            {
                return null;
            }

            if(comment.Contains("DeltaCheckHandler"))
            {
                return "Delta Check Failure";
            }

            if (comment.Contains("LinearityCheckHandller"))
            {
                return "Linearity Failure";
            }

            if (comment.Contains("ResultFlagsHandller"))
            {
                return "Flags Failure";
            }

            if (comment.Contains("CheckQCStatusHandller"))
            {
                return "QC Failure";
            }

            return comment;
        }

        public async Task<SandBoxDto> AddCommentAsync(int resultId, string comment)
        {
            // A blank comment returns null without reading or saving anything.
            if (string.IsNullOrWhiteSpace(comment))
            {
                return null;
            }

            var entity = await Repository.FirstOrDefaultAsync(x => x.ResultId == resultId)
            .ConfigureAwait(false);

            if (entity == null)
            {
                throw new BusinessException("autovalidation:415");
            }

            // The appended text comes from the row's TestStatusId through GetAddCommentComment and
            // DefaultCommentMapper.
            entity.Comment = StringHelper.Append(entity.Comment, DefaultCommentMapper(TestStatusEnumExtensions.GetAddCommentComment((TestStatusEnum)entity.TestStatusId)));
            await Repository.UpdateAsync(entity)
                .ConfigureAwait(false);
            return entity.SandBoxEntityToSandBoxDto();
        }

        public async Task<SandBoxDto> RerunAsync(int resultId)
        {
            // Unlike AutoValidateAsync, this action does no status check and leaves AVStatusId as
            // it is. It only appends a status-based comment.
            var entity = await Repository.FirstOrDefaultAsync(x => x.ResultId == resultId)
            .ConfigureAwait(false);

            if (entity == null)
            {
                throw new BusinessException("autovalidation:415");
            }

            entity.Comment = StringHelper.Append(entity.Comment, TestStatusEnumExtensions.GetRerunComment((TestStatusEnum)entity.TestStatusId));
            await Repository.UpdateAsync(entity)
                .ConfigureAwait(false);
            return entity.SandBoxEntityToSandBoxDto();
        }

        public async Task<List<SandBoxDto>> GetByVisitIdAsync(long visitId)
        {
            var list = await Repository.GetListAsync(x => x.VisitId == visitId).ConfigureAwait(false);

            // An unknown visit yields null rather than an empty list.
            if (list == null || list.Count == 0)
            {
                return null;
            }

            return list.SandBoxEntityListToSandBoxDtoList();
        }

        private string DefaultCommentMapper(string comment)
        {
            // On a match, replacing the whole string with the label turns any text containing
            // either phrase into exactly "Auto-Comment Added".
            if (comment.Contains("Comment suggestion by AV") || comment.Contains("Comment added by AV"))
            {
                return comment.Replace(comment, "Auto-Comment Added");
            }

            return comment;
        }

        public async Task<IRemoteStreamContent> ExportStainsDataExcelAsync(SandBoxGetListDto input)
        {
            // The export reuses the list filters but applies no sorting or paging, so every
            // matching row is written.
            var list = (await CreateFilteredQueryAsync(input)
                .ConfigureAwait(false))
                .ToList();

            var stream = new MemoryStream();
            ExcelSheetManager.CreateSandBoxXlsxFile(list).Write(stream, true);
            // The stream is rewound so the returned content is read from its first byte. It is
            // handed to RemoteStreamContent instead of being disposed here.
            stream.Seek(0, SeekOrigin.Begin);
            return new RemoteStreamContent(stream, $"SandBoxData.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        }
    }
}
