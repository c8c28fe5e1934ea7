using System.IO.Compression;
using Xunit;

namespace Melronex.Browser.Tests;

public class AiWorkspaceTests
{
    /// <summary>
    /// Positional order is id, name, purpose, provider, instruction, format, default flag,
    /// revision. Revision 1 passes Validate and 0 does not.
    /// </summary>
    static AiTemplate Template(string id, string provider = "共通", bool isDefault = false, string purpose = "会話の要約") =>
        new(id, "名前" + id, purpose, provider, "要約してください。", "文章", isDefault, 1);

    [Fact]
    public void TemplatesAreReadWrittenUpsertedAndSelected()
    {
        var root = TestData.NewFolder();
        // Without templates.json the built-in defaults stand, one 共通 default per purpose.
        var defaults = AiWorkspace.Read(root);
        Assert.Equal(AiWorkspace.Purposes.Length, defaults.Count);
        Assert.Equal("builtin-summary", AiWorkspace.Select(defaults, "会話の要約", "ChatGPT Web")!.Id);

        // A new default for the same provider and purpose takes the flag from the earlier one.
        var list = AiWorkspace.Upsert(defaults, Template("a", "ChatGPT Web", true));
        list = AiWorkspace.Upsert(list, Template("b", "ChatGPT Web", true));
        Assert.False(list.Single(t => t.Id == "a").IsDefault);
        // A new Id goes to the end of the list.
        Assert.Equal("b", list[^1].Id);
        AiWorkspace.Write(list, root);
        var read = AiWorkspace.Read(root);
        Assert.Equal(list, read);
        // A provider's own default wins over the 共通 one; other providers get the 共通 default.
        Assert.Equal("b", AiWorkspace.Select(read, "会話の要約", "ChatGPT Web")!.Id);
        Assert.Equal("builtin-summary", AiWorkspace.Select(read, "会話の要約", "Gemini Web")!.Id);
        // A purpose with no template at all gives null, not an exception.
        Assert.Null(AiWorkspace.Select(read, "独自の用途", "Gemini Web"));
        // Upserting the same Id replaces it rather than adding a second entry.
        Assert.Equal(list.Count, AiWorkspace.Upsert(list, Template("a") with { Name = "改名" }).Count);
    }

    [Fact]
    public void InvalidTemplatesAndFilesAreRefused()
    {
        // A template for Muse Web is refused, as are an unknown format and revision 0.
        Assert.Throws<InvalidDataException>(() => AiWorkspace.Validate(Template("x", "Muse Web")));
        Assert.Throws<InvalidDataException>(() => AiWorkspace.Validate(Template("x") with { Format = "画像" }));
        Assert.Throws<InvalidDataException>(() => AiWorkspace.Validate(Template("x") with { Revision = 0 }));
        Assert.Throws<InvalidDataException>(() => AiWorkspace.Upsert([], Template("x") with { Instruction = " " }));
        var root = TestData.NewFolder();
        // Duplicate Ids are refused before anything is written, so templates.json is not created.
        Assert.Throws<InvalidDataException>(() => AiWorkspace.Write([Template("x"), Template("x")], root));
        Assert.False(File.Exists(Path.Combine(root, "templates.json")));
        // A file holding JSON null is refused instead of being read as empty.
        File.WriteAllText(Path.Combine(root, "templates.json"), "null");
        Assert.Throws<InvalidDataException>(() => AiWorkspace.Read(root));
    }

    [Fact]
    public void BuildTagsTheRequestAndExtractTakesOnlyItsResult()
    {
        var request = AiWorkspace.Build(Template("x"), "Gemini Web", "https://gemini.google.com/app/1", "資料本文", "300字以内");
        // The request id is 32 characters and opens the text inside a marker line.
        Assert.Equal(32, request.Id.Length);
        Assert.StartsWith("[MELRONEX AI REQUEST " + request.Id + "]\n要約してください。", request.Text);
        Assert.Contains("300字以内", request.Text);
        Assert.Contains("<source>\n資料本文\n</source>", request.Text);
        Assert.Equal(("Gemini Web", "https://gemini.google.com/app/1"), (request.Provider, request.SourceUrl));

        // Refused: a template made for another provider, a blank source, and a 60,000-character
        // source.
        Assert.Throws<InvalidOperationException>(() => AiWorkspace.Build(Template("x", "ChatGPT Web"), "Gemini Web", "", "資料", ""));
        Assert.Throws<InvalidOperationException>(() => AiWorkspace.Build(Template("x"), "Gemini Web", "", " ", ""));
        Assert.Throws<InvalidOperationException>(() => AiWorkspace.Build(Template("x"), "Gemini Web", "", new string('a', 60_000), ""));

        var id = request.Id;
        // The result between this request's markers comes back without its surrounding line
        // breaks.
        Assert.Equal("結果", AiWorkspace.Extract($"前置き<MELRONEX_RESULT_{id}>\n結果\n</MELRONEX_RESULT_{id}>後書き", id));
        // Another request's markers, or a missing end marker, give the whole trimmed answer.
        Assert.Equal("<MELRONEX_RESULT_other>x</MELRONEX_RESULT_other>", AiWorkspace.Extract(" <MELRONEX_RESULT_other>x</MELRONEX_RESULT_other> ", id));
        Assert.Equal($"<MELRONEX_RESULT_{id}>x", AiWorkspace.Extract($"<MELRONEX_RESULT_{id}>x", id));
    }

    [Fact]
    public void WorkspaceRequestFitsEveryCapturedProvider()
    {
        // SendSelectedAsync builds its request with AiWorkspace.Build from the page's provider name
        // and, when generating, a template made for that provider; ② finds the turn by request.Id.
        foreach (var url in new[] { "https://gemini.google.com/app", "https://mail.google.com/mail/u/0/", "https://chatgpt.com/", "https://copilot.microsoft.com/" })
        {
            var provider = CaptureProvider.ForUrl(url)!;
            var generator = new AiTemplate("generator", "プロンプトの作成", "会話の要約", provider.Name, "プロンプトを作成してください。", "文章", false, 1);
            foreach (var template in new[] { generator, AiWorkspace.Defaults()[0] })
            {
                var request = AiWorkspace.Build(template, provider.Name, url, "用途：報告書", "");
                Assert.Contains(request.Id, request.Text);
                Assert.Contains("用途：報告書", request.Text);
                Assert.Same(template, request.Template);
            }
        }
    }

    [Fact]
    public void HandoffScriptCarriesTheChatInputHelpers()
    {
        // ① hands the request to this script; it needs the shared editor helpers ahead of its
        // function, and it must only write (nothing in it presses send).
        var script = BrowserScripts.AiHandoff;
        Assert.Contains("melronex.write = ", script);
        // The tail from the last "\nreturn (\n" is the handoff function, and the helpers stand
        // before it.
        var handoff = script[script.LastIndexOf("\nreturn (\n", StringComparison.Ordinal)..];
        Assert.Contains("window.__melronexAiRequestId", handoff);
        Assert.DoesNotContain(".click()", handoff);
        Assert.EndsWith("\n);\n})()", script);
    }

    [Fact]
    public void CodeBlocksKeepLanguageAndBody()
    {
        // Line breaks may be CRLF and spaces may follow a closing fence. A blank line before the
        // fence is dropped, and a fence never closed gives no block.
        var blocks = AiWorkspace.CodeBlocks("説明\r\n```python\r\nprint(1)\r\n\r\n```\r\n文\n```\nx = 1\n```  \n``` 閉じていない");
        Assert.Equal([("python", "print(1)"), ("", "x = 1")], blocks);
        // Backticks inside a line do not open a block.
        Assert.Empty(AiWorkspace.CodeBlocks("文中の ```js\ncode``` は対象外"));
    }

    [Fact]
    public void CsvParsesQuotesAndLineBreaksAndRefusesBrokenInput()
    {
        // Quoted fields may hold commas, doubled quotes and line breaks. A final newline adds no
        // row.
        Assert.Equal([["a", "b,c"], ["d\"e", "f\ng"]], AiWorkspace.ParseCsv("a,\"b,c\"\r\n\"d\"\"e\",\"f\ng\"\n"));
        // A lone CR also ends a row, and empty fields stay as "".
        Assert.Equal([["a", ""], ["", "b"]], AiWorkspace.ParseCsv("a,\r,b"));
        // Refused: empty input, an unclosed quote, a quote inside an unquoted field, text after a
        // closing quote, and rows of different width.
        foreach (var broken in new[] { "", "a,\"b", "a\"b,c", "\"a\"b,c", "a,b\nc" })
            Assert.Throws<InvalidDataException>(() => AiWorkspace.ParseCsv(broken));
        // Csv quotes every field, and its output parses back to the same rows.
        string[][] rows = [["列1", "a\"b"], ["x,y", "改\n行"]];
        var csv = AiWorkspace.Csv(rows);
        Assert.Equal("\"列1\",\"a\"\"b\"\r\n\"x,y\",\"改\n行\"", csv);
        Assert.Equal(rows, AiWorkspace.ParseCsv(csv));
    }

    [Fact]
    public void ParseTableReadsCsvBlocksMarkdownAndTabs()
    {
        Assert.Equal([["a", "b"], ["1", "2"]], AiWorkspace.ParseTable("| a | b |\n|---|:---:|\n| 1 | 2 |"));
        Assert.Equal([["a|b", "c"]], AiWorkspace.ParseTable("| a\\|b | c |\n| --- | --- |"));
        // A csv block wins over a Markdown table around it.
        Assert.Equal([["x", "y"]], AiWorkspace.ParseTable("| a |\n|---|\n```CSV\nx,y\n```"));
        Assert.Equal([["a", "b"], ["1", "2"]], AiWorkspace.ParseTable("a\tb\n1\t2"));
        // One plain line with a comma reads as CSV.
        Assert.Equal([["a", "b"]], AiWorkspace.ParseTable("a,b"));
        // Rows shorter than the header are refused, for Markdown and tabs alike.
        Assert.Throws<InvalidDataException>(() => AiWorkspace.ParseTable("| a | b |\n|---|---|\n| 1 |"));
        Assert.Throws<InvalidDataException>(() => AiWorkspace.ParseTable("a\tb\n1"));
    }

    [Fact]
    public void TryTableReportsInsteadOfThrowing()
    {
        Assert.True(AiWorkspace.TryTable("```csv\n見出し,値\nA,1\n```", out var rows));
        Assert.Equal([["見出し", "値"], ["A", "1"]], rows);
        // On failure rows is empty, not null.
        Assert.False(AiWorkspace.TryTable("表ではない \"文章\"", out rows));
        Assert.Empty(rows);
    }

    [Fact]
    public void WriteArtifactWritesHeadingTableAndCode()
    {
        var path = Path.Combine(TestData.NewFolder(), "結果.docx");
        WordHistoryExport.WriteArtifact(path, "報告書作成", "ChatGPT Web", "# 結論\n\n| 項目 | 値 |\n| --- | --- |\n| A | 1 |\n\n```python\nprint('x')\n```");
        using var zip = ZipFile.OpenRead(path);
        Assert.NotNull(zip.GetEntry("[Content_Types].xml"));
        Assert.NotNull(zip.GetEntry("word/styles.xml"));
        using var reader = new StreamReader(zip.GetEntry("word/document.xml")!.Open());
        var document = reader.ReadToEnd();
        // The space before "/>" is normalized, because the writer may leave it out.
        Assert.Contains("<w:pStyle w:val=\"Title\" />", document.Replace("\"/>", "\" />"));
        Assert.Matches("Heading2\" ?/>.*結論", document);
        Assert.Contains("<w:tbl>", document);
        Assert.Matches("TableHeader\" ?/>.*項目", document);
        Assert.Matches("Code\" ?/>.*print\\('x'\\)", document);
        // The parts keep the Open XML schema's child order and required values, which Word checks.
        Assert.Matches("<w:top [^>]*/><w:start .*<w:shd w:val=\"clear\"", document);
        using var styles = new StreamReader(zip.GetEntry("word/styles.xml")!.Open());
        Assert.Matches("<pPr><widowControl />.*Heading1.*?pPr><(\\w+:)?keepNext />.*?rPr><(\\w+:)?b />", styles.ReadToEnd());
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path)!, "*.tmp"));
        // A .md path throws ArgumentException.
        Assert.Throws<ArgumentException>(() => WordHistoryExport.WriteArtifact(Path.ChangeExtension(path, ".md"), "t", "p", "x"));
    }
}
