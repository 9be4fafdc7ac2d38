/*
 * Walks a parsed rule set in one of two modes, chosen by what SetRuleExecutionData received. With
 * no result data, it records each rule's name, description, when text and then text, plus the test
 * names its functions mention. With non-empty result data, it evaluates the rules instead. On
 * exit, each predicate node asks the visitor for its value and writes that value over the node's
 * text in the stored when expression. When the when scope exits, DynamicExpresso evaluates the
 * rewritten text into ExecuteThen, and then-scope actions call the visitor only if it is true.
 * Counter links every callback to the current RuleData slot, so the walker's enter/exit order
 * carries all the state.
 */
using System;
using System.Linq;
using gardenor.lims.autovalidation.antlr;
using DynamicExpresso;
using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.autovalidation.Rule;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;

namespace gardenor.lims.autovalidation.Rule.RuleInterpreter
{
  /// <summary>
  /// Counter is never reset in this class, so one instance serves one walk of one rule body; the
  /// ABP transient registration gives each resolve a fresh instance.
  /// </summary>
  public class GardenorQueryLanguageListener : GardenorQueryLanguageBaseListener, IGardenorQueryLanguageListener, ITransientDependency
  {
    /// <summary>
    /// Null selects collection mode and a non-empty array selects evaluation mode. An empty array
    /// skips both: this includes an array left empty by the status filter in SetRuleExecutionData.
    /// </summary>
    private ResultDataDto[] ResultDataDtos;
    /// <summary>
    /// Read only when SetRuleExecutionData passes it to the visitor, so EnableDryRun has to be
    /// called before the data is set.
    /// </summary>
    private bool DryRun {get;set;}
    public RuleData[] RuleData {get;set;}
    private byte CurrentScope { get; set; }
    /// <summary>
    /// Index of the rule entry being walked; every callback reads and writes RuleData at this
    /// position.
    /// </summary>
    private byte Counter { get; set; }
    public IGardenorQueryLanguageVisitor<object> GardenorQueryLangVisitor{get;set;}
    public ILogger<GardenorQueryLanguageListener> Logger { get; set; }

    /// <summary>
    /// Sizes the array to the number of rule entries and fills only slot 0. ExitRuleEntry creates
    /// each later slot just before its entry is entered.
    /// </summary>
    public override void EnterGardenorRuleBody(gardenorQueryLangGrammerParser.GardenorRuleBodyContext context)
    {
      // With three entries, slots 0, 1 and 2 exist, and only slot 0 is filled after this line.
      RuleData = new RuleData[context.ruleEntry().Length];
      RuleData[Counter] = new RuleData();
      base.EnterGardenorRuleBody(context);
    }

    public override void EnterRuleEntry(gardenorQueryLangGrammerParser.RuleEntryContext context)
    {
      RuleData[Counter].RuleName = context.ruleName().GetText();
      // The description rule may be absent, in which case RuleDescription becomes null.
      RuleData[Counter].RuleDescription = context.ruleDescription()?.GetText();
      base.EnterRuleEntry(context);
    }

    public override void ExitRuleEntry(gardenorQueryLangGrammerParser.RuleEntryContext context)
    {
      // Advances only while a slot remains, so after the last entry Counter stays on the last
      // index instead of running past the array. With three entries: after the first exit Counter
      // is 1, after the second it is 2, and after the third it stays 2.
      if(Counter != RuleData.Length - 1 ){
        Counter++;
        RuleData[Counter] = new RuleData();
      }
      base.ExitRuleEntry(context);
    }

    public override void EnterWhenScope(gardenorQueryLangGrammerParser.WhenScopeContext context)
    {
      CurrentScope = 1;
      // Captured on enter, before any child predicate exits, so the text starts as the full source
      // expression. ANTLR GetText joins token texts without hidden whitespace, so the Replace
      // calls in the exit handlers match the same compact form.
      RuleData[Counter].RuleWhenExpression = context.expression().GetText();
      base.EnterWhenScope(context);
    }

    public override void EnterIsRequested(gardenorQueryLangGrammerParser.IsRequestedContext context)
    {
      base.EnterIsRequested(context);
      // Collection mode only: the quoted test name becomes a plain name, e.g. "GLU" in quotes
      // becomes GLU. AddIfNotContains keeps one entry when several predicates name the same test.
      if(ResultDataDtos == null){
        RuleData[Counter].AffectedTests.AddIfNotContains(context.argument().GetText().TrimStart('\"').TrimEnd('\"'));
      }
    }

    public override void EnterIsResulted(gardenorQueryLangGrammerParser.IsResultedContext context)
    {
      base.EnterIsResulted(context);
      if(ResultDataDtos == null){
        RuleData[Counter].AffectedTests.AddIfNotContains(context.argument().GetText().TrimStart('\"').TrimEnd('\"'));
      }
    }

    public override void EnterHasPreviousResults(gardenorQueryLangGrammerParser.HasPreviousResultsContext context)
    {
      base.EnterHasPreviousResults(context);
      if(ResultDataDtos == null){
        RuleData[Counter].AffectedTests.AddIfNotContains(context.argument().GetText().TrimStart('\"').TrimEnd('\"'));
      }
    }

    public override void EnterTestResultStatusOf(gardenorQueryLangGrammerParser.TestResultStatusOfContext context)
    {
      base.EnterTestResultStatusOf(context);
      if(ResultDataDtos == null){
        RuleData[Counter].AffectedTests.AddIfNotContains(context.argument().GetText().TrimStart('\"').TrimEnd('\"'));
      }
    }

    public override void EnterResultOf(gardenorQueryLangGrammerParser.ResultOfContext context)
    {
      base.EnterResultOf(context);
      if(ResultDataDtos == null){
        RuleData[Counter].AffectedTests.AddIfNotContains(context.argument().GetText().TrimStart('\"').TrimEnd('\"'));
      }
    }

    public override void EnterAsnumber(gardenorQueryLangGrammerParser.AsnumberContext context)
    {
      base.EnterAsnumber(context);
    }

    public override void EnterIsnotrequested(gardenorQueryLangGrammerParser.IsnotrequestedContext context)
    {
      base.EnterIsnotrequested(context);
      if(ResultDataDtos == null){
        RuleData[Counter].AffectedTests.AddIfNotContains(context.argument().GetText().TrimStart('\"').TrimEnd('\"'));
      }
    }

    public override void EnterIsnormal(gardenorQueryLangGrammerParser.IsnormalContext context)
    {
      base.EnterIsnormal(context);
      if(ResultDataDtos == null){
        RuleData[Counter].AffectedTests.AddIfNotContains(context.argument().GetText().TrimStart('\"').TrimEnd('\"'));
      }
    }

    public override void EnterIsabnormal(gardenorQueryLangGrammerParser.IsabnormalContext context)
    {
      base.EnterIsabnormal(context);
      if(ResultDataDtos == null){
        RuleData[Counter].AffectedTests.AddIfNotContains(context.argument().GetText().TrimStart('\"').TrimEnd('\"'));
      }
    }

    public override void EnterResultinrange(gardenorQueryLangGrammerParser.ResultinrangeContext context)
    {
      base.EnterResultinrange(context);
      if(ResultDataDtos == null){
        // This rule exposes its test through the testname label rather than an argument() child.
        RuleData[Counter].AffectedTests.AddIfNotContains(context.testname.GetText().TrimStart('\"').TrimEnd('\"'));
      }
    }

    public override void EnterResultinvalidationrange(gardenorQueryLangGrammerParser.ResultinvalidationrangeContext context)
    {
      base.EnterResultinvalidationrange(context);
      if(ResultDataDtos == null){
        RuleData[Counter].AffectedTests.AddIfNotContains(context.testname.GetText().TrimStart('\"').TrimEnd('\"'));
      }
    }

    public override void EnterIscritical(gardenorQueryLangGrammerParser.IscriticalContext context)
    {
      base.EnterIscritical(context);
      if(ResultDataDtos == null){
        RuleData[Counter].AffectedTests.AddIfNotContains(context.argument().GetText().TrimStart('\"').TrimEnd('\"'));
      }
    }

    public override void EnterResultcontain(gardenorQueryLangGrammerParser.ResultcontainContext context)
    {
      base.EnterResultcontain(context);
      if(ResultDataDtos == null){
        RuleData[Counter].AffectedTests.AddIfNotContains(context.testname.GetText().TrimStart('\"').TrimEnd('\"'));
      }
    }

    public override void EnterFlagcontain(gardenorQueryLangGrammerParser.FlagcontainContext context)
    {
      base.EnterFlagcontain(context);
      if(ResultDataDtos == null){
        RuleData[Counter].AffectedTests.AddIfNotContains(context.testname.GetText().TrimStart('\"').TrimEnd('\"'));
      }
    }

    public override void EnterStopautovalidate(gardenorQueryLangGrammerParser.StopautovalidateContext context)
    {
      base.EnterStopautovalidate(context);
      if(ResultDataDtos == null){
        // Every argument of the list is added; separator tokens are not.
        for(byte i=0; i<context.argumentList().argument().Length; i++)
        {
          RuleData[Counter].AffectedTests.AddIfNotContains(context.argumentList().argument()[i].GetText().TrimStart('\"').TrimEnd('\"'));
        }
      }
    }

    /// <summary>
    /// ANTLR exits a node after all its children. By this point, every predicate exit has replaced
    /// its call text with a literal. Example: isRequested("GLU")&amp;&amp;isResulted("GLU") becomes
    /// True&amp;&amp;False, and the case-insensitive interpreter returns false.
    /// </summary>
    public override void ExitWhenScope(gardenorQueryLangGrammerParser.WhenScopeContext context)
    {
      base.ExitWhenScope(context);

      if(ResultDataDtos != null && ResultDataDtos.Length > 0){
        Logger.LogInformation($"Will evaluate {RuleData[Counter].RuleWhenExpression}");
        var interpreter = new Interpreter(InterpreterOptions.DefaultCaseInsensitive);
        // The rewritten text must be a valid boolean expression for Eval<bool>; an unreplaced
        // predicate call would reach the interpreter as is.
        bool result = interpreter.Eval<bool>(RuleData[Counter].RuleWhenExpression);
        Logger.LogInformation($"evaluate result {result}");
        RuleData[Counter].ExecuteThen = result;
     }
    }

    public override void ExitIsRequested(gardenorQueryLangGrammerParser.IsRequestedContext context)
    {
      base.ExitIsRequested(context);
      // Skipped when the grandparent node is an ArgumentContext, i.e. the call sits inside another
      // call's argument. If the inner call were rewritten first, the outer node's GetText, which
      // comes from the unchanged tokens, would no longer match the edited string. Replace then
      // finds nothing to substitute.
      if(ResultDataDtos != null && ResultDataDtos.Length > 0 && context.Parent.Parent.Payload.GetType() != typeof(gardenorQueryLangGrammerParser.ArgumentContext))
      {
        bool businessrulecondition = (bool)GardenorQueryLangVisitor.VisitIsRequested(context);
        // bool.ToString gives True or False, which the case-insensitive interpreter reads as
        // boolean literals. Replace changes every identical occurrence, so a call repeated
        // verbatim gets the same value everywhere.
        RuleData[Counter].RuleWhenExpression = RuleData[Counter].RuleWhenExpression.Replace(context.GetText(), businessrulecondition.ToString());
      }
    }
    public override void ExitIsResulted(gardenorQueryLangGrammerParser.IsResultedContext context)
    {
      base.ExitIsResulted(context);
      if(ResultDataDtos != null && ResultDataDtos.Length > 0 && context.Parent.Parent.Payload.GetType() != typeof(gardenorQueryLangGrammerParser.ArgumentContext))
      {
        bool businessrulecondition = (bool)GardenorQueryLangVisitor.VisitIsResulted(context);
        RuleData[Counter].RuleWhenExpression = RuleData[Counter].RuleWhenExpression.Replace(context.GetText(), businessrulecondition.ToString());
      }
    }
    public override void ExitHasPreviousResults(gardenorQueryLangGrammerParser.HasPreviousResultsContext context)
    {
      base.ExitHasPreviousResults(context);
      if(ResultDataDtos != null && ResultDataDtos.Length > 0 && context.Parent.Parent.Payload.GetType() != typeof(gardenorQueryLangGrammerParser.ArgumentContext))
      {
        bool businessrulecondition = (bool)GardenorQueryLangVisitor.VisitHasPreviousResults(context);
        RuleData[Counter].RuleWhenExpression = RuleData[Counter].RuleWhenExpression.Replace(context.GetText(), businessrulecondition.ToString());
      }
    }
    public override void ExitTestResultStatusOf(gardenorQueryLangGrammerParser.TestResultStatusOfContext context)
    {
      base.ExitTestResultStatusOf(context);
      if(ResultDataDtos != null && ResultDataDtos.Length > 0 && context.Parent.Parent.Payload.GetType() != typeof(gardenorQueryLangGrammerParser.ArgumentContext))
      {
        var result = GardenorQueryLangVisitor.VisitTestResultStatusOf(context);
        // Status values are wrapped as quoted, escaped string literals so that comparisons against
        // string constants in the expression parse in the interpreter.
        RuleData[Counter].RuleWhenExpression = RuleData[Counter].RuleWhenExpression.Replace(context.GetText(), ToStringLiteral(result));
      }
    }
    public override void ExitResultOf(gardenorQueryLangGrammerParser.ResultOfContext context)
    {
      base.ExitResultOf(context);
      if(ResultDataDtos != null && ResultDataDtos.Length > 0 && context.Parent.Parent.Payload.GetType() != typeof(gardenorQueryLangGrammerParser.ArgumentContext))
      {
        var result = GardenorQueryLangVisitor.VisitResultOf(context);
        // A result value is substituted as a string literal, e.g. 5.2 becomes "5.2" in quotes, for
        // the same reason as the status value above.
        RuleData[Counter].RuleWhenExpression = RuleData[Counter].RuleWhenExpression.Replace(context.GetText(), ToStringLiteral(result));
      }
    }
    public override void ExitAsnumber(gardenorQueryLangGrammerParser.AsnumberContext context)
    {
      base.ExitAsnumber(context);
      if(ResultDataDtos != null && ResultDataDtos.Length > 0 && context.Parent.Parent.Payload.GetType() != typeof(gardenorQueryLangGrammerParser.ArgumentContext))
      {
        var result = GardenorQueryLangVisitor.VisitAsnumber(context);
        // Substituted without quotes, so the visitor's value appears as a bare token, e.g. a
        // number usable in arithmetic comparisons.
        RuleData[Counter].RuleWhenExpression = RuleData[Counter].RuleWhenExpression.Replace(context.GetText(), result.ToString());
      }
    }
    public override void ExitIsnotrequested(gardenorQueryLangGrammerParser.IsnotrequestedContext context)
    {
      base.ExitIsnotrequested(context);
      if(ResultDataDtos != null && ResultDataDtos.Length > 0 && context.Parent.Parent.Payload.GetType() != typeof(gardenorQueryLangGrammerParser.ArgumentContext))
      {
        var result = GardenorQueryLangVisitor.VisitIsnotrequested(context);
        RuleData[Counter].RuleWhenExpression = RuleData[Counter].RuleWhenExpression.Replace(context.GetText(), result.ToString());
      }
    }
    public override void ExitIsnormal(gardenorQueryLangGrammerParser.IsnormalContext context)
    {
      base.ExitIsnormal(context);
      if(ResultDataDtos != null && ResultDataDtos.Length > 0 && context.Parent.Parent.Payload.GetType() != typeof(gardenorQueryLangGrammerParser.ArgumentContext))
      {
        var result = GardenorQueryLangVisitor.VisitIsnormal(context);
        RuleData[Counter].RuleWhenExpression = RuleData[Counter].RuleWhenExpression.Replace(context.GetText(), result.ToString());
      }
    }
    public override void ExitIsabnormal(gardenorQueryLangGrammerParser.IsabnormalContext context)
    {
      base.ExitIsabnormal(context);
      if(ResultDataDtos != null && ResultDataDtos.Length > 0 && context.Parent.Parent.Payload.GetType() != typeof(gardenorQueryLangGrammerParser.ArgumentContext))
      {
        var result = GardenorQueryLangVisitor.VisitIsabnormal(context);
        RuleData[Counter].RuleWhenExpression = RuleData[Counter].RuleWhenExpression.Replace(context.GetText(), result.ToString());
      }
    }
    public override void ExitResultinrange(gardenorQueryLangGrammerParser.ResultinrangeContext context)
    {
      base.ExitResultinrange(context);
      if(ResultDataDtos != null && ResultDataDtos.Length > 0 && context.Parent.Parent.Payload.GetType() != typeof(gardenorQueryLangGrammerParser.ArgumentContext))
      {
        var result = GardenorQueryLangVisitor.VisitResultinrange(context);
        RuleData[Counter].RuleWhenExpression = RuleData[Counter].RuleWhenExpression.Replace(context.GetText(), result.ToString());
      }
    }
    public override void ExitResultinvalidationrange(gardenorQueryLangGrammerParser.ResultinvalidationrangeContext context)
    {
      base.ExitResultinvalidationrange(context);
      if(ResultDataDtos != null && ResultDataDtos.Length > 0 && context.Parent.Parent.Payload.GetType() != typeof(gardenorQueryLangGrammerParser.ArgumentContext))
      {
        var result = GardenorQueryLangVisitor.VisitResultinvalidationrange(context);
        RuleData[Counter].RuleWhenExpression = RuleData[Counter].RuleWhenExpression.Replace(context.GetText(), result.ToString());
      }
    }
    public override void ExitIscritical(gardenorQueryLangGrammerParser.IscriticalContext context)
    {
      base.ExitIscritical(context);
      if(ResultDataDtos != null && ResultDataDtos.Length > 0 && context.Parent.Parent.Payload.GetType() != typeof(gardenorQueryLangGrammerParser.ArgumentContext))
      {
        var result = GardenorQueryLangVisitor.VisitIscritical(context);
        RuleData[Counter].RuleWhenExpression = RuleData[Counter].RuleWhenExpression.Replace(context.GetText(), result.ToString());
      }
    }
    public override void ExitResultcontain(gardenorQueryLangGrammerParser.ResultcontainContext context)
    {
      base.ExitResultcontain(context);
      if(ResultDataDtos != null && ResultDataDtos.Length > 0 && context.Parent.Parent.Payload.GetType() != typeof(gardenorQueryLangGrammerParser.ArgumentContext))
      {
        var result = GardenorQueryLangVisitor.VisitResultcontain(context);
        RuleData[Counter].RuleWhenExpression = RuleData[Counter].RuleWhenExpression.Replace(context.GetText(), result.ToString());
      }
    }
    public override void ExitFlagcontain(gardenorQueryLangGrammerParser.FlagcontainContext context)
    {
      base.ExitFlagcontain(context);
      if(ResultDataDtos != null && ResultDataDtos.Length > 0 && context.Parent.Parent.Payload.GetType() != typeof(gardenorQueryLangGrammerParser.ArgumentContext))
      {
        var result = GardenorQueryLangVisitor.VisitFlagcontain(context);
        RuleData[Counter].RuleWhenExpression = RuleData[Counter].RuleWhenExpression.Replace(context.GetText(), result.ToString());
      }
    }

    public override void EnterThenScope(gardenorQueryLangGrammerParser.ThenScopeContext context)
    {
      // The whole action list is stored as one compact string. The action nodes below are handled
      // individually as they are entered and exited.
      CurrentScope = 2;
      RuleData[Counter].RuleThenExpression = context.thenExpressionList().GetText();
      base.EnterThenScope(context);
    }
    public override void EnterThenExpressionList(gardenorQueryLangGrammerParser.ThenExpressionListContext context)
    {
      base.EnterThenExpressionList(context);
    }
    public override void EnterThenExpression(gardenorQueryLangGrammerParser.ThenExpressionContext context)
    {
      base.EnterThenExpression(context);
    }
    public override void EnterAvaddcomment(gardenorQueryLangGrammerParser.AvaddcommentContext context)
    {
      // Only the first child of the argument list is taken as the test name; any further
      // arguments, such as the comment text, are not added.
      RuleData[Counter].AffectedTests.AddIfNotContains(context.addcomment().argumentList().children[0].GetText().TrimStart('\"').TrimEnd('\"'));
      base.EnterAvaddcomment(context);
    }
    public override void EnterAvrerun(gardenorQueryLangGrammerParser.AvrerunContext context)
    {
      RuleData[Counter].AffectedTests.AddIfNotContains(context.rerun().argument().GetText().TrimStart('\"').TrimEnd('\"'));
      base.EnterAvrerun(context);
    }
    public override void EnterAvaction(gardenorQueryLangGrammerParser.AvactionContext context)
    {
      RuleData[Counter].AffectedTests.AddIfNotContains(context.autovalidate().argument().GetText().TrimStart('\"').TrimEnd('\"'));
      base.EnterAvaction(context);
    }
    /// <summary>
    /// Request- and sample-level stops add no affected test.
    /// </summary>
    public override void EnterAvstoprequest(gardenorQueryLangGrammerParser.AvstoprequestContext context)
    {
      base.EnterAvstoprequest(context);
    }
    public override void EnterAvstopsample(gardenorQueryLangGrammerParser.AvstopsampleContext context)
    {
      base.EnterAvstopsample(context);
    }
    public override void EnterAvstoptest(gardenorQueryLangGrammerParser.AvstoptestContext context)
    {
      RuleData[Counter].AffectedTests.AddIfNotContains(context.stoptest().argument().GetText().TrimStart('\"').TrimEnd('\"'));
      base.EnterAvstoptest(context);
    }

    /// <summary>
    /// Actions run on exit and depend on ExecuteThen, which ExitWhenScope set for the same Counter
    /// slot. This relies on the when scope being walked before the then scope of the entry. A rule
    /// whose condition was false, or never evaluated, runs no actions.
    /// </summary>
    public override void ExitAvaction(gardenorQueryLangGrammerParser.AvactionContext context)
    {
      base.ExitAvaction(context);
      if(ResultDataDtos != null && ResultDataDtos.Length > 0 && RuleData[Counter].ExecuteThen == true)
      {
          GardenorQueryLangVisitor.VisitAvaction(context);
      }
    }
    public override void ExitAvaddcomment(gardenorQueryLangGrammerParser.AvaddcommentContext context)
    {
      base.ExitAvaddcomment(context);
      if(ResultDataDtos != null && ResultDataDtos.Length > 0 && RuleData[Counter].ExecuteThen == true)
      {
          GardenorQueryLangVisitor.VisitAvaddcomment(context);
      }
    }
    public override void ExitAvrerun(gardenorQueryLangGrammerParser.AvrerunContext context)
    {
      base.ExitAvrerun(context);
      if(ResultDataDtos != null && ResultDataDtos.Length > 0 && RuleData[Counter].ExecuteThen == true)
      {
          GardenorQueryLangVisitor.VisitAvrerun(context);
      }
    }
    public override void ExitAvstoprequest(gardenorQueryLangGrammerParser.AvstoprequestContext context)
    {
      base.ExitAvstoprequest(context);
      if(ResultDataDtos != null && ResultDataDtos.Length > 0 && RuleData[Counter].ExecuteThen == true)
      {
          GardenorQueryLangVisitor.VisitAvstoprequest(context);
      }
    }
    public override void ExitAvstopsample(gardenorQueryLangGrammerParser.AvstopsampleContext context)
    {
      base.ExitAvstopsample(context);
      if(ResultDataDtos != null && ResultDataDtos.Length > 0 && RuleData[Counter].ExecuteThen == true)
      {
          GardenorQueryLangVisitor.VisitAvstopsample(context);
      }
    }
    public override void ExitAvstoptest(gardenorQueryLangGrammerParser.AvstoptestContext context)
    {
      base.ExitAvstoptest(context);
      if(ResultDataDtos != null && ResultDataDtos.Length > 0 && RuleData[Counter].ExecuteThen == true)
      {
          GardenorQueryLangVisitor.VisitAvstoptest(context);
      }
    }
    /// <summary>
    /// Removes results whose TestStatusId is 8 before both this listener and the visitor see the
    /// data. A null or empty input passes through unchanged. If every element is filtered out, the
    /// empty array puts the listener in neither mode.
    /// </summary>
    public void SetRuleExecutionData(ResultDataDto[] resultDataDtos)
    {
      ResultDataDtos = resultDataDtos != null && resultDataDtos.Length > 0 ? resultDataDtos.Where(x=>x.TestStatusId != 8).ToArray() : resultDataDtos;      
      // The visitor is dereferenced here, so it must be assigned before this call.
      GardenorQueryLangVisitor.SetRuleExecutionData(ResultDataDtos, DryRun);
    }
    /// <summary>
    /// Returns the live array, not a copy, so later changes by the caller or by a further walk are
    /// shared.
    /// </summary>
    public RuleData[] GetRuleData()
    {
      return RuleData;
    }
    public void EnableDryRun()
    {
      DryRun = true;
    }
    /// <summary>
    /// Builds a double-quoted literal for the expression text. Example: 5"x becomes "5\"x" in
    /// quotes, and a line break becomes the two characters \n.
    /// </summary>
    private static string ToStringLiteral(object value)
    {
      // Backslashes are doubled first. Otherwise the backslashes added for quotes and line breaks
      // would be doubled again, e.g. a quote would turn into three backslashes and a quote.
      var text = value.ToString()
        .Replace("\\", "\\\\")
        .Replace("\"", "\\\"")
        .Replace("\r", "\\r")
        .Replace("\n", "\\n");
      return "\"" + text + "\"";
    }
  }
}
