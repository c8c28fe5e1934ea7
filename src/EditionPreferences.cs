/*
 * Keeps two startup choices as JSON, passed through Protect, in a file under
 * DeviceIdentity.Folder. Read turns any failure or null result into both flags false.
 */
using System.IO;
using System.Text.Json;
namespace Melronex.Browser;
/// <summary>エディション選択</summary>
/// <param name="SkipStartup">スタートアップを表示しない</param>
/// <param name="Paid">有料版を既定に使う</param>
public sealed record EditionPreferences(bool SkipStartup = false, bool Paid = false)
{
    private static string FileName =>
        Path.Combine(DeviceIdentity.Folder, "edition-choice.bin");
    public static EditionPreferences Read()
    {
        try
        {
            return JsonSerializer.Deserialize<EditionPreferences>(
                Protect.Read(FileName)) ?? new(false, false);
        }
        catch
        {
            return new(false, false);
        }
    }
    public void Save()
    {
        // Save creates the folder first because writing into a missing directory would fail, and
        // unlike Read it lets write errors reach the caller.
        Directory.CreateDirectory(DeviceIdentity.Folder);
        Protect.Write(FileName, JsonSerializer.SerializeToUtf8Bytes(this));
    }
}
