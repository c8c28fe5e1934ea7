/*
 * Exports a thread's Markdown with its generated attachments and images copied into one sibling
 * folder, and rewrites each reference as a relative link. Files are handled first.
 * WriteImagesToFolder then uses the same folder and the same lazy-creation callback. The result
 * goes either to the caller's commit or to an atomic write.
 */
using System.IO;

namespace Melronex.Browser;

public static class ThreadAttachmentExport
{
    /// <summary>
    /// Swaps each melronex-file: link for a copy in one folder beside the .md. The random suffix
    /// avoids clashing with an existing folder. The folder is created only when something is
    /// copied, and it is deleted if anything fails.
    /// </summary>
    public static void Write(string path,string markdown,IReadOnlyList<ThreadMarkdownImage> images,IReadOnlyList<ThreadAttachment> files,GeneratedFileCache cache,Action<string>? commit=null)
    {
        var target=Path.GetFullPath(path); if(!target.EndsWith(".md",StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Markdown形式（.md）を指定してください。");
        var stem=Path.GetFileNameWithoutExtension(target); var folderName=stem+"_attachments_"+Guid.NewGuid().ToString("N")[..8]; var folder=Path.Combine(Path.GetDirectoryName(target)!,folderName);
        var created=false;
        try
        {
            // Counts only copied files, so names run file-001, file-002 with no gaps for files
            // that could not be fetched.
            var index=0;
            foreach(var file in files)
            {
                if(!Guid.TryParse(file.Id,out _)) throw new InvalidDataException();
                var href="melronex-file:"+file.Id;
                var markdownHref="("+href+")";
                // Only the parenthesized link form is rewritten. Any other occurrence that remains
                // makes the check after the loop throw.
                if(markdown.Contains(markdownHref,StringComparison.Ordinal))
                {
                    // A missing key, a recorded error or a cache miss becomes a placeholder note
                    // instead of failing the export.
                    var cached=file.Key is null || file.Error is not null?null:cache.Resolve(file.Key);
                    if(cached is null) markdown=markdown.Replace(markdownHref,"（添付ファイルを取得できませんでした）");
                    else
                    {
                        var fileName="file-"+(++index).ToString("D3")+"-"+GeneratedFileCache.SafeName(file.Name);
                        if(!created){ Directory.CreateDirectory(folder); created=true; }
                        // Because overwrite is false, a name clash throws and the catch removes
                        // the folder.
                        File.Copy(cached,Path.Combine(folder,fileName),false);
                        markdown=markdown.Replace(markdownHref,"("+Uri.EscapeDataString(folderName)+"/"+Uri.EscapeDataString(fileName)+")");
                    }
                }
            }
            if(markdown.Contains("melronex-file:",StringComparison.Ordinal)) throw new InvalidDataException("Missing attachment metadata");
            // The lambda sets the same created flag, so the catch also removes a folder that was
            // created only for images.
            markdown=ThreadMarkdownExport.WriteImagesToFolder(markdown,images,folder,folderName,()=>{if(!created){Directory.CreateDirectory(folder);created=true;}});
            if(commit is null) ThreadMarkdownExport.Write(target,markdown); else commit(markdown);
        }
        catch { if(created) Directory.Delete(folder,true); throw; }
    }
}
