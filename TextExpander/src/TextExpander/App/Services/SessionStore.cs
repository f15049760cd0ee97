using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.DataProtection;
using Windows.Storage.Streams;
using TextExpander.Core.Sync;

namespace TextExpander.App.Services;

/// <summary>
/// The sync session (account, access token, refresh token), kept on disk with DPAPI so it's
/// only ever this Windows account's.
/// </summary>
internal static class SessionStore
{
    private static string FilePath => Path.Combine(Path.GetDirectoryName(AppInfo.DataFilePath)!, "sync-session.dat");

    /// <summary>The saved sign-in, or null when there isn't one (or it can't be opened).</summary>
    public static async Task<SyncSession?> LoadAsync()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var protector = new DataProtectionProvider();
            var clear = await protector.UnprotectAsync((await File.ReadAllBytesAsync(FilePath)).AsBuffer());
            return JsonSerializer.Deserialize(clear.ToArray(), SessionJson.Default.SyncSession);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or System.Runtime.InteropServices.COMException)
        {
            return null;
        }
    }

    public static async Task SaveAsync(SyncSession session)
    {
        var clear = JsonSerializer.SerializeToUtf8Bytes(session, SessionJson.Default.SyncSession);
        var protected_ = await new DataProtectionProvider("LOCAL=user").ProtectAsync(clear.AsBuffer());
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        await File.WriteAllBytesAsync(FilePath, protected_.ToArray());
    }

    public static void Delete()
    {
        try { File.Delete(FilePath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
