/*
 * Builds the baseline script sandbox: a list of allowed namespaces, per-type member rules keyed by
 * full type name, and a parameter type whose use is refused with an explanatory message. It also
 * offers a name-based check for string parameters that carry file or folder paths. CreatePolicy
 * keeps no state and builds a new SandboxPolicy on every call. IsPathLikeString splits a parameter
 * name with CamelWords and tests each lowercase word against path-like stems.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;

namespace SelleLix.PluginCore.Roslyn
{
  public static class SandboxBaseline
  {
    /// <summary>
    /// The same text is copied into every policy's FileAccessHint by CreatePolicy. It names the
    /// files helper as the replacement for direct file access.
    /// </summary>
    public const string FileAccessHint = "Use the `files` helper instead (files.ReadAllText(path), files.WriteAllText(path, text), files.ListFiles(folder), ...); each access is shown to the user to approve";

    public static SandboxPolicy CreatePolicy()
    {
      var policy = new SandboxPolicy { FileAccessHint = FileAccessHint };

      // Scripts may use types in these namespaces unless a TypeRules entry below restricts a
      // specific type.
      string[] safeNamespaces = new[]
      {
        "System",
        "System.Linq",
        "System.Text",
        "System.Text.RegularExpressions",
        "System.Globalization",
        "System.Numerics",
        "System.Collections",
        "System.Collections.Generic",
        "System.Collections.ObjectModel",
        "System.Collections.Specialized",
        "System.Collections.Concurrent",
      };
      foreach (var ns in safeNamespaces)
        policy.AllowedNamespaces.Add(ns);

      // Types inside an allowed namespace that scripts may not use at all: assembly
      // loading, runtime handles, garbage collector control and unsafe references.
      var rules = policy.TypeRules;
      rules["System.Activator"] = TypeRule.DenyAll;
      rules["System.AppDomain"] = TypeRule.DenyAll;
      rules["System.AppContext"] = TypeRule.DenyAll;
      rules["System.GC"] = TypeRule.DenyAll;
      rules["System.RuntimeTypeHandle"] = TypeRule.DenyAll;
      rules["System.RuntimeMethodHandle"] = TypeRule.DenyAll;
      rules["System.RuntimeFieldHandle"] = TypeRule.DenyAll;
      rules["System.ModuleHandle"] = TypeRule.DenyAll;
      rules["System.TypedReference"] = TypeRule.DenyAll;
      rules["System.ArgIterator"] = TypeRule.DenyAll;
      // `Exit` (immediate process termination) is off and `GetEnvironmentVariable`
      // reads values set from outside the script.
      rules["System.Environment"] = TypeRule.Only(
        "NewLine", "TickCount", "TickCount64", "ProcessorCount");
      // Only the console's user-visible output; `Error`/`In`/`Read` are other I/O
      // surfaces.
      rules["System.Console"] = TypeRule.Only("Write", "WriteLine");
      // `Buffer.MemoryCopy` reinterprets memory through raw pointers.
      rules["System.Buffer"] = TypeRule.AllExcept("MemoryCopy");
      // Building delegates to methods/constructors the script could not otherwise
      // reach.
      rules["System.Delegate"] = TypeRule.AllExcept("CreateDelegate", "DynamicInvoke");
      rules["System.MulticastDelegate"] = TypeRule.AllExcept("CreateDelegate", "DynamicInvoke");
      // `CompileToAssembly` writes assembly files to disk.
      rules["System.Text.RegularExpressions.Regex"] = TypeRule.AllExcept("CompileToAssembly");
      // The parallel LINQ operators and progress callbacks run script delegates on
      // thread pool threads, concurrently with the script.
      rules["System.Linq.ParallelEnumerable"] = TypeRule.DenyAll;
      // Generic types are keyed by their metadata name with the backtick arity suffix, so this key
      // covers Progress<T>.
      rules["System.Progress`1"] = TypeRule.DenyAll;

      // Scripts use the `files` helper they are given but cannot construct their own.
      rules[typeof(SnippetFiles).FullName] = TypeRule.AllExcept(".ctor");
      // Stopwatch measures real elapsed time with a monotonic clock; no behavior.
      rules["System.Diagnostics.Stopwatch"] = TypeRule.AllowAll;
      // The C# compiler lowers interpolated strings to these; no observable API.
      rules["System.Runtime.CompilerServices.DefaultInterpolatedStringHandler"] = TypeRule.AllowAll;
      rules["System.Runtime.CompilerServices.FormattableStringFactory"] = TypeRule.AllowAll;

      // Only the `Path` members that work on path strings; nothing that touches the
      // filesystem.
      rules["System.IO.Path"] = TypeRule.Only(
        "Combine", "Join", "GetFileName", "GetFileNameWithoutExtension", "GetExtension",
        "GetDirectoryName", "ChangeExtension", "HasExtension", "IsPathRooted",
        "GetInvalidFileNameChars", "GetInvalidPathChars", "GetRandomFileName",
        "EndsInDirectorySeparator", "TrimEndingDirectorySeparator",
        "DirectorySeparatorChar", "AltDirectorySeparatorChar",
        "PathSeparator", "VolumeSeparatorChar");

      // Reflection is limited to describing types and members; nothing that invokes,
      // creates or modifies them.
      string[] objectMembers = new[] { "Equals", "GetHashCode", "ToString", "op_Equality", "op_Inequality" };
      // Attribute query members, added only to the rules that pass this array: MemberInfo,
      // ParameterInfo and Assembly.
      string[] attributeMembers = new[] { "IsDefined", "GetCustomAttributes", "GetCustomAttributesData", "CustomAttributes" };
      // Each reflection rule below is an Only list with objectMembers prepended, so equality,
      // hashing and ToString stay usable on the reflection objects a script receives.
      rules["System.Type"] = TypeRule.Only(Concat(objectMembers,
        "FullName", "Namespace", "AssemblyQualifiedName", "BaseType", "Assembly",
        "DeclaringType", "MemberType", "Attributes",
        "IsEnum", "IsClass", "IsInterface", "IsValueType", "IsAbstract", "IsSealed",
        "IsPublic", "IsNotPublic", "IsNested", "IsNestedPublic", "IsGenericType",
        "IsGenericTypeDefinition", "IsGenericParameter", "IsConstructedGenericType",
        "IsArray", "IsPrimitive", "IsByRef", "IsPointer", "IsVisible", "IsSerializable",
        "IsSpecialName", "ContainsGenericParameters", "GenericTypeArguments",
        "GetGenericArguments", "GetGenericTypeDefinition", "GetElementType",
        "GetArrayRank", "GetInterfaces", "GetInterface", "GetProperties", "GetProperty",
        "GetMethods", "GetMethod", "GetFields", "GetField", "GetMembers", "GetMember",
        "GetConstructors", "GetConstructor", "GetEvents", "GetEvent", "GetNestedTypes",
        "GetNestedType", "GetDefaultMembers", "GetEnumNames", "GetEnumValues",
        "GetEnumName", "GetEnumUnderlyingType", "IsEnumDefined", "IsAssignableFrom",
        "IsAssignableTo", "IsSubclassOf", "IsInstanceOfType", "IsEquivalentTo",
        "MakeGenericType", "MakeArrayType", "MakeByRefType", "GetTypeCode", "EmptyTypes"));
      rules["System.Reflection.MemberInfo"] = TypeRule.Only(
        Concat(objectMembers, attributeMembers, "Name", "DeclaringType", "ReflectedType", "MemberType"));
      rules["System.Reflection.MethodBase"] = TypeRule.Only(Concat(objectMembers,
        "GetParameters", "IsStatic", "IsPublic", "IsPrivate", "IsFamily", "IsAssembly",
        "IsFamilyOrAssembly", "IsVirtual", "IsAbstract", "IsFinal", "IsSpecialName",
        "IsConstructor", "IsHideBySig", "IsGenericMethod", "IsGenericMethodDefinition",
        "ContainsGenericParameters", "GetGenericArguments", "Attributes"));
      rules["System.Reflection.MethodInfo"] = TypeRule.Only(Concat(objectMembers,
        "ReturnType", "ReturnParameter", "GetBaseDefinition", "GetGenericMethodDefinition",
        "IsGenericMethod", "IsGenericMethodDefinition", "GetGenericArguments", "MemberType"));
      rules["System.Reflection.ConstructorInfo"] = TypeRule.Only(Concat(objectMembers,
        "MemberType"));
      rules["System.Reflection.PropertyInfo"] = TypeRule.Only(Concat(objectMembers,
        "PropertyType", "CanRead", "CanWrite", "GetIndexParameters", "GetGetMethod",
        "GetSetMethod", "GetMethod", "SetMethod", "GetAccessors", "Attributes",
        "IsSpecialName", "MemberType"));
      rules["System.Reflection.FieldInfo"] = TypeRule.Only(Concat(objectMembers,
        "FieldType", "IsStatic", "IsLiteral", "IsInitOnly", "IsPublic", "IsPrivate",
        "IsFamily", "IsAssembly", "IsSpecialName", "Attributes", "GetRawConstantValue",
        "MemberType"));
      rules["System.Reflection.EventInfo"] = TypeRule.Only(Concat(objectMembers,
        "EventHandlerType", "AddMethod", "RemoveMethod", "GetAddMethod",
        "GetRemoveMethod", "MemberType"));
      rules["System.Reflection.ParameterInfo"] = TypeRule.Only(Concat(objectMembers,
        attributeMembers, "Name", "ParameterType", "Position", "IsIn", "IsOut", "IsOptional",
        "IsRetval", "HasDefaultValue", "DefaultValue", "RawDefaultValue", "Member",
        "Attributes"));
      rules["System.Reflection.Assembly"] = TypeRule.Only(Concat(objectMembers,
        attributeMembers, "GetTypes", "GetExportedTypes", "GetName", "FullName",
        "IsDynamic"));
      rules["System.Reflection.AssemblyName"] = TypeRule.Only(Concat(objectMembers,
        "Name", "Version", "FullName", "CultureName"));
      rules["System.Reflection.CustomAttributeData"] = TypeRule.Only(Concat(objectMembers,
        "AttributeType", "ConstructorArguments", "NamedArguments"));
      rules["System.Reflection.CustomAttributeTypedArgument"] = TypeRule.Only(Concat(objectMembers,
        "ArgumentType", "Value"));
      rules["System.Reflection.CustomAttributeNamedArgument"] = TypeRule.Only(Concat(objectMembers,
        "MemberName", "TypedValue", "IsField"));
      rules["System.Reflection.CustomAttributeExtensions"] = TypeRule.Only(
        "GetCustomAttribute", "GetCustomAttributes", "IsDefined");

      // Reflection over non-public members breaks encapsulation: it would let a script
      // reach AutoCAD internals.
      policy.RefusedParameterTypes[typeof(System.Reflection.BindingFlags).FullName!] =
        "reflection over non-public members is not allowed; use the parameterless "
        + "GetMethods(), GetProperties(), GetFields(), ... (public members only)";

      // The caller owns the returned policy; nothing here keeps a reference to it.
      return policy;
    }

    /// <summary>
    /// Whether the parameter is a string whose name marks it as a file or folder path.
    /// </summary>
    public static bool IsPathLikeString(IParameterSymbol param)
    {
      // A non-string parameter never counts as a path, whatever its name.
      if (param.Type.SpecialType != SpecialType.System_String) return false;
      // Example: sourceFilePath splits into source, file and path, and file matches, so the result
      // is true. profileName gives profile and name and is false, because profile neither starts
      // with file nor ends with path.
      foreach (var word in CamelWords(param.Name))
      {
        // dir must be the whole word, while the other stems are prefixes so that files, filename,
        // paths, folders, directory and directories also match. The EndsWith test catches single
        // words such as filepath or basepath.
        if (word == "dir" || word.StartsWith("file", StringComparison.Ordinal)
          || word.StartsWith("path", StringComparison.Ordinal)
          || word.EndsWith("path", StringComparison.Ordinal)
          || word.StartsWith("folder", StringComparison.Ordinal)
          || word.StartsWith("director", StringComparison.Ordinal)) return true;
      }
      return false;
    }

    /// <summary>
    /// Splits an identifier into lowercase words at underscores, at a lower-to-upper change, and
    /// before the last capital of an acronym that is followed by lowercase. Example XMLFilePath: at
    /// i=3, F follows L and precedes i, so xml is split off; at i=7, P follows e, giving file; the
    /// end of the name yields path. An empty name yields nothing.
    /// </summary>
    internal static IEnumerable<string> CamelWords(string name)
    {
      int start = 0;
      // The loop runs up to name.Length inclusive so that the last word is emitted.
      // Short-circuiting on i == name.Length keeps name[i] from reading past the end.
      for (int i = 1; i <= name.Length; i++)
      {
        if (i == name.Length || name[i] == '_'
          || (char.IsUpper(name[i]) && (char.IsLower(name[i - 1])
            || (i + 1 < name.Length && char.IsLower(name[i + 1]) && char.IsUpper(name[i - 1])))))
        {
          // The i > start test skips the empty piece between two underscores, as in a__b. Trim
          // drops a leading underscore at index 0, since the loop never splits there.
          if (i > start) yield return name.Substring(start, i - start).Trim('_').ToLowerInvariant();
          // Math.Min keeps the index valid on the final pass. After an underscore, the next word
          // starts past it; otherwise the capital that caused the split begins the next word.
          start = name[Math.Min(i, name.Length - 1)] == '_' ? i + 1 : i;
        }
      }
    }

    /// <summary>
    /// Both overloads append a rule's own member names after the shared arrays and return one array
    /// for TypeRule.Only. Duplicate names are kept as given.
    /// </summary>
    private static string[] Concat(string[] a, params string[] b) => a.Concat(b).ToArray();
    private static string[] Concat(string[] a, string[] b, params string[] c) => a.Concat(b).Concat(c).ToArray();
  }
}
