/*
 * Builds the version text from the informational version without its '+' suffix, falls back to the
 * assembly version, and marks preview builds.
 */
using System.Reflection;

namespace MasterNote.Desktop;

// 人間が読む版情報。
public static class AppVersion
{
    public static string Number=>typeof(AppVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? typeof(AppVersion).Assembly.GetName().Version?.ToString()
        ?? "不明";
    public static string Display=>$"v{Number}{(Number.Contains("preview",StringComparison.Ordinal)?"（検証版）":"")}";
}
