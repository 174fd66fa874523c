/*
 * Reads the entry assembly's informational version up to the first '+', or else its three-part
 * version, or else "unknown".
 */
using System.Reflection;

namespace ArchiveTools.Shared.Infrastructure;

public static class AppVersion
{
    public static string Current { get; } =
        Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "unknown";
}
