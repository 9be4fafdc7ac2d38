/*
 * Provides the CRUD application service for test entities, adding list filtering and lookups by
 * the integer GlabTestId. Inherited list calls build their query through CreateFilteredQueryAsync,
 * where each filter applies only when its input is set. The other methods query the injected
 * repository directly and map entities to DTOs with ObjectMapper, and the autocomplete returns
 * every name match without paging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Application.Services;
using Volo.Abp;
using FluentValidation;
using FluentValidation.Results;
using gardenor.lims.autovalidation.PagedResultToSelectTwo;

namespace gardenor.lims.autovalidation.Test
{
    public class TestAppService : CrudAppService<
        TestEntity, //The Test entity
        TestDto, //Used to show tests
        Guid, //Primary key of the test entity
        TestGetListDto, //Used for paging/sorting
        CreateTestDto, //Used to create a new test
        UpdateTestDto>, //Used to update a test
        ITestAppService //implement the ITestAppService
    {
        public TestAppService(IRepository<TestEntity, Guid> repository)
            : base(repository)
        {

        }

        /// <summary>
        /// Each WhereIf is skipped when its condition is false, so an empty input returns the base
        /// query unchanged. An id list keeps rows matching any listed value, and Name matches as a
        /// case-insensitive substring after trimming both sides.
        /// </summary>
        protected override async Task<IQueryable<TestEntity>> CreateFilteredQueryAsync(TestGetListDto input)
        {
            return (await base.CreateFilteredQueryAsync(input))
                    .WhereIf(!input.GlabTestId.IsNullOrEmpty(),
                        x =>
                    input.GlabTestId.Contains(x.GlabTestId)) // int? to select between different same type
                    .WhereIf(!input.SampleTypeId.IsNullOrEmpty(), x =>
                        input.SampleTypeId.Contains(x.SampleTypeId)) // int? to select between different same type
                    .WhereIf(input.IsCalculated.HasValue, x => x.IsCalculated == input.IsCalculated.Value) // bool? handling
                    .WhereIf(input.IsActive.HasValue, x => x.IsActive == input.IsActive.Value) // bool? handling
                    .WhereIf(input.AVActive.HasValue, x => x.AVActive == (bool?)input.AVActive.Value) // bool? handling
					.WhereIf(!string.IsNullOrWhiteSpace(input.Name), x => x.Name.ToLower().Trim().Contains(input.Name.ToLower().Trim()));
        }

		public async Task<TestDto?> GetByGlabTestIdAsync(int glabTestId)
		{
			// When several entities share a GlabTestId, the first one the database returns is
			// mapped; no match yields null.
			var entity = await Repository.FirstOrDefaultAsync(x => x.GlabTestId == glabTestId);
			return entity != null ? ObjectMapper.Map<TestEntity, TestDto>(entity) : null;
		}

		public async Task<bool> IsGlabTestIdExistAsync(int glabTestId)
		{
			return await Repository.AnyAsync(x => x.GlabTestId == glabTestId);
		}

		public async Task<Guid?> GetIdByGlabTestIdAsync(int glabTestId)
		{
			var queryable = await Repository.GetQueryableAsync();
			var id = await AsyncExecuter.FirstOrDefaultAsync(
				queryable.Where(x => x.GlabTestId == glabTestId)
						 .Select(x => x.Id));

			// The projected FirstOrDefault gives Guid.Empty when no row matches, so Guid.Empty is
			// reported as null.
			return id != default(Guid) ? id : null;
		}

		public async Task<UpdateTestDto> GetUpdateTestDtoByIdAsync(Guid id)
		{
			// Reuses the inherited GetAsync, so the result is fetched and mapped to TestDto before
			// being mapped again.
			var taskDto = await GetAsync(id);

			return ObjectMapper.Map<TestDto, UpdateTestDto>(taskDto);
		}

		public async Task<PagedResultSelectDto<SelectTwoDto<int>>> GetTestsForAutoComplete(string term)
		{
			var queryable = await Repository.GetQueryableAsync();
			// A blank term loads every test, and no paging is applied.
			var result = await AsyncExecuter.ToListAsync(queryable.WhereIf(!string.IsNullOrWhiteSpace(term),
				x => x.Name.ToLower().Trim().Contains(term.ToLower().Trim())
			));

			var resultMaped = ObjectMapper.Map<List<TestEntity>, List<SelectTwoDto<int>>>(result);

			// Both arguments come from the same list, so the count always equals the item count;
			// three matches give a total of 3 with 3 items.
			return new PagedResultSelectDto<SelectTwoDto<int>>(result.Count(), resultMaped);
		}
	}
}
