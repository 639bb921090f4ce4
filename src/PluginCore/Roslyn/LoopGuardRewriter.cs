/*
 * Rewrites a C# script snippet so that each for, foreach, deconstructing foreach, while and do
 * loop calls LoopGuard.Check at the start of every iteration. GuardedOrOriginal parses the text
 * and passes the tree through the nested Rewriter, then uses the rewriter's loop count to return
 * either the rewritten text or the untouched original.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace SelleLix.PluginCore.Roslyn;

/// <summary>Puts a <see cref="LoopGuard.Check"/> call first in the body of every loop of a snippet.</summary>
public static class LoopGuardRewriter
{
    /// <summary>The guarded snippet; the original text and <paramref name="guarded"/> = false when it
    /// has no loop or does not parse.</summary>
    public static string GuardedOrOriginal(string code, out bool guarded)
    {
        guarded = false;
        var tree = CSharpSyntaxTree.ParseText(code ?? "", new CSharpParseOptions(kind: SourceCodeKind.Script));
        // Any error diagnostic at all leaves the input unchanged and unguarded.
        if (tree.GetDiagnostics().Any(d => d.Severity == DiagnosticSeverity.Error))
            return code ?? "";
        var rewriter = new Rewriter();
        var root = rewriter.Visit(tree.GetRoot());
        if (rewriter.Loops == 0)
            return code ?? "";
        guarded = true;
        // ToFullString keeps the comments and whitespace of the nodes the rewrite did not change.
        return root.ToFullString();
    }

    private sealed class Rewriter : CSharpSyntaxRewriter
    {
        /// <summary>
        /// Incremented once per guarded loop, nested ones included, so zero means nothing was
        /// rewritten.
        /// </summary>
        public int Loops;

        public override SyntaxNode? VisitForStatement(ForStatementSyntax node)
        {
            // The base visit rewrites the nested loops first, so a loop inside a loop gets a check
            // in each body.
            var loop = (ForStatementSyntax)base.VisitForStatement(node)!;
            return loop.WithStatement(Guard(loop.Statement));
        }

        public override SyntaxNode? VisitForEachStatement(ForEachStatementSyntax node)
        {
            var loop = (ForEachStatementSyntax)base.VisitForEachStatement(node)!;
            return loop.WithStatement(Guard(loop.Statement));
        }

        public override SyntaxNode? VisitForEachVariableStatement(ForEachVariableStatementSyntax node)
        {
            var loop = (ForEachVariableStatementSyntax)base.VisitForEachVariableStatement(node)!;
            return loop.WithStatement(Guard(loop.Statement));
        }

        public override SyntaxNode? VisitWhileStatement(WhileStatementSyntax node)
        {
            var loop = (WhileStatementSyntax)base.VisitWhileStatement(node)!;
            return loop.WithStatement(Guard(loop.Statement));
        }

        public override SyntaxNode? VisitDoStatement(DoStatementSyntax node)
        {
            var loop = (DoStatementSyntax)base.VisitDoStatement(node)!;
            return loop.WithStatement(Guard(loop.Statement));
        }

        private StatementSyntax Guard(StatementSyntax body)
        {
            Loops++;
            // Qualified with global:: so that a name declared in the snippet cannot shadow the
            // call.
            var check = SyntaxFactory.ParseStatement("global::SelleLix.PluginCore.Roslyn.LoopGuard.Check(); ");
            // A single-statement body is wrapped in a new block: while (x) y++; becomes while (x)
            // { Check(); y++; }.
            return body is BlockSyntax block
                ? block.WithStatements(block.Statements.Insert(0, check))
                : SyntaxFactory.Block(check, body);
        }
    }
}
