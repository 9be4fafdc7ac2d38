/*
 * Covers the rule language in three ways. Rules are stored over HTTP, where the expression is
 * parsed, the test names it mentions are kept as AffectedTests, and bad syntax is refused. The
 * parse tree is walked with the query-language manager and listener taken from one scope, to see
 * which conditions hold on an in-memory visit. A walk over stored results runs an action only for
 * the rule whose condition is true. Between the shared HTTP tests, uniqueness of names and filters
 * depends on these tests using their own test names.
 */
using System.Net;
using System.Net.Http.Json;
using gardenor.lims.autovalidation.antlr;
using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.autovalidation.Rule;
using gardenor.lims.autovalidation.Rule.RuleInterpreter;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Application.Dtos;

namespace gardenor.lims.autovalidation.Tests;

[Collection(HostCollection.Name)]
public class RuleTests(HostFixture host)
{
    /// <summary>
    /// Glucose5 appears in both rules and Urea5 only in the second, so the stored rule must list
    /// each test once.
    /// </summary>
    private const string TwoRules = """
        rule glucose "Glucose in range" when isResulted("Glucose5") && resultinrange("Glucose5", 70, 110) then autovalidate("Glucose5") end
        rule urea when asnumber(resultOf("Urea5")) > 50 || flagcontain("Urea5", "H") then addcomment("Urea5", "high"); stopautovalidate("Urea5", "Glucose5") end
        """;

    [Fact]
    public async Task Stored_rule_lists_its_tests_once_an_update_replaces_them_and_the_list_filters_by_test_and_active()
    {
        var created = await host.PostAsync<RuleDto>("/api/app/rule", new CreateUpdateRuleDto { Name = "r5", RuleExpression = TwoRules, IsActive = true });
        // Order() is used because the order of AffectedTests is not asserted.
        Assert.Equal(["Glucose5", "Urea5"], created.AffectedTests.Order());

        var updated = await (await host.Client.PutAsJsonAsync($"/api/app/rule/{created.Id}", new CreateUpdateRuleDto
        {
            Name = "r5", RuleExpression = """rule c when isRequested("Creatinine5") then stoptest("Creatinine5") end""", IsActive = true
        })).Content.ReadFromJsonAsync<RuleDto>();
        // The update replaces the list outright: Glucose5 and Urea5 are gone.
        Assert.Equal(["Creatinine5"], updated!.AffectedTests);

        // This second rule has the same expression but IsActive left unset, so only the first rule
        // passes the IsActive=true filter.
        await host.PostAsync<RuleDto>("/api/app/rule", new CreateUpdateRuleDto { Name = "inactive", RuleExpression = updated.RuleExpression });
        var active = await host.Client.GetFromJsonAsync<PagedResultDto<RuleDto>>("/api/app/rule?AffectedTests=Creatinine5&IsActive=true");
        Assert.Equal(created.Id, Assert.Single(active!.Items).Id);
    }

    [Fact]
    public async Task Expression_with_a_syntax_error_is_refused()
    {
        // The call is never closed, and the response must be 400 with "autovalidation:503" in its
        // body.
        var response = await host.Client.PostAsJsonAsync("/api/app/rule", new CreateUpdateRuleDto { Name = "bad", RuleExpression = "rule x when isRequested( then end" });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("autovalidation:503", await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// GLU 95.5 lies inside 70–110 and the panic range 40–400 and has one previous result; K 7.1 is
    /// above both its high 5.1 and panic high 6.5 and has flags "HH"; CULTURE has only a text
    /// result; PENDING is requested; CANCELLED has a value but is cancelled.
    /// </summary>
    private static readonly ResultDataDto[] Visit =
    [
        new() { TestName = "GLU", Result = "95.5", TestStatusId = (int)TestStatusEnum.Resulted, LowRange = 70, HighRange = 110, PanicLowRange = 40, PanicHighRange = 400,
            PreviousResults = [new PreviousResultDto { Result = "90" }] },
        new() { TestName = "K", Result = "7.1", TestStatusId = (int)TestStatusEnum.Resulted, LowRange = 3.5f, HighRange = 5.1f, PanicHighRange = 6.5f, InstrumentFlags = "HH" },
        new() { TestName = "CULTURE", TextResult = "Positive growth", TestStatusId = (int)TestStatusEnum.Resulted },
        new() { TestName = "PENDING", TestStatusId = (int)TestStatusEnum.Requested },
        new() { TestName = "CANCELLED", Result = "1", TestStatusId = (int)TestStatusEnum.Cancelled }
    ];

    private Task<RuleData[]> WalkAsync(string rules, ResultDataDto[] data) => host.InScopeAsync(sp =>
    {
        var manager = sp.GetRequiredService<GardenorQueryLanguageManager>();
        var listener = sp.GetRequiredService<IGardenorQueryLanguageListener>();
        // The query and data must be set before TreeWalk, and GetRuleData reads what the walk
        // collected.
        manager.SetQuery(rules);
        listener.SetRuleExecutionData(data);
        manager.TreeWalk(listener);
        return Task.FromResult(listener.GetRuleData());
    });

    [Fact]
    public async Task Walk_without_results_collects_each_condition_unevaluated()
    {
        // With null data, each rule's condition is collected without being evaluated; the expected
        // text has no spaces or commas, so the tokens are joined without separators.
        var ruleData = await WalkAsync(TwoRules, null!);

        Assert.Equal(["""isResulted("Glucose5")&&resultinrange("Glucose5"70110)""", """asnumber(resultOf("Urea5"))>50||flagcontain("Urea5""H")"""],
            ruleData.Select(x => x.RuleWhenExpression));
    }

    /// <summary>
    /// Worked cases: a cancelled test does not count as requested; GLU 95.5 satisfies a range with
    /// 95.5 as its low end but not 96–100; a text result makes both numeric comparisons false; K
    /// 7.1 is abnormal and critical, while GLU is neither.
    /// </summary>
    [Theory]
    [InlineData("""isRequested("GLU") && isnotrequested("NA")""", true)]
    [InlineData("""isRequested("CANCELLED")""", false)]
    [InlineData("""isResulted("GLU") && !isResulted("PENDING")""", true)]
    [InlineData("""hasPreviousResults("GLU") && !hasPreviousResults("K")""", true)]
    [InlineData("""testResultStatusOf("PENDING") == "Requested" """, true)]
    [InlineData("""resultOf("CULTURE") == "Positive growth" """, true)]
    [InlineData("""asnumber(resultOf("GLU")) > 95 && asnumber(resultOf("GLU")) < 96""", true)]
    [InlineData("""asnumber(resultOf("CULTURE")) > 0 || asnumber(resultOf("CULTURE")) <= 0""", false)]
    [InlineData("""isnormal("GLU") && !isnormal("K") && isabnormal("K") && !isabnormal("GLU")""", true)]
    [InlineData("""iscritical("K") && !iscritical("GLU")""", true)]
    [InlineData("""resultinrange("GLU", 95.5, 100) && !resultinrange("GLU", 96, 100)""", true)]
    [InlineData("""resultinvalidationrange("GLU") && !resultinvalidationrange("K")""", true)]
    [InlineData("""resultcontain("CULTURE", "growth") && flagcontain("K", "H") && !flagcontain("GLU", "H")""", true)]
    public async Task Condition_functions_give_their_values_on_the_visit(string condition, bool expected)
    {
        // The action names a test absent from the visit, so only ExecuteThen, the condition's
        // outcome, is observed.
        var ruleData = await WalkAsync($"rule r when {condition} then autovalidate(\"NOT_IN_VISIT\") end", Visit);

        Assert.Equal(expected, Assert.Single(ruleData).ExecuteThen);
    }

    [Fact]
    public async Task Action_runs_only_for_the_rule_whose_condition_holds()
    {
        await host.SetUpLabAsync(5500, (5501, "Sodium55"), (5502, "Chloride55"));
        await host.StoreResultAsync(55, 55001, 5500, 5501, "Sodium55", "140");
        await host.StoreResultAsync(55, 55002, 5500, 5502, "Chloride55", "100");
        var visit = await host.InScopeAsync(sp => sp.GetRequiredService<IResultDataAppService>().GetByVisitIdAsync(55));

        await WalkAsync("""
            rule holds when isResulted("Sodium55") then autovalidate("Sodium55") end
            rule fails when isnotrequested("Chloride55") then autovalidate("Chloride55") end
            """, visit.ToArray());

        // "holds" is true because Sodium55 is resulted, so Sodium55 moves to InProgress; "fails"
        // is false because Chloride55 is requested, so Chloride55 stays None.
        visit = await host.InScopeAsync(sp => sp.GetRequiredService<IResultDataAppService>().GetByVisitIdAsync(55));
        Assert.Equal((byte)AVStatusEnum.InProgress, visit.Single(x => x.ResultId == 55001).AVStatusId);
        Assert.Equal((byte)AVStatusEnum.None, visit.Single(x => x.ResultId == 55002).AVStatusId);
    }
}
