/*
 * Keeps one user-edited prompt in a local text file and wraps questions with it.
 */
using System.IO;
namespace Melronex.Browser;

public static class BrowserPrompt
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Melronex", "Browser", "browser-prompt.txt");

    /// <summary>
    /// Loaded once; a missing or unreadable file gives an empty prompt, which makes Prepare return
    /// null.
    /// </summary>
    public static string Text { get; private set; } = Load();

    private static string Load()
    {
        try { return File.Exists(FilePath) ? File.ReadAllText(FilePath) : ""; }
        catch (IOException) { return ""; }
        catch (UnauthorizedAccessException) { return ""; }
    }

    public static void Save(string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, text);
        // Text changes only after the move succeeds, so a failed save leaves the old prompt in
        // use.
        File.Move(tmp, FilePath, overwrite: true);
        Text = text;
    }

    // 空のときはnullを返す。
    public static ServerSync.PreparedPrompt? Prepare(string question)
    {
        if (string.IsNullOrWhiteSpace(Text)) return null;
        // The trimmed prompt comes first, then a separator line, then the question, which is also
        // passed on its own.
        var wrapper = Text.Trim() + "\n\n--- ユーザーの質問 ---\n";
        return new ServerSync.PreparedPrompt(question, wrapper, wrapper + question, "browser-custom-v1");
    }
}
