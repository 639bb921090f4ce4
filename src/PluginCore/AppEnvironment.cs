/*
 * Declares the application environments; Production comes first, so it is the default value.
 */
namespace SelleLix.PluginCore;

public enum AppEnvironment { Production, Staging, Local, Dev }
