namespace SelleLix.PluginCore.Auth;

/// Classification of an incoming HTTP request on the plugin's loopback listener.
public enum CallbackKind
{
    /// Not a sign-in callback. Ignore and keep listening.
    NotOurs,

    /// Provider returned an error. Terminal.
    Error,

    /// Code flow: code + matching state.
    Code,

    /// Legacy token flow.
    LegacyToken,
}
