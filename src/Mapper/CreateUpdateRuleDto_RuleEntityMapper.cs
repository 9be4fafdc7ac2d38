/*
 * Maps a CreateUpdateRuleDto to a new RuleEntity or onto an existing one, copying the name, the
 * expression and the active flag. Affected tests are found by parsing the expression and merging,
 * without duplicates, the test ids from every RuleData the parse yields.
 */
using System.Linq;
using gardenor.lims.autovalidation.antlr;
using gardenor.lims.autovalidation.Rule;
using gardenor.lims.autovalidation.Rule.RuleInterpreter;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Guids;
using Volo.Abp.ObjectMapping;
using IGuidGenerator = Volo.Abp.Guids.IGuidGenerator;

namespace gardenor.lims.autovalidation.Mapper;

public class CreateUpdateRuleDto_RuleEntityMapper : IObjectMapper<CreateUpdateRuleDto, RuleEntity>,
    ITransientDependency
{
    public IAbpLazyServiceProvider LazyServiceProvider { get; set; }
    public IGuidGenerator GuidGenerator { get; set; }

    public RuleEntity Map(CreateUpdateRuleDto source)
    {
        var mapResult = new RuleEntity(GuidGenerator.Create())
            .SetName(source.Name)
            .SetRuleExpression(source.RuleExpression)
            .SetAffectedTests(GetRuleData(source.RuleExpression)
                .SelectMany(x => x.AffectedTests)
                .Distinct().ToArray());
        mapResult.IsActive = source.IsActive;
        return mapResult;
    }

    public RuleEntity Map(CreateUpdateRuleDto source, RuleEntity destination)
    {
        destination.SetName(source.Name);
        destination.SetRuleExpression(source.RuleExpression);
        // For example, expression parts whose AffectedTests are {A, B} and {B, C} give {A, B, C}.
        destination.SetAffectedTests(GetRuleData(source.RuleExpression).SelectMany(x => x.AffectedTests).Distinct()
            .ToArray());
        destination.IsActive = source.IsActive;
        return destination;
    }
    
    /// <summary>
    /// Resolves the query manager and the listener from a new scope that is disposed on return, so
    /// each call works on its own instances. The query is set and parsing exceptions are enabled
    /// before the walk, and the listener's execution data is set to null. The RuleData the listener
    /// gathers during TreeWalk is returned.
    /// </summary>
    private RuleData[] GetRuleData(string ruleExpression)
    {
        using var scope = LazyServiceProvider.LazyGetRequiredService<IServiceScopeFactory>().CreateScope();
        var queryLanguageManager = scope.ServiceProvider.GetRequiredService<GardenorQueryLanguageManager>();
        queryLanguageManager.SetQuery(ruleExpression);
        queryLanguageManager.EnableParsingExceptions(true);
        var listener = scope.ServiceProvider.GetRequiredService<IGardenorQueryLanguageListener>();
        listener.SetRuleExecutionData(null);
        queryLanguageManager.TreeWalk(listener);
        return listener.GetRuleData();
    }
}
