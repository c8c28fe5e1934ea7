/*
 * Wraps Windows DPAPI to protect and unprotect byte arrays, and writes protected bytes to disk
 * through a uniquely named temp file that replaces the target. Transform copies the managed bytes
 * into unmanaged memory, calls the API, copies the output back and frees both buffers.
 */
using System.IO;
using System.Runtime.InteropServices;
namespace Melronex.Browser;
public static class Protect
{
    /// <summary>
    /// Mirrors the native DATA_BLOB layout: a length followed by a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Blob { public int Length; public nint Data; }

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptProtectData(ref Blob input, string? description, nint entropy, nint reserved, nint prompt, int flags, out Blob output);
    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob input, nint description, nint entropy, nint reserved, nint prompt, int flags, out Blob output);
    [DllImport("kernel32.dll")] private static extern nint LocalFree(nint pointer);

    private static byte[] Transform(byte[] bytes, bool encrypt)
    {
        var input = new Blob { Length = bytes.Length, Data = Marshal.AllocHGlobal(bytes.Length) };
        Blob output = default;
        try
        {
            Marshal.Copy(bytes, 0, input.Data, bytes.Length);
            if (!(encrypt
                ? CryptProtectData(ref input, null, 0, 0, 0, 1, out output)
                : CryptUnprotectData(ref input, 0, 0, 0, 0, 1, out output)))
                throw new IOException("保存済みの利用資格を保護・復号できません。");
            var result = new byte[output.Length];
            Marshal.Copy(output.Data, result, 0, result.Length);
            return result;
        }
        finally
        {
            // Each buffer is freed by the allocator that made it: AllocHGlobal for the input, and
            // LocalFree for the output that the API allocated.
            Marshal.FreeHGlobal(input.Data);
            if (output.Data != 0) LocalFree(output.Data);
        }
    }
    public static byte[] Read(string path) => Transform(File.ReadAllBytes(path), false);
    public static void Write(string path, byte[] bytes)
    {
        // A GUID suffix keeps concurrent writers off each other's temp file, and CreateNew fails
        // instead of reusing an existing one.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // If encryption throws after the temp file is created, the finally block deletes
                // the empty file.
                var encrypted = Transform(bytes, true);
                // Flush(true) pushes the bytes to disk before the rename makes them visible.
                file.Write(encrypted); file.Flush(true);
            }
            // After a successful move the temp path no longer exists, so the cleanup in finally
            // does nothing.
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
