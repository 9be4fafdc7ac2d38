using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace gardenor.lims.autovalidation.Rule;

/// <summary>A rule group written in the rule language, with the tests its rules name.</summary>
public class RuleEntity : AuditedAggregateRoot<Guid>
{
    public string Name { get; private set; } = "";
    public string RuleExpression { get; private set; } = "";
    public string[] AffectedTests { get; private set; } = [];
    public bool IsActive { get; set; }

    protected RuleEntity()
    {
    }

    public RuleEntity(Guid id) : base(id)
    {
    }

    public RuleEntity SetName(string name)
    {
        Name = name;
        return this;
    }

    public RuleEntity SetRuleExpression(string ruleExpression)
    {
        RuleExpression = ruleExpression;
        return this;
    }

    public RuleEntity SetAffectedTests(string[] affectedTests)
    {
        AffectedTests = affectedTests;
        return this;
    }
}

public interface IRuleRepository : IRepository<RuleEntity, Guid>
{
    /// <summary>Rules whose name contains name, that name any of affectedTests, with the given active flag; a null filter is not applied.</summary>
    Task<IQueryable<RuleEntity>> CreateFilteredQueryAsync(string? name, List<string>? affectedTests, bool? isActive);
}

public class RuleManager : DomainService
{
}
