/*
 * Builds a per-user device identity from the machine's system product UUID (read through WMI), the
 * current Windows user SID and a P-256 ECDSA key kept under local application data. Load gets the
 * SID first, then the UUID, then LoadKey, which uses a named mutex per SID so that processes of
 * the same user create or read one shared key file. The key bytes pass through Protect on the way
 * to and from disk, so the file holds DPAPI-protected PKCS#8 rather than raw key material. The
 * caller owns the returned instance and disposes it to release the key.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
namespace Melronex.Browser;

public sealed class DeviceIdentity : IDisposable
{
    public string HardwareUuid { get; }
    public string WindowsUserSid { get; }
    public ECDsa Key { get; }
    /// <summary>
    /// The PEM text is normalized to LF line endings, so the same key always yields the same
    /// string.
    /// </summary>
    public string PublicKey => Key.ExportSubjectPublicKeyInfoPem().Replace("\r\n", "\n");
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melronex", "Browser", "License");
    private DeviceIdentity(string hardware, string sid, ECDsa key) { HardwareUuid = hardware; WindowsUserSid = sid; Key = key; }
    public static DeviceIdentity Load()
    {
        var sid = WindowsIdentity.GetCurrent().User?.Value ?? throw new IOException("Windows SIDを取得できません。");
        return LoadKey(ReadHardwareUuid(), sid);
    }
    public static string ReadHardwareUuid()
    {
        dynamic locator = Activator.CreateInstance(Type.GetTypeFromProgID("WbemScripting.SWbemLocator")!)!;
        string? value = null;
        try
        {
            dynamic services = locator.ConnectServer(".", "root\\cimv2");
            // Only the first row returned by the query is used.
            foreach (dynamic item in services.ExecQuery("SELECT UUID FROM Win32_ComputerSystemProduct")) { value = (string)item.UUID; break; }
        }
        finally { Marshal.FinalReleaseComObject(locator); }
        // Besides unparsable text, this rejects the all-zero and all-'f' UUIDs, which do not
        // identify a single machine.
        if (!Guid.TryParse(value, out var uuid) || uuid == Guid.Empty || uuid.ToString("N") == new string('f', 32))
            throw new IOException("有効なシステムUUIDを取得できません。");
        // Returns the canonical hyphenated form, e.g. 8-4-4-4-12 lowercase hex digits.
        return uuid.ToString("D");
    }
    private static DeviceIdentity LoadKey(string uuid, string sid)
    {
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, "device-key.bin");
        // The Local\ prefix scopes the mutex to the session, and the SID suffix keeps different
        // users from waiting on each other.
        using var mutex = new Mutex(false, @"Local\MelronexLicenseKey-" + sid);
        var owned = false;
        try
        {
            try { owned = mutex.WaitOne(TimeSpan.FromSeconds(15)); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned) throw new IOException("端末鍵の読み込みが混雑しています。");
            var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // With an existing file the fresh random key is overwritten by the stored one;
            // otherwise that new key is persisted and becomes the device key.
            if (File.Exists(path)) key.ImportPkcs8PrivateKey(Protect.Read(path), out _);
            else Protect.Write(path, key.ExportPkcs8PrivateKey());
            return new DeviceIdentity(uuid, sid, key);
        }
        finally { if (owned) mutex.ReleaseMutex(); }
    }
    public void Dispose() => Key.Dispose();
}
