/*
 * Pairs the kinds of file access with the possible decisions on them.
 */
namespace SelleLix.PluginCore.Roslyn;

public enum FileAccessKind { Read, Write, Delete }

/// <summary>
/// Deny is the zero member, so an unset decision means deny.
/// </summary>
public enum FileAccessDecision { Deny, AllowOnce, AllowFolderForRun }
