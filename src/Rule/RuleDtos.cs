using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace gardenor.lims.autovalidation.Rule;

public class RuleDto : AuditedEntityDto<Guid>
{
    public string Name { get; set; } = "";
    public string RuleExpression { get; set; } = "";
    public string[] AffectedTests { get; set; } = [];
    public bool IsActive { get; set; }
}

public class CreateUpdateRuleDto
{
    public string Name { get; set; } = "";
    public string RuleExpression { get; set; } = "";
    public bool IsActive { get; set; }
}

public class RuleGetListDto : PagedAndSortedResultRequestDto
{
    public string? Name { get; set; }
    public List<string>? AffectedTests { get; set; }
    public bool? IsActive { get; set; }
}

public interface IRuleAppService : ICrudAppService<RuleDto, Guid, RuleGetListDto, CreateUpdateRuleDto>
{
    Task<CreateUpdateRuleDto> GetCreateUpdateRuleDtoAsync(Guid Id);
}

/// <summary>The actions a rule's then-part runs on a result, sample or visit.</summary>
public interface IRuleActionsAppService : IApplicationService
{
    /// <summary>From now on this service sends the actions to the sandbox instead of the stored results.</summary>
    Task EnableDryRunAsync();
    Task AutoValidateAsync(int resultId);
    Task AddCommentAsync(int resultId, string comment);
    Task RerunAsync(int resultId);
    Task StopTestAsync(string comment, int resultId);
    Task StopSampleAsync(string comment, int sampleId);
    Task StopVisitAsync(string comment, long visitId);
}
