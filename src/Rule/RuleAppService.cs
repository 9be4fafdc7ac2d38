/*
 * Serves rule CRUD through ABP's CrudAppService, narrowing list queries through the rule
 * repository's own filter and returning a stored rule in its create/update shape so it can be
 * edited.
 */
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace gardenor.lims.autovalidation.Rule;

public class RuleAppService : CrudAppService<
    RuleEntity,
    RuleDto,
    Guid,
    RuleGetListDto,
    CreateUpdateRuleDto>, IRuleAppService
{
    /// <summary>
    /// Hides the base Repository so the rule-specific filter method can be reached; the constructor
    /// assigns both.
    /// </summary>
    public new IRuleRepository Repository { get; set; }

    private readonly RuleManager RuleManager;

    public RuleAppService(IRuleRepository repository)
        : base(repository)
    {
        Repository = repository;
    }

    /// <summary>
    /// The base list operation calls this and then pages and sorts the query it returns.
    /// </summary>
    protected override async Task<IQueryable<RuleEntity>> CreateFilteredQueryAsync(RuleGetListDto input)
    {
        return await Repository.CreateFilteredQueryAsync(input.Name,
            input.AffectedTests,
            input.IsActive
            ).ConfigureAwait(false);
    }

    public async Task<CreateUpdateRuleDto> GetCreateUpdateRuleDtoAsync(Guid Id)
    {
        // ABP's GetAsync throws EntityNotFoundException when no rule has this Id.
        var m = await Repository.GetAsync(Id).ConfigureAwait(false);
        return ObjectMapper.Map<RuleEntity, CreateUpdateRuleDto>(m);
    }
}
