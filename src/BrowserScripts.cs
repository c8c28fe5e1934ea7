using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Melronex.Browser;

public static class BrowserScripts
{
    public static string ReadText(string name)
    {
        // Resource names use dots for folders, so "Llm/x.js" becomes "Melronex.Browser.Llm.x.js".
        string resource = "Melronex.Browser." + name.Replace('/', '.').Replace('\\', '.');
        using Stream stream = typeof(BrowserScripts).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException("Embedded browser script not found: " + name);
        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }

    public static string PromptRuntime()
    {
        using var manifest = JsonDocument.Parse(ReadText("Llm/prompt-manifest.json"));
        string[] files = manifest.RootElement.GetProperty("scripts").EnumerateArray()
            .Select(item => ReadText("Llm/" + item.GetString()))
            .ToArray();
        // Files run in manifest order inside one function scope, sharing melronex without adding
        // page globals.
        return "(() => {\nconst melronex = {};\n" + string.Join("\n", files) + "\n})();";
    }

    public static string HistoryInsert()
    {
        // HistoryInsert.js follows return, so it must be one expression, and the whole script
        // evaluates to it.
        return "(() => {\nconst melronex = {};\n" + HistoryScripts() + "\nreturn " + ReadText("Llm/Common/HistoryInsert.js") + ";\n})();";
    }

    /// <summary>
    /// The AI hand-off runs on the same chat input helpers as the history transfer. The whole script
    /// evaluates to AiHandoff.js's function, which MainWindow.WriteJson calls with the request; the
    /// parentheses keep the comments in front of it from ending the return.
    /// </summary>
    public static string AiHandoff =>
        "(() => {\nconst melronex = {};\n" + HistoryScripts() + "\nreturn (\n" + ReadText("Llm/Common/AiHandoff.js") + "\n);\n})()";

    // The chat input helpers that prompt-manifest.json lists for the history transfer, in order.
    private static string HistoryScripts()
    {
        using var manifest = JsonDocument.Parse(ReadText("Llm/prompt-manifest.json"));
        return string.Join("\n", manifest.RootElement.GetProperty("historyScripts").EnumerateArray()
            .Select(item => ReadText("Llm/" + item.GetString())));
    }
}
