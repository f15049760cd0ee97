using System.Reflection;

namespace TextExpander.App.Services;

/// <summary>
/// The sync server's address and its publishable (anon) key, read from assembly metadata.
/// Empty when the build has none: cloud sync is simply off. Both values are meant to be public.
/// </summary>
internal static class SyncConfig
{
    private static string Metadata(string key) =>
        typeof(SyncConfig).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value ?? "";

    /// <summary>Where the server lives. Empty → sync off.</summary>
    public static string ServerUrl { get; } = Metadata("SupabaseUrl");

    /// <summary>The project's anon key — public by design.</summary>
    public static string AnonKey { get; } = Metadata("SupabaseAnonKey");

    /// <summary>The web editor's address; empty when the build has none.</summary>
    public static string WebAppUrl { get; } = Metadata("WebAppUrl");

    /// <summary>Both are set.</summary>
    public static bool Configured => ServerUrl.Length > 0 && AnonKey.Length > 0;
}
