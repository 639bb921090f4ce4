/*
 * Sorts host members into three kinds; Write is the zero default.
 */
namespace SelleLix.PluginCore.Roslyn;

public enum HostMemberKind
{
    Write,

    HostOperation,

    Refused,
}
