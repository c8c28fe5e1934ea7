/*
 * Keeps three protected files in the device folder: the last chosen service, a one-shot service
 * for the next launch, and a saved general session. Writes go through Protect.Write after creating
 * the folder. Reads turn damage into null or false instead of throwing.
 */
using System.Text;
using System.Text.Json;

namespace Melronex.Browser;

/// <summary>前回の利用先と一般的な復元用トークンを端末内に保持する。</summary>
public static class StartupMemory
{
    /// <summary>
    /// Paths are recomputed from DeviceIdentity.Folder on each access.
    /// </summary>
    private static string ChoiceFile => Path.Combine(DeviceIdentity.Folder, "startup-choice.bin");
    private static string SessionFile => Path.Combine(DeviceIdentity.Folder, "general-session.bin");
    private static string PendingFile => Path.Combine(DeviceIdentity.Folder, "next-service.bin");

    public static void SelectNext(string service)
    {
        Directory.CreateDirectory(DeviceIdentity.Folder);
        // The startup window consumes this through TakeNext before anything else on its next load.
        Protect.Write(PendingFile, Encoding.UTF8.GetBytes(service));
    }
    public static string? TakeNext()
    {
        // Each file is read only once. It is deleted even if reading fails, and a damaged file
        // counts as no pending service, so it cannot block every startup.
        if (!File.Exists(PendingFile)) return null;
        try { return Encoding.UTF8.GetString(Protect.Read(PendingFile)); }
        catch { return null; }
        finally { File.Delete(PendingFile); }
    }
    public static string? Previous()
    {
        // An unreadable choice file yields null but is kept, unlike the pending file. Callers then
        // fall back to "general".
        try { return File.Exists(ChoiceFile) ? Encoding.UTF8.GetString(Protect.Read(ChoiceFile)) : null; }
        catch { return null; }
    }
    public static void Remember()
    {
        Directory.CreateDirectory(DeviceIdentity.Folder);
        // Previous therefore returns either a profile Id or "general".
        Protect.Write(ChoiceFile, Encoding.UTF8.GetBytes(ServiceProfiles.Selected?.Id ?? "general"));
    }
    public static void SaveSession(string server, string userId, string token, string name)
    {
        // Site-mode licenses never keep a session. Only the server, user id and token are written.
        if (LicenseRuntime.Current.IsSite) return;
        Directory.CreateDirectory(DeviceIdentity.Folder);
        Protect.Write(SessionFile, JsonSerializer.SerializeToUtf8Bytes(
            new Session(server, userId, token)));
    }
    public static async Task<bool> RestoreGeneralAsync()
    {
        if (!File.Exists(SessionFile)) return false;
        Session? session;
        try { session = JsonSerializer.Deserialize<Session>(Protect.Read(SessionFile)); }
        catch { File.Delete(SessionFile); return false; }
        // A session made for another server is skipped but kept. A damaged file or one the server
        // refuses is deleted.
        if (session == null || session.Server != LicenseRuntime.Current.ServerUrl) return false;
        if (await ServerSync.Current.RestoreSessionAsync(session.Server, session.UserId, session.Token)) return true;
        File.Delete(SessionFile);
        return false;
    }
    private sealed record Session(string Server, string UserId, string Token);
}
