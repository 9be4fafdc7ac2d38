// Stand-in for Volo.Abp.Ddd.Domain's repositories and Volo.Abp.EntityFrameworkCore (not served by
// the registry): the repository calls the project makes, over an EF Core DbContext. Inside a unit
// of work a repository uses that unit's DbContext and its changes are saved when the unit
// completes; outside one it uses the scope's DbContext and saves each change at once.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Uow;

namespace Volo.Abp.Linq
{
    public interface IAsyncQueryableExecuter
    {
        Task<List<T>> ToListAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);
        Task<T> FirstAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);
        Task<T?> FirstOrDefaultAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);
        Task<int> CountAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Every call goes straight to EF Core's async extensions, so a queryable not backed by EF Core
    /// throws; ABP's executer uses a provider that can run the queryable and otherwise runs it
    /// synchronously.
    /// </summary>
    public class AsyncQueryableExecuter : IAsyncQueryableExecuter, ISingletonDependency
    {
        public Task<List<T>> ToListAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default) =>
            queryable.ToListAsync(cancellationToken);

        public Task<T> FirstAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default) =>
            queryable.FirstAsync(cancellationToken);

        public Task<T?> FirstOrDefaultAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default) =>
            queryable.FirstOrDefaultAsync(cancellationToken);

        public Task<int> CountAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default) =>
            queryable.CountAsync(cancellationToken);
    }
}

namespace Volo.Abp.Domain.Repositories
{
    public interface IRepository
    {
    }

    public interface IReadOnlyRepository<TEntity> : IRepository where TEntity : class, IEntity
    {
        Task<IQueryable<TEntity>> GetQueryableAsync();
        Task<IQueryable<TEntity>> WithDetailsAsync(params Expression<Func<TEntity, object>>[] propertySelectors);
        Task<List<TEntity>> GetListAsync(bool includeDetails = false, CancellationToken cancellationToken = default);
        Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false, CancellationToken cancellationToken = default);
        Task<TEntity?> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default);
        Task<bool> AnyAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default);
    }

    public interface IReadOnlyRepository<TEntity, TKey> : IReadOnlyRepository<TEntity> where TEntity : class, IEntity<TKey>
    {
        Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default);
        Task<TEntity?> FindAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default);
    }

    public interface IRepository<TEntity> : IReadOnlyRepository<TEntity> where TEntity : class, IEntity
    {
        Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);
        Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default);
        Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);
        Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default);
        Task DeleteAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);
        Task DeleteManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default);
    }

    public interface IRepository<TEntity, TKey> : IRepository<TEntity>, IReadOnlyRepository<TEntity, TKey> where TEntity : class, IEntity<TKey>
    {
        Task DeleteAsync(TKey id, bool autoSave = false, CancellationToken cancellationToken = default);
        Task DeleteManyAsync(IEnumerable<TKey> ids, bool autoSave = false, CancellationToken cancellationToken = default);
    }
}

namespace Volo.Abp.EntityFrameworkCore
{
    using Volo.Abp.Domain.Repositories;

    /// <summary>Fills the audit times on save.</summary>
    public abstract class AbpDbContext<TDbContext> : DbContext where TDbContext : DbContext
    {
        protected AbpDbContext(DbContextOptions<TDbContext> options) : base(options)
        {
        }

        /// <summary>
        /// Only the two audit times are set here, from DateTime.Now; ABP's DbContext also fills
        /// creator and modifier ids, turns deletes of soft-delete entities into updates and
        /// publishes entity events.
        /// </summary>
        public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            foreach (var entry in ChangeTracker.Entries<IAuditedObject>())
            {
                if (entry.State == EntityState.Added)
                {
                    entry.Entity.CreationTime = DateTime.Now;
                }
                else if (entry.State == EntityState.Modified)
                {
                    entry.Entity.LastModificationTime = DateTime.Now;
                }
            }
            return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }
    }

    public interface IDbContextProvider<TDbContext> where TDbContext : DbContext
    {
        TDbContext GetDbContext();

        /// <summary>True when no unit of work holds the DbContext, so each change is saved at once.</summary>
        bool SavesEachChange { get; }
    }

    public class UnitOfWorkDbContextProvider<TDbContext> : IDbContextProvider<TDbContext> where TDbContext : DbContext
    {
        private readonly IUnitOfWorkManager UnitOfWorkManager;
        private readonly IServiceProvider ServiceProvider;

        public UnitOfWorkDbContextProvider(IUnitOfWorkManager unitOfWorkManager, IServiceProvider serviceProvider)
        {
            UnitOfWorkManager = unitOfWorkManager;
            ServiceProvider = serviceProvider;
        }

        public bool SavesEachChange => UnitOfWorkManager.Current == null;

        /// <summary>
        /// Without a current unit of work this stub hands out the scope's DbContext, and
        /// SavesEachChange then saves every change at once; ABP throws instead, because there a
        /// DbContext may only be made inside a unit of work.
        /// </summary>
        public TDbContext GetDbContext() =>
            UnitOfWorkManager.Current?.GetOrCreateDbContext<TDbContext>(ServiceProvider) ?? ServiceProvider.GetRequiredService<TDbContext>();
    }

    public class EfCoreRepository<TDbContext, TEntity, TKey> : IRepository<TEntity, TKey>
        where TDbContext : DbContext
        where TEntity : class, IEntity<TKey>
    {
        private readonly IDbContextProvider<TDbContext> DbContextProvider;

        public EfCoreRepository(IDbContextProvider<TDbContext> dbContextProvider)
        {
            DbContextProvider = dbContextProvider;
        }

        protected TDbContext GetDbContext() => DbContextProvider.GetDbContext();

        protected DbSet<TEntity> GetDbSet() => GetDbContext().Set<TEntity>();

        private async Task SaveAsync(bool autoSave, CancellationToken cancellationToken)
        {
            if (autoSave || DbContextProvider.SavesEachChange)
            {
                await GetDbContext().SaveChangesAsync(cancellationToken);
            }
        }

        public virtual Task<IQueryable<TEntity>> GetQueryableAsync() => Task.FromResult<IQueryable<TEntity>>(GetDbSet());

        public virtual Task<IQueryable<TEntity>> WithDetailsAsync(params Expression<Func<TEntity, object>>[] propertySelectors)
        {
            IQueryable<TEntity> query = GetDbSet();
            foreach (var selector in propertySelectors)
            {
                query = query.Include(selector);
            }
            return Task.FromResult(query);
        }

        /// <summary>
        /// includeDetails is ignored in this stub, as in the other GetListAsync and in FindAsync;
        /// in ABP, true loads the entities with their configured details.
        /// </summary>
        public virtual Task<List<TEntity>> GetListAsync(bool includeDetails = false, CancellationToken cancellationToken = default) =>
            GetDbSet().ToListAsync(cancellationToken);

        public virtual Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false, CancellationToken cancellationToken = default) =>
            GetDbSet().Where(predicate).ToListAsync(cancellationToken);

        public virtual Task<TEntity?> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default) =>
            GetDbSet().FirstOrDefaultAsync(predicate, cancellationToken);

        public virtual Task<bool> AnyAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default) =>
            GetDbSet().AnyAsync(predicate, cancellationToken);

        public virtual async Task<TEntity?> FindAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default) =>
            await GetDbSet().FindAsync([id], cancellationToken);

        public virtual async Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default) =>
            await FindAsync(id, includeDetails, cancellationToken) ?? throw new EntityNotFoundException(typeof(TEntity), id);

        public virtual async Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            // No Guid key is set here before adding; ABP's repository fills an empty Guid id from
            // its generator first.
            await GetDbSet().AddAsync(entity, cancellationToken);
            await SaveAsync(autoSave, cancellationToken);
            return entity;
        }

        public virtual async Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            await GetDbSet().AddRangeAsync(entities, cancellationToken);
            await SaveAsync(autoSave, cancellationToken);
        }

        public virtual async Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            // ABP's UpdateAsync attaches the entity and calls DbContext.Update on it; here a
            // detached entity goes through Track, which asks the database once per node to choose
            // Added or Modified, and an entity that is already tracked is left as it is.
            Track(entity);
            await SaveAsync(autoSave, cancellationToken);
            return entity;
        }

        public virtual async Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            foreach (var entity in entities)
            {
                Track(entity);
            }
            await SaveAsync(autoSave, cancellationToken);
        }

        /// <summary>
        /// An entity loaded elsewhere is attached with its collections: each part that the database
        /// holds is marked modified, each new part added; entities it only refers to are left alone.
        /// </summary>
        private void Track(TEntity entity)
        {
            var dbContext = GetDbContext();
            if (dbContext.Entry(entity).State != EntityState.Detached)
            {
                return;
            }
            dbContext.ChangeTracker.TrackGraph(entity, node =>
            {
                if (node.Entry.State != EntityState.Detached || node.InboundNavigation is { IsCollection: false })
                {
                    return;
                }
                node.Entry.State = node.Entry.GetDatabaseValues() == null ? EntityState.Added : EntityState.Modified;
            });
        }

        public virtual async Task DeleteAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            GetDbSet().Remove(entity);
            await SaveAsync(autoSave, cancellationToken);
        }

        public virtual async Task DeleteManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            GetDbSet().RemoveRange(entities);
            await SaveAsync(autoSave, cancellationToken);
        }

        public virtual async Task DeleteAsync(TKey id, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var entity = await FindAsync(id, cancellationToken: cancellationToken);
            if (entity != null)
            {
                await DeleteAsync(entity, autoSave, cancellationToken);
            }
        }

        public virtual async Task DeleteManyAsync(IEnumerable<TKey> ids, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var idList = ids.ToList();
            var entities = await GetDbSet().Where(x => idList.Contains(x.Id)).ToListAsync(cancellationToken);
            await DeleteManyAsync(entities, autoSave, cancellationToken);
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    using Volo.Abp.Domain.Repositories;
    using Volo.Abp.EntityFrameworkCore;

    public static class AbpEfCoreServiceCollectionExtensions
    {
        /// <summary>Registers the DbContext and a default repository for each entity of its DbSets.</summary>
        public static IServiceCollection AddAbpDbContext<TDbContext>(this IServiceCollection services, Action<DbContextOptionsBuilder> optionsAction)
            where TDbContext : DbContext
        {
            services.AddDbContext<TDbContext>(optionsAction);
            services.TryAddTransient(typeof(IDbContextProvider<>), typeof(UnitOfWorkDbContextProvider<>));
            // Repositories are added here for every DbSet entity that has a key, whereas ABP adds
            // default repositories only when asked to; the keyless IRepository<TEntity> is not
            // registered in this stub.
            var entityTypes = typeof(TDbContext).GetProperties()
                .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
                .Select(p => p.PropertyType.GetGenericArguments()[0]);
            foreach (var entityType in entityTypes)
            {
                var keyType = entityType.GetInterfaces()
                    .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(Volo.Abp.Domain.Entities.IEntity<>))
                    ?.GetGenericArguments()[0];
                if (keyType == null)
                {
                    continue;
                }
                var implementation = typeof(EfCoreRepository<,,>).MakeGenericType(typeof(TDbContext), entityType, keyType);
                services.TryAddTransient(typeof(IRepository<,>).MakeGenericType(entityType, keyType), implementation);
                services.TryAddTransient(typeof(IReadOnlyRepository<,>).MakeGenericType(entityType, keyType), implementation);
            }
            return services;
        }
    }
}
