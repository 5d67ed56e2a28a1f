using System.Reflection;

namespace SwAssistant.Host;

/// <summary>This build's version, and whether it is a development build.</summary>
public static class BuildInfo
{
    public static string Version { get; } = typeof(BuildInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>A Debug build is a development build.</summary>
    public static bool Dev =>
        typeof(BuildInfo).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration == "Debug";
}
