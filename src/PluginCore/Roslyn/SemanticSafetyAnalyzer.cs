/*
 * Refuses snippet code that uses `#r` or `#load` directives. It then walks a compiled snippet's
 * syntax and operation trees and checks every member it references against a SandboxPolicy.
 * CheckSource runs the directive test first and then the policy's own source hook. Check drives
 * one Walker across every syntax tree of the compilation. The first denial ends the walk; if
 * nothing is denied, Result returns what was gathered on the way: the first write member's token
 * and label, and the distinct labels of other host operations. Inside the Walker, CheckSyntax
 * covers constructs known only from their shape, and CheckOperation covers each operation once.
 * Both funnel into CheckMember, which applies the type rule or the namespace test, then refused
 * parameter types, and finally the policy's classification through Apply. Throughout, a null
 * SafetyResult means "no objection".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Operations;

namespace SelleLix.PluginCore.Roslyn;

/// <summary>
/// The single safety evaluator. Walks a validated compilation and decides which referenced members
/// the sandbox may treat as harmless. It runs on exactly the compilation snippets execute — so
/// aliases, global usings, static usings, nested types, lambdas, constructors and conversions are
/// all covered.
/// </summary>
public static class SemanticSafetyAnalyzer
{
    /// <summary>Directives that change what compiles and loads; refused before anything is parsed.</summary>
    public static SafetyResult CheckDirectives(string code)
    {
        Microsoft.CodeAnalysis.SyntaxTree tree;
        try
        {
            // Parsed as a script, the source kind in which `#r` and `#load` are recognised as
            // directives.
            tree = CSharpSyntaxTree.ParseText(code, new CSharpParseOptions(kind: SourceCodeKind.Script));
        }
        catch
        {
            // Any exception while parsing returns null, which callers read as no objection from
            // this check.
            return null;
        }

        if (!(tree.GetRoot() is CompilationUnitSyntax root))
            return null;

        // `#r` is tested before `#load`, so code containing both is reported under "#r".
        if (root.GetReferenceDirectives().Count > 0)
            return SafetyResult.Deny("#r", "`#r` directives (loading assemblies from disk) are not allowed");
        if (root.GetLoadDirectives().Count > 0)
            return SafetyResult.Deny("#load", "`#load` directives (reading script files from disk) are not allowed");
        return null;
    }

    public static SafetyResult CheckSource(string code, SandboxPolicy policy)
    {
        var directives = CheckDirectives(code);
        if (directives != null)
            return directives;
        // The source hook is optional; null code is passed to it as an empty string, so the hook
        // never receives null.
        return policy.CheckSource != null ? policy.CheckSource(code ?? "") : null;
    }

    public static SafetyResult Check(Compilation compilation, SandboxPolicy policy)
    {
        // One walker serves every tree, so its seen set, write token and host-operation labels
        // accumulate across the whole compilation.
        var walker = new Walker(compilation, policy);
        foreach (var tree in compilation.SyntaxTrees)
        {
            var denied = walker.Visit(tree);
            if (denied != null)
                return denied;
        }
        // Reached only when no tree produced a denial.
        return walker.Result();
    }

    /// <summary>
    /// Holds per-compilation state and is meant for a single Check call; its methods return the
    /// first denial they find, or null.
    /// </summary>
    private sealed class Walker
    {
        private readonly Compilation _compilation;
        private readonly SandboxPolicy _policy;
        /// <summary>
        /// Operations already checked. This keeps an operation reached both from its own syntax
        /// node and from an ancestor's Descendants() from being checked again.
        /// </summary>
        private readonly HashSet<IOperation> _seen = new HashSet<IOperation>();
        /// <summary>
        /// Distinct host-operation labels, kept in first-seen order.
        /// </summary>
        private readonly List<string> _hostOps = new List<string>();
        /// <summary>
        /// An empty token means no write has been seen yet; only the first write seen is kept.
        /// </summary>
        private string _writeToken = "";
        private string _writeLabel = "";

        public Walker(Compilation compilation, SandboxPolicy policy)
        {
            _compilation = compilation;
            _policy = policy;
        }

        public SafetyResult Result()
        {
            return SafetyResult.Classified(_writeToken, _writeLabel, _hostOps);
        }

        public SafetyResult Visit(Microsoft.CodeAnalysis.SyntaxTree tree)
        {
            var root = tree.GetRoot();
            // Directives are re-checked on each tree's full text, trivia included, because trees
            // in the compilation need not have come through CheckSource.
            var directives = CheckDirectives(root.ToFullString());
            if (directives != null)
                return directives;

            var model = _compilation.GetSemanticModel(tree);
            // Nodes are visited in pre-order, so an outer construct is checked before the
            // constructs nested inside it. Each node gets its syntax check before its operation
            // check.
            foreach (var node in root.DescendantNodesAndSelf())
            {
                var direct = CheckSyntax(node, model);
                if (direct != null)
                    return direct;

                var operation = model.GetOperation(node);
                // Nodes without an operation, such as type names, return null and are skipped, as
                // is any operation already checked.
                if (operation == null || !_seen.Add(operation))
                    continue;
                direct = CheckOperation(operation);
                if (direct != null)
                    return direct;
                // Walking Descendants as well reaches operations the loop over syntax nodes alone
                // would miss, such as implicit ones that share their syntax with an outer
                // operation.
                foreach (var child in operation.Descendants())
                {
                    if (_seen.Add(child))
                    {
                        direct = CheckOperation(child);
                        if (direct != null)
                            return direct;
                    }
                }
            }
            return null;
        }

        /// <summary>Syntax the operation tree cannot catch on its own.</summary>
        private SafetyResult CheckSyntax(SyntaxNode node, SemanticModel model)
        {
            // These forms are refused by their shape alone, before any symbol is consulted.
            if (node is UnsafeStatementSyntax || node is PointerTypeSyntax
                || node is FunctionPointerTypeSyntax || node is FixedStatementSyntax)
                return SafetyResult.Deny("unsafe", "unsafe code and pointers are not allowed");
            if (node is MakeRefExpressionSyntax || node is RefTypeExpressionSyntax || node is RefValueExpressionSyntax)
                return SafetyResult.Deny("__makeref", "undocumented reference keywords are not allowed");
            if (node is ExternAliasDirectiveSyntax)
                return SafetyResult.Deny("extern alias", "`extern alias` is not allowed");
            // A finalizer runs later, on another thread, where a call back into the host API crashes it.
            if (node is DestructorDeclarationSyntax)
                return SafetyResult.Deny("~finalizer", "finalizers (`~Name()`) are not allowed — they run later on another thread, where the host API crashes the host");

            // Applying an attribute is not an invocation in the operation tree, so its constructor
            // is checked here through the symbol model.
            if (node is AttributeSyntax attribute)
            {
                if (model.GetSymbolInfo(attribute).Symbol is IMethodSymbol attributeCtor)
                {
                    var direct = CheckMember(attributeCtor);
                    if (direct != null)
                        return direct;
                }
                return null;
            }

            // Types, methods, properties and other members are checked here for `extern` and
            // `unsafe` modifiers.
            if (node is MemberDeclarationSyntax declaration)
            {
                foreach (var token in declaration.Modifiers)
                {
                    if (token.IsKind(SyntaxKind.ExternKeyword))
                        return SafetyResult.Deny("extern", "`extern` (native) methods are not allowed");
                    if (token.IsKind(SyntaxKind.UnsafeKeyword))
                        return SafetyResult.Deny("unsafe", "unsafe code and pointers are not allowed");
                }

                if (declaration is BaseTypeDeclarationSyntax typeDeclaration
                    && model.GetDeclaredSymbol(typeDeclaration) is INamedTypeSymbol declared)
                {
                    // BaseType is null for interfaces. For a declared struct it is
                    // System.ValueType and for an enum System.Enum, so those bases are checked
                    // against the policy too.
                    if (declared.BaseType != null)
                    {
                        var direct = CheckInheritance(declared.BaseType);
                        if (direct != null)
                            return direct;
                    }
                    // Only the interfaces listed directly on the declaration are checked here.
                    foreach (var interfaceType in declared.Interfaces)
                    {
                        var direct = CheckInheritance(interfaceType);
                        if (direct != null)
                            return direct;
                    }
                }
                return null;
            }

            // Local functions are not member declarations, so the same modifier test is repeated
            // for them.
            if (node is LocalFunctionStatementSyntax local)
            {
                foreach (var token in local.Modifiers)
                {
                    if (token.IsKind(SyntaxKind.ExternKeyword))
                        return SafetyResult.Deny("extern", "`extern` (native) methods are not allowed");
                    if (token.IsKind(SyntaxKind.UnsafeKeyword))
                        return SafetyResult.Deny("unsafe", "unsafe code and pointers are not allowed");
                }
                return null;
            }

            return null;
        }

        private SafetyResult CheckOperation(IOperation op)
        {
            // The policy's operation classifier sees every operation first, labelled by its source
            // text. A Refused result denies at once; any other result is recorded, and the member
            // checks below still run.
            var classified = _policy.ClassifyOperation?.Invoke(op);
            if (classified != null)
            {
                var direct = Apply(classified, Describe(op));
                if (direct != null)
                    return direct;
            }
            switch (op)
            {
                case IInvocationOperation invocation:
                    // ReducedFrom maps an extension method called as `x.M()` back to its static
                    // definition. A `new()` type argument can have its parameterless constructor
                    // run implicitly, so that constructor is checked as well, e.g. for
                    // `Make<Foo>()` where `T : new()`.
                    return CheckMember(invocation.TargetMethod.ReducedFrom ?? invocation.TargetMethod)
                        ?? CheckConstructorConstraints(invocation.TargetMethod.TypeParameters, invocation.TargetMethod.TypeArguments);
                case IObjectCreationOperation creation:
                {
                    var direct = creation.Constructor != null ? CheckMember(creation.Constructor) : null;
                    if (direct != null)
                        return direct;
                    // For a type such as `Box<Foo>` whose type parameter has a `new()` constraint,
                    // Foo's parameterless constructor is checked too.
                    return creation.Type is INamedTypeSymbol created
                        ? CheckConstructorConstraints(created.TypeParameters, created.TypeArguments)
                        : null;
                }
                case IPropertyReferenceOperation reference:
                {
                    var direct = CheckMember(reference.Property);
                    if (direct != null)
                        return direct;
                    // Assigning to a property calls its setter, which is classified on its own.
                    return IsAssignmentTarget(reference) && reference.Property.SetMethod != null
                        ? Classify(reference.Property.SetMethod.OriginalDefinition, SymbolNames.Display(reference.Property) + " =")
                        : null;
                }
                case IFieldReferenceOperation reference:
                    return CheckMember(reference.Field);
                case IEventReferenceOperation reference:
                    return CheckMember(reference.Event);
                case IMethodReferenceOperation reference:
                    return CheckMember(reference.Method.ReducedFrom ?? reference.Method);
                // Only user-defined operators carry an OperatorMethod; built-in ones have none and
                // pass.
                case IConversionOperation conversion when conversion.OperatorMethod != null:
                    return CheckMember(conversion.OperatorMethod);
                case IUnaryOperation unary when unary.OperatorMethod != null:
                    return CheckMember(unary.OperatorMethod);
                case IBinaryOperation binary when binary.OperatorMethod != null:
                    return CheckMember(binary.OperatorMethod);
                case ICompoundAssignmentOperation compound when compound.OperatorMethod != null:
                    return CheckMember(compound.OperatorMethod);
                case IIncrementOrDecrementOperation increment when increment.OperatorMethod != null:
                    return CheckMember(increment.OperatorMethod);
                // A positional pattern calls Deconstruct implicitly, so that method is checked as
                // a member.
                case IRecursivePatternOperation pattern when pattern.DeconstructSymbol != null:
                    return CheckMember(pattern.DeconstructSymbol);
                default:
                    // Late-bound operations have no symbol to judge, so they are refused outright.
                    if (op is IDynamicInvocationOperation || op is IDynamicMemberReferenceOperation
                        || op is IDynamicObjectCreationOperation || op is IDynamicIndexerAccessOperation)
                        return SafetyResult.Deny("dynamic", "`dynamic` (late-bound calls) is not allowed");
                    if (op is IAddressOfOperation)
                        return SafetyResult.Deny("unsafe", "unsafe code and pointers are not allowed");
                    return null;
            }
        }

        /// <summary>The member the user wrote. Policy is evaluated on its original definition, so
        /// generic members and extension methods cannot change the answer.</summary>
        private SafetyResult CheckMember(ISymbol member)
        {
            // Evaluated on the original definition, so for example `List<int>.Add` is judged as
            // `List<T>.Add`.
            member = member.OriginalDefinition;
            if (member is IMethodSymbol asyncMethod)
            {
                var container = asyncMethod.ContainingType;
                // BeginInvoke and EndInvoke are refused by name on any delegate type.
                if (container != null && container.TypeKind == TypeKind.Delegate
                    && (asyncMethod.Name == "BeginInvoke" || asyncMethod.Name == "EndInvoke"))
                {
                    var asyncDisplay = SymbolNames.Display(asyncMethod);
                    return SafetyResult.Deny(asyncDisplay, "`" + asyncDisplay + "` is not allowed: it runs code on another thread, where the host API crashes the host; call the delegate directly");
                }
            }
            if (member is IFieldSymbol field
                && (field.IsConst || (field.ContainingType != null && field.ContainingType.TypeKind == TypeKind.Enum)))
                return null; // constants and enum members have no behaviour to run

            if (member is IMethodSymbol method
                && (method.MethodKind == MethodKind.AnonymousFunction || method.MethodKind == MethodKind.LocalFunction))
                return null; // lambdas and local functions are the snippet's own code

            // Members without a containing type get no objection.
            var owner = member.ContainingType;
            if (owner == null)
                return null;
            // Types declared in the snippet's own assembly, and anonymous types, pass. The code
            // inside them is walked as part of the snippet's own trees.
            if (IsSnippetSource(owner) || owner.IsAnonymousType)
                return null;

            var ns = SymbolNames.NamespaceOf(owner);
            var rule = _policy.RuleFor(owner);
            // A per-type rule, when the policy has one, decides by member name alone. It overrides
            // the namespace test either way: it can permit a member of a type whose namespace is
            // not allowed, and it can restrict a type in an allowed namespace to named members.
            if (!(rule != null ? rule.Allows(member.Name) : _policy.IsNamespaceAllowed(ns) || SandboxPolicy.IsScriptSurface(owner)))
            {
                var display = SymbolNames.Display(member);
                return SafetyResult.Deny(display, DenyReason(display, ns, SymbolNames.FullMetadataName(owner)));
            }

            // Runs only after the owner is allowed. Only named parameter types of the original
            // definition are matched by full metadata name; arrays and type parameters such as `T`
            // never match.
            if (member is IMethodSymbol methodMember)
                foreach (var parameter in methodMember.Parameters)
                {
                    if (parameter.Type is INamedTypeSymbol parameterType
                        && _policy.RefusedParameterTypes.TryGetValue(SymbolNames.FullMetadataName(parameterType), out var reason))
                    {
                        var display = SymbolNames.Display(member);
                        return SafetyResult.Deny(display, $"`{display}` with a {parameterType.Name} argument is not allowed: {reason}");
                    }
                }

            return Classify(member, SymbolNames.Display(member));
        }

        private SafetyResult Classify(ISymbol member, string display)
        {
            // A policy with no member classifier, or a null classification, adds no objection and
            // no record.
            return Apply(_policy.ClassifyMember?.Invoke(member), display);
        }

        /// <summary>Write → a single bindable token; refused → the snippet is rejected by name;
        /// anything else → reported apart from the entity write.</summary>
        private SafetyResult Apply(HostMemberClassification host, string display)
        {
            // Null means the member needs no special handling.
            if (host == null)
                return null;
            switch (host.Kind)
            {
                case HostMemberKind.Write:
                    // Later writes are accepted but not recorded, because Result carries a single
                    // token.
                    if (_writeToken.Length == 0)
                    {
                        _writeToken = display;
                        _writeLabel = host.Label;
                    }
                    return null;
                case HostMemberKind.Refused:
                    // The classification's label becomes the reason shown to the user.
                    return SafetyResult.Deny(display, "`" + display + "` is not allowed: " + host.Label);
                default:
                    // Non-write host operations are kept once per label, however often they occur.
                    if (!_hostOps.Contains(host.Label))
                        _hostOps.Add(host.Label);
                    return null;
            }
        }

        private static string Describe(IOperation op)
        {
            // Collapses multi-line syntax into one line of trimmed pieces joined by spaces. Text
            // longer than 80 characters is cut to its first 77 characters plus "...", which makes
            // 80.
            var text = string.Join(" ", op.Syntax.ToString().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()));
            return text.Length > 80 ? text.Substring(0, 77) + "..." : text;
        }

        private static bool IsAssignmentTarget(IOperation op)
        {
            IOperation current = op;
            IOperation parent = op.Parent;
            // Climbs out of tuples so that `(obj.P, x) = pair` still treats `obj.P` as a target.
            while (parent is ITupleOperation)
            {
                current = parent;
                parent = parent.Parent;
            }
            // Compound assignments such as `obj.P += 1` are assignment operations too, so they
            // count; `++` and `--` are matched separately.
            return (parent is IAssignmentOperation assignment && ReferenceEquals(assignment.Target, current))
                || (parent is IIncrementOrDecrementOperation increment && ReferenceEquals(increment.Target, current));
        }

        private SafetyResult CheckConstructorConstraints(IReadOnlyList<ITypeParameterSymbol> parameters, IReadOnlyList<ITypeSymbol> arguments)
        {
            // The loop is bounded by both lists, and only parameters with a `new()` constraint
            // matter. Struct arguments and arguments that are not named types, such as type
            // parameters, are skipped.
            for (var i = 0; i < parameters.Count && i < arguments.Count; i++)
            {
                if (!parameters[i].HasConstructorConstraint)
                    continue;
                if (!(arguments[i] is INamedTypeSymbol argument) || argument.TypeKind == TypeKind.Struct)
                    continue;
                // A class that satisfies `new()` has a parameterless constructor; if none is
                // found, nothing is checked.
                var ctor = argument.InstanceConstructors.FirstOrDefault(c => c.Parameters.Length == 0);
                if (ctor != null)
                {
                    var direct = CheckMember(ctor);
                    if (direct != null)
                        return direct;
                }
            }
            return null;
        }

        private SafetyResult CheckInheritance(INamedTypeSymbol baseType)
        {
            if (IsSnippetSource(baseType))
                return null;
            var ns = SymbolNames.NamespaceOf(baseType);
            var rule = _policy.RuleFor(baseType);
            // This mirrors CheckMember's owner test, but a per-type rule answers through
            // AllowsInheritance instead of a member name.
            if (rule != null ? rule.AllowsInheritance : _policy.IsNamespaceAllowed(ns) || SandboxPolicy.IsScriptSurface(baseType))
                return null;
            // The original definition is shown, so a base such as `Foo<int>` is reported as
            // `Foo<T>`.
            var display = baseType.OriginalDefinition.ToDisplayString();
            return SafetyResult.Deny(display, DenyReason(display, ns, SymbolNames.FullMetadataName(baseType)));
        }

        private bool IsSnippetSource(INamedTypeSymbol type)
        {
            // A snippet-declared type is one whose containing assembly is the compilation's own
            // assembly.
            return SymbolEqualityComparer.Default.Equals(type.ContainingAssembly, _compilation.Assembly);
        }

        /// <summary>Explains a refusal by the area of the API the denied member belongs to.</summary>
        private string DenyReason(string display, string ns, string typeName)
        {
            // Areas are tested in order and the first match wins. A System.Diagnostics member gets
            // the diagnostics message, and any namespace starting with "System.Runtime" gets the
            // reflection message. The file hint is appended only when the policy provides one.
            if (ns == "System.IO" || ns.StartsWith("System.IO.", StringComparison.Ordinal)
                || ns == "Microsoft.Win32" || ns.StartsWith("Microsoft.Win32.", StringComparison.Ordinal))
                return "direct file-system or registry access (`" + display + "`) is not allowed"
                    + (_policy.FileAccessHint.Length > 0 ? ". " + _policy.FileAccessHint : "");
            if (ns == "System.Net" || ns.StartsWith("System.Net.", StringComparison.Ordinal))
                return "network access (`" + display + "`) is not allowed in snippets";
            if (ns == "System.Diagnostics" || ns.StartsWith("System.Diagnostics.", StringComparison.Ordinal))
                return "process and diagnostics APIs (`" + display + "`) are not allowed in snippets";
            if (ns == "System.Threading" || ns.StartsWith("System.Threading.", StringComparison.Ordinal)
                || typeName == "System.Progress`1" || typeName == "System.Linq.ParallelEnumerable")
                return "threads and tasks (`" + display + "`) are not allowed — the host API is single-threaded; write synchronous code";
            if (ns == "System.Reflection" || ns.StartsWith("System.Reflection.", StringComparison.Ordinal)
                || typeName == "System.Type" || typeName == "System.Activator"
                || typeName == "System.Delegate" || typeName == "System.MulticastDelegate"
                || ns.StartsWith("System.Runtime", StringComparison.Ordinal)
                || ns == "System.Linq.Expressions")
                return "`" + display + "` is not allowed: reflection may read metadata (GetProperties, GetMethods, Name, PropertyType, ...) but may not load, create, read or invoke members";
            if (typeName == "System.Environment" || typeName == "System.AppDomain"
                || typeName == "System.AppContext" || typeName == "System.GC")
                return "process and environment control (`" + display + "`) is not allowed in snippets";
            if (ns.StartsWith("SelleLix", StringComparison.Ordinal))
                return "add-in internals (`" + display + "`) are not available to snippets";
            // The general message applies to anything outside the areas named above; it mentions
            // the `files` helper only when a file hint is set.
            return "`" + display + "` is outside the snippet sandbox (snippets may use the host API, core System types, LINQ, collections, text and regex"
                + (_policy.FileAccessHint.Length > 0 ? ", and the `files` helper for approved file access" : "") + ")";
        }
    }
}
