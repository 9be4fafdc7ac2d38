// Stand-in for Volo.Abp.Ddd.Application (not served by the registry): ApplicationService and
// CrudAppService with the members the project calls, doing their real work over the repositories.
using System.Linq.Dynamic.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Volo.Abp.Application.Dtos;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Linq;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Validation;

namespace Volo.Abp.Application
{
    public class AbpDddApplicationModule : AbpModule
    {
    }
}

namespace Volo.Abp.Application.Services
{
    public interface IApplicationService : IRemoteService
    {
    }

    public interface ICrudAppService<TEntityDto, in TKey, in TGetListInput, in TCreateInput, in TUpdateInput> : IApplicationService
    {
        Task<TEntityDto> GetAsync(TKey id);
        Task<PagedResultDto<TEntityDto>> GetListAsync(TGetListInput input);
        Task<TEntityDto> CreateAsync(TCreateInput input);
        Task<TEntityDto> UpdateAsync(TKey id, TUpdateInput input);
        Task DeleteAsync(TKey id);
    }

    public interface ICrudAppService<TEntityDto, in TKey, in TGetListInput, in TCreateInput>
        : ICrudAppService<TEntityDto, TKey, TGetListInput, TCreateInput, TCreateInput>
    {
    }

    public abstract class ApplicationService : IApplicationService, ITransientDependency
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = default!;

        protected Type? ObjectMapperContext { get; set; }

        protected Type? LocalizationResource { get; set; }

        protected IObjectMapper ObjectMapper => LazyServiceProvider.LazyGetRequiredService<IObjectMapper>();

        protected IAsyncQueryableExecuter AsyncExecuter => LazyServiceProvider.LazyGetRequiredService<IAsyncQueryableExecuter>();

        protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();

        protected IGuidGenerator GuidGenerator => LazyServiceProvider.LazyGetRequiredService<IGuidGenerator>();

        protected ILogger Logger => LazyServiceProvider.LazyGetService<ILoggerFactory>()?.CreateLogger(GetType().FullName!) ?? NullLogger.Instance;
    }

    public abstract class CrudAppService<TEntity, TEntityDto, TKey, TGetListInput, TCreateInput>
        : CrudAppService<TEntity, TEntityDto, TKey, TGetListInput, TCreateInput, TCreateInput>
        where TEntity : class, IEntity<TKey>
    {
        protected CrudAppService(IRepository<TEntity, TKey> repository) : base(repository)
        {
        }
    }

    public abstract class CrudAppService<TEntity, TEntityDto, TKey, TGetListInput, TCreateInput, TUpdateInput>
        : ApplicationService, ICrudAppService<TEntityDto, TKey, TGetListInput, TCreateInput, TUpdateInput>
        where TEntity : class, IEntity<TKey>
    {
        protected IRepository<TEntity, TKey> Repository { get; }

        protected CrudAppService(IRepository<TEntity, TKey> repository)
        {
            Repository = repository;
        }

        /// <summary>
        /// This stub reads without any policy check. ABP's CrudAppService first calls
        /// CheckGetPolicyAsync, which authorizes against GetPolicyName when one is set. Its create,
        /// update and delete methods do the same with their own policy names.
        /// </summary>
        public virtual async Task<TEntityDto> GetAsync(TKey id)
        {
            return MapToGetOutputDto(await GetEntityByIdAsync(id));
        }

        public virtual async Task<PagedResultDto<TEntityDto>> GetListAsync(TGetListInput input)
        {
            await CheckGetListPolicyAsync();
            var query = await CreateFilteredQueryAsync(input);
            var totalCount = await AsyncExecuter.CountAsync(query);
            query = ApplyPaging(ApplySorting(query, input), input);
            var entities = await AsyncExecuter.ToListAsync(query);
            return new PagedResultDto<TEntityDto>(totalCount, entities.Select(MapToGetOutputDto).ToList());
        }

        public virtual async Task<TEntityDto> CreateAsync(TCreateInput input)
        {
            await ValidateAsync(input);
            var entity = ObjectMapper.Map<TCreateInput, TEntity>(input);
            if (entity is IEntity<Guid> { Id: var id } && id == Guid.Empty)
            {
                typeof(TEntity).GetProperty(nameof(IEntity<Guid>.Id))!.SetValue(entity, GuidGenerator.Create());
            }
            await Repository.InsertAsync(entity, autoSave: true);
            return MapToGetOutputDto(entity);
        }

        public virtual async Task<TEntityDto> UpdateAsync(TKey id, TUpdateInput input)
        {
            await ValidateAsync(input);
            var entity = await GetEntityByIdAsync(id);
            ObjectMapper.Map(input, entity);
            await Repository.UpdateAsync(entity, autoSave: true);
            return MapToGetOutputDto(entity);
        }

        public virtual async Task DeleteAsync(TKey id)
        {
            await Repository.DeleteAsync(id, autoSave: true);
        }

        protected virtual Task<TEntity> GetEntityByIdAsync(TKey id) => Repository.GetAsync(id);

        protected virtual Task<IQueryable<TEntity>> CreateFilteredQueryAsync(TGetListInput input) => Repository.GetQueryableAsync();

        protected virtual IQueryable<TEntity> ApplySorting(IQueryable<TEntity> query, TGetListInput input)
        {
            if (input is ISortedResultRequest { Sorting: { Length: > 0 } sorting })
            {
                return query.OrderBy(sorting);
            }
            return typeof(IAuditedObject).IsAssignableFrom(typeof(TEntity))
                ? query.OrderByDescending(e => ((IAuditedObject)e).CreationTime)
                : query.OrderBy(e => e.Id);
        }

        /// <summary>
        /// An input that only limits the count, and is not a paged request, is returned unpaged
        /// here. ABP also applies Take with the MaxResultCount of an ILimitedResultRequest.
        /// </summary>
        protected virtual IQueryable<TEntity> ApplyPaging(IQueryable<TEntity> query, TGetListInput input) => input switch
        {
            IPagedResultRequest paged => query.Skip(paged.SkipCount).Take(paged.MaxResultCount),
            _ => query
        };

        protected virtual TEntityDto MapToGetOutputDto(TEntity entity) => ObjectMapper.Map<TEntity, TEntityDto>(entity);

        /// <summary>No permission policy is set, so every caller may list.</summary>
        protected virtual Task CheckGetListPolicyAsync() => Task.CompletedTask;

        private async Task ValidateAsync(object? input)
        {
            var validator = LazyServiceProvider.LazyGetService<IObjectValidator>();
            if (validator != null && input != null)
            {
                await validator.ValidateAsync(input);
            }
        }
    }
}

namespace Volo.Abp.Domain.Services
{
    public abstract class DomainService : ITransientDependency
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = default!;

        protected IAsyncQueryableExecuter AsyncExecuter => LazyServiceProvider.LazyGetRequiredService<IAsyncQueryableExecuter>();
    }
}
