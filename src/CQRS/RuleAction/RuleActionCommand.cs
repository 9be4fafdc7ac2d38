using gardenor.lims.common;
using Mediator;

namespace gardenor.lims.autovalidation.CQRS.RuleAction;

/// <summary>A named action with its parameters, run for the result with ResultId.</summary>
public sealed record RuleActionCommand(int ResultId, RuleActionInputDto RuleAction, bool DryRun = false) : ICommand<ExecutionResult>;

public class RuleActionInputDto
{
    public string Name { get; set; } = "";
    public List<RuleActionParameterDto> Parameters { get; set; } = new();
}

public class RuleActionParameterDto
{
    public string Name { get; set; } = "";
    public string? Value { get; set; }
}
