/*
 * Turns one rule expression into an ANTLR parse tree and walks it with a listener. SetQuery and
 * EnableParsingExceptions both drop the cached tree, so the next GetParseTree or TreeWalk reparses
 * with the current text and error mode. Calling them in either order before a walk gives the same
 * result, and repeated walks over one query reuse a single tree.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;
using Volo.Abp.DependencyInjection;

namespace gardenor.lims.autovalidation.antlr;

/// <summary>Parses a rule expression and walks its tree with a listener.</summary>
public class GardenorQueryLanguageManager : ITransientDependency
{
    private string Query = "";
    private bool ThrowOnParsingErrors;
    private IParseTree? ParseTree;

    public void SetQuery(string query)
    {
        // A null query is treated as empty text.
        Query = query ?? "";
        ParseTree = null;
    }

    /// <summary>With exceptions on, a syntax error throws instead of giving a repaired tree.</summary>
    public void EnableParsingExceptions(bool enabled)
    {
        ThrowOnParsingErrors = enabled;
        ParseTree = null;
    }

    public IParseTree GetParseTree()
    {
        if (ParseTree != null)
        {
            return ParseTree;
        }
        // A new lexer and parser are built for every parse, so the error listeners set below
        // affect only this tree.
        var lexer = new gardenorQueryLangGrammerLexer(new AntlrInputStream(Query));
        var parser = new gardenorQueryLangGrammerParser(new CommonTokenStream(lexer));
        if (ThrowOnParsingErrors)
        {
            lexer.RemoveErrorListeners();
            lexer.AddErrorListener(ThrowingErrorListener.Instance);
            parser.RemoveErrorListeners();
            parser.AddErrorListener(ThrowingErrorListener.Instance);
        }
        // gardenorRuleBody is the entry rule; its tree stays cached until the query or the error
        // mode changes.
        return ParseTree = parser.gardenorRuleBody();
    }

    public void TreeWalk(IParseTreeListener listener) => ParseTreeWalker.Default.Walk(listener, GetParseTree());

    private sealed class ThrowingErrorListener : IAntlrErrorListener<IToken>, IAntlrErrorListener<int>
    {
        public static readonly ThrowingErrorListener Instance = new();

        public void SyntaxError(IRecognizer recognizer, IToken offendingSymbol, int line, int charPositionInLine, string msg, RecognitionException e) =>
            throw new FormatException($"line {line}:{charPositionInLine} {msg}");

        public void SyntaxError(IRecognizer recognizer, int offendingSymbol, int line, int charPositionInLine, string msg, RecognitionException e) =>
            throw new FormatException($"line {line}:{charPositionInLine} {msg}");
    }
}
