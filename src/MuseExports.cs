/*
 * Groups Muse records into one session per page and writes a session as a Word export, copying
 * local attachments into a sibling folder. Each turn's markdown gets a heading by role, and
 * WriteWord joins the turns, rewriting relative attachment links through CopyAssets. CopyAssets
 * copies each file once and collects the package links and PNG bytes passed to
 * WordHistoryExport.WriteArtifact. If anything throws, the attachment folder is deleted and the
 * exception rethrown.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Melronex.Browser;

public static class MuseExports
{
    public static string SessionKey(string url)
        => "muse:" + new Uri(url).GetLeftPart(UriPartial.Path).TrimEnd('/');
    public static List<WordHistorySession> Sessions(IEnumerable<MuseRecord> records)
        => records.Where(r => MuseHistory.IsMuse(r.Url)).GroupBy(r => SessionKey(r.Url))
            .Select(group => new WordHistorySession(group.Key, "Muse Web",
                group.OrderBy(r => r.Sequence).ThenBy(r => r.Id).Select(r =>
                new WordHistoryTurn(new ConversationRecord {
                    Id=r.Id,Provider="Muse Web",CreatedAt=r.CreatedAt,UpdatedAt=r.UpdatedAt,Url=r.Url,
                    SyncServer=r.SyncServer,SyncUserId=r.SyncUserId,
                    Prompt=r.Role=="user"?r.Text:"Muse",Response=r.Response },
                    "## " + (r.Role=="user"?"あなた":"Muse") + "\n\n" + (r.ResponseMarkdown ?? r.Text))).ToArray())).ToList();

    private static string CopyAssets(ConversationRecord record,string markdown,string folder,string folderName,
        Dictionary<string,byte[]> images,HashSet<string> links)
    {
        // The ID must be 32 lowercase hex characters because it becomes part of folder and file
        // names below.
        if (!Regex.IsMatch(record.Id,"^[a-f0-9]{32}$")) throw new InvalidDataException("Invalid Muse message ID");
        // Attachments are resolved under the folder that holds this record's markdown file.
        string root=Path.GetDirectoryName(MuseHistory.MarkdownPath(new MuseRecord{
            Id=record.Id,SyncServer=record.SyncServer,SyncUserId=record.SyncUserId}))!;
        // Matches a markdown link target "](...)" holding no line break or parenthesis; the text
        // outside such matches is kept.
        return Regex.Replace(markdown,@"\]\(([^\r\n()]+)\)",match=>
        {
            string source=Uri.UnescapeDataString(match.Groups[1].Value);
            if (Uri.TryCreate(source,UriKind.Absolute,out _)) return match.Value;
            string[] parts=source.Split('/');
            string prefix=record.Id+"_attachments_";
            // Only "<id>_attachments_0a1b2c3d/pic.png" shapes pass, with exactly eight hex
            // characters after the prefix; any other link is left unchanged.
            if (parts.Length!=2 || !parts[0].StartsWith(prefix,StringComparison.Ordinal)
                || !Regex.IsMatch(parts[0][prefix.Length..],"^[a-f0-9]{8}$")
                || parts.Any(p=>p=="."||p==".."||p.IndexOfAny(Path.GetInvalidFileNameChars())>=0))
                return match.Value;
            string path=Path.Combine(root,parts[0],parts[1]);
            // The whole matched "](...)" is replaced by a note rather than failing the export.
            if (!File.Exists(path)) return "（保存済み添付が見つかりません）";
            // A reparse point at the root, the attachment folder or the file aborts the export.
            if (new[]{root,Path.GetDirectoryName(path),path}.Any(p=>(File.GetAttributes(p!)&FileAttributes.ReparsePoint)!=0))
                throw new InvalidDataException("Attachment link is not supported");
            var info=new FileInfo(path);
            // The copy is named after its attachment folder's suffix too, so files of the same name
            // from two folders stay apart.
            string copied=record.Id+"-"+parts[0][prefix.Length..]+"-"+parts[1]; string destination=Path.Combine(folder,copied);
            string packageLink=Uri.EscapeDataString(folderName)+"/"+Uri.EscapeDataString(copied);
            bool copiedBefore=File.Exists(destination);
            // Limits are 100 MiB per file and 64 distinct links. The 300 MiB total below counts
            // files already copied; a file copied before is not counted again.
            if (info.Length>ServerAttachments.MaximumBytes || links.Count>=64 && !links.Contains(packageLink)) throw new InvalidDataException("Attachment limit");
            // The folder's current size is summed again on each link.
            long total=Directory.Exists(folder)?Directory.EnumerateFiles(folder).Sum(p=>new FileInfo(p).Length):0;
            if (!copiedBefore && total+info.Length>300L*1024*1024) throw new InvalidDataException("Attachment total limit");
            Directory.CreateDirectory(folder);
            // The copiedBefore check skips a second copy when the same attachment is linked twice;
            // overwrite is off.
            if (!copiedBefore) File.Copy(path,destination,false);
            links.Add(packageLink);
            // Only PNG copies have their bytes collected, keyed by the package link.
            if (Path.GetExtension(copied).Equals(".png",StringComparison.OrdinalIgnoreCase))
                images[packageLink]=File.ReadAllBytes(destination);
            return "]("+packageLink+")";
        });
    }
    public static void WriteWord(string path,WordHistorySession session)
    {
        string output=Path.GetFullPath(path);
        // E.g. "chat.x" gets a sibling folder "chat_attachments_3f2a9c1b", taking eight hex
        // characters of a new GUID.
        string folderName=Path.GetFileNameWithoutExtension(output)+"_attachments_"
            +Guid.NewGuid().ToString("N")[..8];
        string folder=Path.Combine(Path.GetDirectoryName(output)!,folderName);
        var images=new Dictionary<string,byte[]>(); var links=new HashSet<string>();
        try
        {
            // Turns are headed "# 発言 1", "# 発言 2" and so on, separated by "---" rules.
            string md=string.Join("\n\n---\n\n",session.Turns.Select((turn,index)=>"# 発言 "+(index+1)+"\n\n"
                +CopyAssets(turn.Record,turn.Markdown,folder,folderName,images,links)));
            WordHistoryExport.WriteArtifact(output,"Muse 会話履歴","Muse Web",md,images,links);
        }
        catch { if (Directory.Exists(folder)) Directory.Delete(folder,true); throw; }
    }
}
