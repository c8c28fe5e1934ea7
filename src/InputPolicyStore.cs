/*
 * Keeps the input policy carried by a signed license envelope. Restore loads it from a cached
 * file, and Accept takes a fresh envelope and writes it to that file. Callers supply byte read and
 * write delegates and a verify delegate that yields claims. Freeze blocks both Restore and Accept
 * until BeginStartup. While Failed is set, Effective returns a fixed fallback policy instead of
 * Current.
 */
using System.IO;
using System.Text.Json;

namespace Melronex.Browser;

public sealed class InputPolicyStore
{
    private readonly Func<string, byte[]> read; private readonly Action<string, byte[]> write;
    public InputPolicyStore(Func<string, byte[]> read, Action<string, byte[]> write) { this.read = read; this.write = write; }
    public InputPolicy? Current { get; private set; } public bool Failed { get; private set; } public bool Frozen { get; private set; }
    public void Freeze() => Frozen = true;
    public void BeginStartup() => Frozen = false;
    public InputPolicy Effective => Failed ? new InputPolicy(int.MaxValue, true, true) : Current!;
    public void Restore(string file, Func<SignedLicense, LicenseClaims> verify)
    {
        // A missing file leaves Current and Failed unchanged.
        if (Frozen || !File.Exists(file)) return;
        // Any failure here, including size, parse, verify, validation or rollback, sets Failed and
        // keeps the previous Current.
        try
        {
            // The length is checked before the bytes are read, so oversized files are never
            // loaded.
            if (new FileInfo(file).Length > 64 * 1024) throw new InvalidDataException("Policy cache too large");
            var envelope = JsonSerializer.Deserialize<SignedLicense>(read(file)) ?? throw new InvalidDataException();
            var projection = verify(envelope).InputPolicy ?? throw new InvalidDataException();
            projection.Validate();
            if (!InputPolicy.CanReplace(Current, projection)) throw new InvalidDataException("Policy rollback rejected");
            Current = projection; Failed = false;
        }
        catch { Failed = true; }
    }
    public void Accept(string file, SignedLicense envelope, Func<SignedLicense, LicenseClaims> verify)
    {
        if (Frozen) return;
        // An envelope without a policy is ignored, and state stays as it was.
        var projection = verify(envelope).InputPolicy; if (projection is null) return;
        projection.Validate();
        // Validation and rollback errors propagate without setting Failed.
        if (!InputPolicy.CanReplace(Current, projection)) throw new InvalidDataException("Policy rollback rejected");
        // A write failure sets Failed and rethrows, so Current is not replaced.
        try { Directory.CreateDirectory(Path.GetDirectoryName(file)!); write(file, JsonSerializer.SerializeToUtf8Bytes(envelope)); }
        catch { Failed = true; throw; }
        Current = projection; Failed = false;
    }
}
