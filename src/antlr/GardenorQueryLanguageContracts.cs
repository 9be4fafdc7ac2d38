using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.autovalidation.Rule.RuleInterpreter;

namespace gardenor.lims.autovalidation.antlr;

/// <summary>The generated listener with every callback empty; rule listeners derive from it.</summary>
public class GardenorQueryLanguageBaseListener : gardenorQueryLangGrammerBaseListener
{
}

public interface IGardenorQueryLanguageListener : IgardenorQueryLangGrammerListener
{
    /// <summary>Null or empty data only collects the rule data; results make the walk evaluate and act.</summary>
    void SetRuleExecutionData(ResultDataDto[] resultDataDtos);
    RuleData[] GetRuleData();
    void EnableDryRun();
}

public interface IGardenorQueryLanguageVisitor<T> : IgardenorQueryLangGrammerVisitor<T>
{
    void SetRuleExecutionData(ResultDataDto[] resultDataDtos, bool dryRun);
}
