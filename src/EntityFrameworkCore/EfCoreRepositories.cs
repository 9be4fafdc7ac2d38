/*
 * EF Core repositories for instruments and rules, adding an untracked detail query and a filtered
 * rule query to the base repository.
 */
using System.Linq.Expressions;
using gardenor.lims.autovalidation.Instrument;
using gardenor.lims.autovalidation.Rule;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EntityFrameworkCore;

namespace gardenor.lims.autovalidation.EntityFrameworkCore;

public class EfCoreInstrumentRepository : EfCoreRepository<autovalidationDbContext, InstrumentEntity, Guid>, IInstrumentRepository, ITransientDependency
{
    public EfCoreInstrumentRepository(IDbContextProvider<autovalidationDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }

    /// <summary>
    /// Entities read through this query are not tracked, so changes made to them are not saved by
    /// the context.
    /// </summary>
    public async Task<IQueryable<InstrumentEntity>> WithDetailsAsNoTrackingAsync(params Expression<Func<InstrumentEntity, object>>[] propertySelectors) =>
        (await WithDetailsAsync(propertySelectors)).AsNoTracking();
}

public class EfCoreRuleRepository : EfCoreRepository<autovalidationDbContext, RuleEntity, Guid>, IRuleRepository, ITransientDependency
{
    public EfCoreRuleRepository(IDbContextProvider<autovalidationDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }

    /// <summary>
    /// Each filter applies only when its argument is set. Name matches by substring, and a rule is
    /// kept when it shares any test with affectedTests. A null or empty list skips that filter, and
    /// a null isActive keeps both states.
    /// </summary>
    public async Task<IQueryable<RuleEntity>> CreateFilteredQueryAsync(string? name, List<string>? affectedTests, bool? isActive) =>
        (await GetQueryableAsync())
        .WhereIf(!string.IsNullOrWhiteSpace(name), x => x.Name.Contains(name!))
        .WhereIf(affectedTests is { Count: > 0 }, x => x.AffectedTests.Any(t => affectedTests!.Contains(t)))
        .WhereIf(isActive.HasValue, x => x.IsActive == isActive!.Value);
}
