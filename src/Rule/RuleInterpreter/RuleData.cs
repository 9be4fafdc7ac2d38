namespace gardenor.lims.autovalidation.Rule.RuleInterpreter;

/// <summary>One rule of a rule body as a walk collects it, and whether its condition held.</summary>
public class RuleData
{
    public string? RuleName { get; set; }
    public string? RuleDescription { get; set; }
    public string RuleWhenExpression { get; set; } = "";
    public string? RuleThenExpression { get; set; }
    public List<string> AffectedTests { get; set; } = new();
    public bool ExecuteThen { get; set; }
}
