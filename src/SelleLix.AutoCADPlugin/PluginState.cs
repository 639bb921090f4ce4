/*
 * Holds a 12-hex-digit session id set once, and a settable host version.
 */
using System;

namespace SelleLix.AutoCADPlugin
{
    public static class PluginState
    {
        public static readonly string SessionId = Guid.NewGuid().ToString("N").Substring(0, 12);
        public static string HostAcadVersion = "";
    }
}
