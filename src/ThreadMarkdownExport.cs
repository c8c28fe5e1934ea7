/*
 * Turns captured conversation turns into a Markdown document and saves it, optionally with PNG
 * images extracted into a sibling folder. Render builds the text from the turns.
 * WriteImagesToFolder swaps melronex-image references in that text for saved PNG files. Write
 * replaces the target through a temporary file, so a partial document never takes its place.
 */
using System.IO;
using System.Text;

namespace Melronex.Browser;

/// <summary>
/// When Role is "user" or "assistant", Render prints Answer alone under a speaker heading. Any
/// other value, including null, prints Question and Answer as a numbered pair.
/// </summary>
public sealed record ThreadMarkdownTurn(string Question,string Answer,string? Role=null);

public sealed record ThreadMarkdownImage(string Id,string? Data,bool Error=false,string? Html=null,int Width=0,int Height=0,string? ErrorCode=null,string? ResourceUrl=null);

public static class ThreadMarkdownExport
{
    public static string Render(string provider,string title,string url,IReadOnlyList<ThreadMarkdownTurn> turns,bool rangeComplete)
    {
        // Header values are collapsed to one line, so a newline cannot start a new Markdown block.
        string Line(string value)=>value.ReplaceLineEndings(" ").Trim();
        if(!rangeComplete) throw new InvalidOperationException("指定範囲の連続した取得を確認できないため出力しません。");
        if(turns.Count==0) throw new InvalidOperationException("会話がありません。");
        var body=new StringBuilder();
        body.Append("# ").AppendLine(Line(title).Replace("#","\\#"));
        body.Append("\n生成AI: ").AppendLine(Line(provider));
        // Only absolute https URLs are shown, without query or fragment. The > character is
        // percent-escaped because the URL sits inside <...>.
        if(Uri.TryCreate(url,UriKind.Absolute,out var safeUrl) && safeUrl.Scheme=="https") body.Append("\nURL: <").Append(new UriBuilder(safeUrl){Query="",Fragment=""}.Uri.AbsoluteUri.Replace(">","%3E")).AppendLine(">");
        body.Append("\n出力日時: ").AppendLine(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
        body.Append("\n会話数: ").AppendLine(turns.Count.ToString());
        body.AppendLine("\n取得範囲: 出力操作時に表示していた最初の会話から最新まで（古い順）。スレッド全体を対象とした出力ではありません。");
        body.AppendLine("\n取得できた図・画像・生成された添付ファイルは隣接する1つの添付フォルダーへまとめて保存しています。MDと添付フォルダーを一緒に保管してください。別の回答分岐、サイトが読み込まなかった内容、取得できなかった添付ファイルは含まれない場合があります。");
        // Headings number turns by list position, so numbers stay consistent even when both
        // section styles are mixed.
        for(var i=0;i<turns.Count;i++) if(turns[i].Role is "user" or "assistant")
        {
            body.Append("\n---\n\n## ").Append(i+1).Append(". ").AppendLine(turns[i].Role=="user"?"あなた\n":"Muse\n");
            body.AppendLine(turns[i].Answer.ReplaceLineEndings("\n").Trim());
        }
        else
        {
            body.Append("\n---\n\n## ").Append(i+1).AppendLine(". 質問\n");
            body.AppendLine(turns[i].Question.ReplaceLineEndings("\n").Trim());
            body.Append("\n## ").Append(i+1).AppendLine(". 回答\n");
            body.AppendLine(string.IsNullOrWhiteSpace(turns[i].Answer)?"（回答なし、または取得できませんでした）":turns[i].Answer.ReplaceLineEndings("\n").Trim());
        }
        // AppendLine uses the platform newline, so the whole text is normalized to LF here.
        return body.ToString().ReplaceLineEndings("\n");
    }
    public static void Write(string path,string markdown)
    {
        var target=Path.GetFullPath(path);
        if(!target.EndsWith(".md",StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Markdown形式（.md）を指定してください。");
        // The temporary file sits beside the target, so the move stays on one volume. CreateNew
        // refuses to reuse an existing file.
        var temporary=target+"."+Guid.NewGuid().ToString("N")+".tmp";
        try
        {
            // The text is written without a BOM and flushed to disk before the move replaces the
            // target.
            using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){var bytes=new UTF8Encoding(false).GetBytes(markdown);stream.Write(bytes);stream.Flush(true);}
            File.Move(temporary,target,true);
        }
        finally { if(File.Exists(temporary)) File.Delete(temporary); }
    }
    public static void WriteWithImages(string path,string markdown,IReadOnlyList<ThreadMarkdownImage> images,Action<string>? commit=null)
    {
        var target=Path.GetFullPath(path); if(!target.EndsWith(".md",StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Markdown形式（.md）を指定してください。");
        var stem=Path.GetFileNameWithoutExtension(target); var folderName=stem+"_attachments_"+Guid.NewGuid().ToString("N")[..8]; var folder=Path.Combine(Path.GetDirectoryName(target)!,folderName);
        var createdFolder=false;
        try
        {
            markdown=WriteImagesToFolder(markdown,images,folder,folderName,()=>{if(!createdFolder){Directory.CreateDirectory(folder);createdFolder=true;}});
            if(commit is null) Write(target,markdown); else commit(markdown);
        }
        catch { if(createdFolder) Directory.Delete(folder,true); throw; }
    }
    internal static string WriteImagesToFolder(string markdown,IReadOnlyList<ThreadMarkdownImage> images,string folder,string folderName,Action ensureFolder)
    {
        var index=0;
        foreach(var image in images)
        {
            // Ids must be hyphenated GUIDs, so the reference built below cannot contain other
            // text.
            if(!Guid.TryParseExact(image.Id,"D",out _)) throw new InvalidDataException("画像の識別子が不正です。");
            var reference="![図・画像](melronex-image:"+image.Id+")";
            // Images the text does not reference are skipped without writing a file or using up a
            // number.
            if(!markdown.Contains(reference,StringComparison.Ordinal)) continue;
            if(image.Error || image.Data is null) { markdown=markdown.Replace(reference,"**（この図・画像を取得できませんでした）**"); continue; }
            var bytes=Convert.FromBase64String(image.Data);
            // Data over 18,000,000 bytes, shorter than 8 bytes or lacking the PNG signature is
            // rejected before this image is written.
            if(bytes.Length>18000000 || bytes.Length<8 || !bytes.AsSpan(0,8).SequenceEqual(new byte[]{137,80,78,71,13,10,26,10})) throw new InvalidDataException("PNG画像が不正です。");
            // The folder is created just before the first image file, so an export with no saved
            // images leaves no folder.
            ensureFolder();
            var fileName="figure-"+(++index).ToString("D3")+".png";
            File.WriteAllBytes(Path.Combine(folder,fileName),bytes);
            markdown=markdown.Replace(reference,"![図・画像]("+Uri.EscapeDataString(folderName)+"/"+fileName+")");
        }
        // A leftover reference means an image was referenced but not supplied. The export then
        // fails, and the caller's catch deletes the folder.
        if(markdown.Contains("melronex-image:",StringComparison.Ordinal)) throw new InvalidDataException("保存対象の画像が不足しています。");
        return markdown;
    }
}
