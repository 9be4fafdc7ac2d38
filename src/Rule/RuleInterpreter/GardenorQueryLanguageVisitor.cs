/*
 * Evaluates parsed rule expressions against the results of one visit. Condition functions find a
 * result by test name and read its value, flags, ranges or history, while action functions call
 * the rule actions service for the matched result. SetRuleExecutionData must run first, because it
 * supplies the results array and dry-run switch that every visit method reads; before that, every
 * lookup finds nothing. Value resolves each argument, either a literal or a nested function call,
 * so one function's output can feed another. Actions block until their async call finishes, since
 * visit methods return synchronously.
 */
using System.Globalization;
using gardenor.lims.autovalidation.antlr;
using gardenor.lims.autovalidation.ResultData;
using Volo.Abp.DependencyInjection;

namespace gardenor.lims.autovalidation.Rule.RuleInterpreter;

/// <summary>
/// Gives each condition function its value from the results of the visit, found by test name, and
/// runs each action on the result of the named test through the rule actions service.
/// </summary>
public class GardenorQueryLanguageVisitor : gardenorQueryLangGrammerBaseVisitor<object>, IGardenorQueryLanguageVisitor<object>, ITransientDependency
{
    /// <summary>
    /// Results searched by test name; replaced as a whole by SetRuleExecutionData.
    /// </summary>
    private ResultDataDto[] ResultDataDtos = [];
    /// <summary>
    /// When true, each action first calls EnableDryRunAsync on the actions service.
    /// </summary>
    private bool DryRun;

    /// <summary>
    /// Must be assigned before any action runs; it is declared default! and nothing in this class
    /// sets it.
    /// </summary>
    public IRuleActionsAppService RuleActionsAppService { get; set; } = default!;

    public void SetRuleExecutionData(ResultDataDto[] resultDataDtos, bool dryRun)
    {
        // A null array becomes empty, so lookups return null instead of throwing.
        ResultDataDtos = resultDataDtos ?? [];
        DryRun = dryRun;
    }

    private object Value(gardenorQueryLangGrammerParser.ArgumentContext argument)
    {
        // A nested call is visited first and its return used as the value, so nesting resolves
        // from the inside out.
        if (argument.functionCall() != null)
        {
            return Visit(argument.functionCall());
        }
        var literal = argument.literal();
        if (literal.STRING() != null)
        {
            var text = literal.STRING().GetText();
            // Drops the surrounding quotes and unescapes, so the literal "a\"b" gives a"b; escaped
            // quotes are replaced before escaped backslashes.
            return text.Substring(1, text.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\");
        }
        if (literal.NUMBER() != null)
        {
            // Parsed with the invariant culture, so 1.5 means one and a half whatever the server
            // locale.
            return double.Parse(literal.NUMBER().GetText(), CultureInfo.InvariantCulture);
        }
        // Neither a function, a string nor a number, so the value is true only for the TRUE token
        // and false otherwise.
        return literal.TRUE() != null;
    }

    /// <summary>
    /// Converts any value to a double by formatting it invariantly and parsing it back: 5.2 stays
    /// 5.2 and the string "12" gives 12. Null, booleans and text such as high give null.
    /// </summary>
    private static double? Number(object? value) =>
        double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : null;

    private ResultDataDto? ResultOfTest(gardenorQueryLangGrammerParser.ArgumentContext argument)
    {
        var testName = Convert.ToString(Value(argument), CultureInfo.InvariantCulture);
        // Matches TestName case-insensitively; if two results share a name, the first in the array
        // is used.
        return ResultDataDtos.FirstOrDefault(x => string.Equals(x.TestName, testName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A result whose Result is null gives null, even when TextResult holds a number.
    /// </summary>
    private static double? NumericResult(ResultDataDto? result) => Number(result?.Result);

    public override object VisitIsRequested(gardenorQueryLangGrammerParser.IsRequestedContext context) => ResultOfTest(context.argument()) != null;

    public override object VisitIsnotrequested(gardenorQueryLangGrammerParser.IsnotrequestedContext context) => ResultOfTest(context.argument()) == null;

    /// <summary>
    /// A requested test counts as resulted once either Result or TextResult has non-blank text.
    /// </summary>
    public override object VisitIsResulted(gardenorQueryLangGrammerParser.IsResultedContext context) =>
        ResultOfTest(context.argument()) is { } result && (!string.IsNullOrWhiteSpace(result.Result) || !string.IsNullOrWhiteSpace(result.TextResult));

    public override object VisitHasPreviousResults(gardenorQueryLangGrammerParser.HasPreviousResultsContext context) =>
        ResultOfTest(context.argument())?.PreviousResults is { Count: > 0 };

    /// <summary>
    /// An unknown test gives an empty string; a TestStatusId outside the enum prints as its number.
    /// </summary>
    public override object VisitTestResultStatusOf(gardenorQueryLangGrammerParser.TestResultStatusOfContext context) =>
        ResultOfTest(context.argument()) is { } result ? ((TestStatusEnum)result.TestStatusId).ToString() : "";

    public override object VisitResultOf(gardenorQueryLangGrammerParser.ResultOfContext context)
    {
        var result = ResultOfTest(context.argument());
        // Result takes precedence over TextResult; only a null Result falls through, so an empty
        // Result string is returned as is.
        return result?.Result ?? result?.TextResult ?? "";
    }

    /// <summary>The number in invariant form; a value that is no number gives double.NaN, which no comparison holds for.</summary>
    public override object VisitAsnumber(gardenorQueryLangGrammerParser.AsnumberContext context) =>
        Number(Value(context.argument()))?.ToString(CultureInfo.InvariantCulture) ?? "double.NaN";

    /// <summary>Within the reference range, bounds included.</summary>
    public override object VisitIsnormal(gardenorQueryLangGrammerParser.IsnormalContext context)
    {
        var result = ResultOfTest(context.argument());
        // Needs both bounds: with LowRange 3.5 and HighRange 5.0, a result of 5.0 is normal and
        // 5.2 is not. A missing bound or a non-numeric result gives false.
        return NumericResult(result) is { } value && result!.LowRange.HasValue && result.HighRange.HasValue
            && value >= result.LowRange.Value && value <= result.HighRange.Value;
    }

    public override object VisitIsabnormal(gardenorQueryLangGrammerParser.IsabnormalContext context)
    {
        var result = ResultOfTest(context.argument());
        // Either bound alone is enough: with only HighRange 5.0, a result of 5.2 is abnormal and
        // 1.0 is not. A non-numeric result is neither normal nor abnormal.
        return NumericResult(result) is { } value
            && ((result!.LowRange.HasValue && value < result.LowRange.Value) || (result.HighRange.HasValue && value > result.HighRange.Value));
    }

    /// <summary>Beyond the panic range.</summary>
    public override object VisitIscritical(gardenorQueryLangGrammerParser.IscriticalContext context)
    {
        var result = ResultOfTest(context.argument());
        // The comparisons are strict, so a value equal to a panic bound is not critical.
        return NumericResult(result) is { } value
            && ((result!.PanicLowRange.HasValue && value < result.PanicLowRange.Value) || (result.PanicHighRange.HasValue && value > result.PanicHighRange.Value));
    }

    /// <summary>Between low and high, bounds included.</summary>
    public override object VisitResultinrange(gardenorQueryLangGrammerParser.ResultinrangeContext context) =>
        NumericResult(ResultOfTest(context.testname)) is { } value
        && Number(Value(context.low)) is { } low && Number(Value(context.high)) is { } high
        && value >= low && value <= high;

    /// <summary>Within the panic range, the range auto-validation may pass; a missing bound does not limit.</summary>
    public override object VisitResultinvalidationrange(gardenorQueryLangGrammerParser.ResultinvalidationrangeContext context)
    {
        var result = ResultOfTest(context.testname);
        // With PanicLowRange 2 and no PanicHighRange, 500 is in range and 1.9 is not; a
        // non-numeric result is never in range.
        return NumericResult(result) is { } value
            && (!result!.PanicLowRange.HasValue || value >= result.PanicLowRange.Value)
            && (!result.PanicHighRange.HasValue || value <= result.PanicHighRange.Value);
    }

    public override object VisitResultcontain(gardenorQueryLangGrammerParser.ResultcontainContext context)
    {
        var result = ResultOfTest(context.testname);
        // A null text becomes empty, and every string contains the empty string, so an empty
        // search text matches any result that has text.
        var text = Convert.ToString(Value(context.text), CultureInfo.InvariantCulture) ?? "";
        // Searches Result, or TextResult only when Result is null; an unknown test gives false.
        return (result?.Result ?? result?.TextResult)?.Contains(text, StringComparison.OrdinalIgnoreCase) == true;
    }

    public override object VisitFlagcontain(gardenorQueryLangGrammerParser.FlagcontainContext context)
    {
        var flag = Convert.ToString(Value(context.flag), CultureInfo.InvariantCulture) ?? "";
        // A case-insensitive substring test on the raw flags text, so a short flag also matches
        // inside any longer flag that contains it.
        return ResultOfTest(context.testname)?.InstrumentFlags?.Contains(flag, StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>Runs an action on the result of the named test; a test the visit lacks is skipped.</summary>
    private object RunAction(gardenorQueryLangGrammerParser.ArgumentContext argument, Func<ResultDataDto, Task> action)
    {
        // A test absent from the visit returns false without calling the service, even in a dry
        // run.
        var result = ResultOfTest(argument);
        if (result == null)
        {
            return false;
        }
        if (DryRun)
        {
            // Switched on before every action, not once per rule.
            RuleActionsAppService.EnableDryRunAsync().GetAwaiter().GetResult();
        }
        // Blocks until the service call ends, because the visit method must return a value
        // synchronously; an exception from the call propagates out of the visit.
        action(result).GetAwaiter().GetResult();
        return true;
    }

    public override object VisitAvaction(gardenorQueryLangGrammerParser.AvactionContext context) =>
        RunAction(context.autovalidate().argument(), result => RuleActionsAppService.AutoValidateAsync(result.ResultId));

    public override object VisitAvaddcomment(gardenorQueryLangGrammerParser.AvaddcommentContext context)
    {
        var arguments = context.addcomment().argumentList().argument();
        // The first argument names the test and the rest are joined with single spaces, so the
        // arguments recheck and 2 give the comment "recheck 2". Numbers come back as doubles, so
        // 2.50 prints as 2.5.
        var comment = string.Join(" ", arguments.Skip(1).Select(x => Convert.ToString(Value(x), CultureInfo.InvariantCulture)));
        return RunAction(arguments[0], result => RuleActionsAppService.AddCommentAsync(result.ResultId, comment));
    }

    public override object VisitAvrerun(gardenorQueryLangGrammerParser.AvrerunContext context) =>
        RunAction(context.rerun().argument(), result => RuleActionsAppService.RerunAsync(result.ResultId));

    /// <summary>Stops auto-validation of the whole request (visit) that holds the named test.</summary>
    public override object VisitAvstoprequest(gardenorQueryLangGrammerParser.AvstoprequestContext context) =>
        RunAction(context.stopautovalidate().argumentList().argument()[0],
            result => RuleActionsAppService.StopVisitAsync($"Stopped by rule: {context.GetText()}", result.VisitId));

    /// <summary>
    /// The stop comment embeds the action's own parsed text; the sample stopped is the one holding
    /// the named test's result.
    /// </summary>
    public override object VisitAvstopsample(gardenorQueryLangGrammerParser.AvstopsampleContext context) =>
        RunAction(context.stopsample().argument(),
            result => RuleActionsAppService.StopSampleAsync($"Stopped by rule: {context.GetText()}", result.SampleId));

    /// <summary>
    /// Stops only the named test's result, by its ResultId.
    /// </summary>
    public override object VisitAvstoptest(gardenorQueryLangGrammerParser.AvstoptestContext context) =>
        RunAction(context.stoptest().argument(),
            result => RuleActionsAppService.StopTestAsync($"Stopped by rule: {context.GetText()}", result.ResultId));
}
