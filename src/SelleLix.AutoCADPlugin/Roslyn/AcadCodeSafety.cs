using SelleLix.PluginCore.Roslyn;

namespace SelleLix.AutoCADPlugin.Roslyn
{
    // The safety-check front-end for AcadCodeExecutor snippets, using the shared SnippetChecker.
    public static class AcadCodeSafety
    {
        public static SafetyResult Check(string code)
        {
            // Null code is checked as empty text, and a missing safety verdict counts as a pass.
            return Snippets.Check(code ?? "", AcadCodeExecutor.GetOptions(), typeof(AcadGlobals), AcadSafetyRules.Policy).Safety
                   ?? SafetyResult.Pass;
        }

        internal static readonly SnippetChecker Snippets = new SnippetChecker();
    }
}
