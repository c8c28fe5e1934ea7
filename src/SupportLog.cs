/*
 * Appends diagnostic events as JSON lines to files named by day and session, and keeps the log
 * folder within size and age limits. Write builds each entry under a lock, picks or rotates the
 * active file, runs Cleanup to make room, then appends. A failure is stored in LastFailure instead
 * of thrown, and StatusChanged fires after every attempt. SafeUrl and Fingerprint reduce URLs and
 * text before they are logged.
 */
using System.Reflection;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace Melronex.Browser;

public sealed class SupportLog(string folder, long fileLimit=2097152, long totalLimit=104857600)
{
    public static SupportLog Current { get; } = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melronex", "Browser", "Logs"));
    /// <summary>
    /// AsyncLocal makes the login attempt id flow with the current async context, so concurrent
    /// flows each stamp their own id on entries.
    /// </summary>
    private static readonly AsyncLocal<string?> loginAttempt=new();
    public static string? LoginAttemptId { get=>loginAttempt.Value; set=>loginAttempt.Value=value; }
    private readonly object gate=new(); private string activeFile=""; private string day=""; private int part;
    public event Action? StatusChanged;
    public string? LastFailure { get; private set; }
    public string Folder { get; } = folder;
    public string SessionId { get; } = Guid.NewGuid().ToString("N");

    public void Write(string eventName, string level="Information", string? window=null, string? url=null, object? detail=null, Exception? exception=null)
    {
        lock(gate) try
        {
            Directory.CreateDirectory(Folder); var now=DateTimeOffset.Now;
            // Exceptions are reduced to type, HResult and at most 20 method names, and the message
            // is not written.
            var entry=JsonSerializer.Serialize(new { ts=now, level, @event=eventName, session=SessionId, attempt=LoginAttemptId, pid=Environment.ProcessId,
                window, url=SafeUrl(url), detail, exception=exception is null?null:new { type=exception.GetType().FullName, hr=exception.HResult, stack=new StackTrace(exception,false).GetFrames()?.Take(20).Select(f=>f.GetMethod()).Select(m=>$"{m?.DeclaringType?.FullName}.{m?.Name}").ToArray() } })+"\n";
            var bytes=Encoding.UTF8.GetByteCount(entry);
            // A new file starts when the date changes, no file exists yet, or the entry would push
            // the file past fileLimit. part is never reset, so names stay unique within the
            // instance.
            if(activeFile is null || day!=now.ToString("yyyyMMdd",CultureInfo.InvariantCulture) || !File.Exists(activeFile) || new FileInfo(activeFile).Length+bytes>fileLimit)
            { day=now.ToString("yyyyMMdd",CultureInfo.InvariantCulture); activeFile=Path.Combine(Folder,$"browser-{day}-{SessionId}-{part++:D4}.jsonl"); }
            // Cleanup runs after the new name is chosen, so the file about to receive the entry is
            // never deleted.
            Cleanup(bytes); File.AppendAllText(activeFile,entry,new UTF8Encoding(false)); LastFailure=null;
        }
        catch(Exception ex) { LastFailure=ex.GetType().Name; }
        // Raised outside the lock, and a throwing handler cannot break logging.
        try { StatusChanged?.Invoke(); } catch(Exception) { }
    }

    private void Cleanup(int incoming)
    {
        // Only names matching this session-id pattern are counted or deleted. The list runs oldest
        // first, so the oldest files go first when the folder is over totalLimit.
        var files=new DirectoryInfo(Folder).GetFiles("browser-*.jsonl").Where(f=>Regex.IsMatch(f.Name,@"^browser-\d{8}-[a-f0-9]{32}-\d{4,}\.jsonl$")).OrderBy(f=>f.LastWriteTimeUtc).ToList();
        long size=files.Sum(f=>f.Length);
        foreach(var file in files) if(file.FullName!=activeFile && (file.LastWriteTimeUtc<DateTime.UtcNow.AddDays(-30) || size+incoming>totalLimit)) try
        {
            var len=file.Length; file.Delete(); size-=len;
        }
        catch(IOException) { } catch(UnauthorizedAccessException) { }
    }

    static readonly byte[] HashKey=RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// The key is random per process, so equal text gives equal fingerprints only within one run.
    /// </summary>
    public static string Fingerprint(string text)=>Convert.ToHexString(HMACSHA256.HashData(HashKey,Encoding.UTF8.GetBytes(text.Replace("\r\n","\n").Trim())));
    public static string? SafeUrl(string? url)
    {
        if(url is null) return null; if(!Uri.TryCreate(url,UriKind.Absolute,out var uri) || uri.Scheme!="http" && uri.Scheme!="https") return "[unsupported]";
        return new UriBuilder(uri){UserName="",Password="",Query="",Fragment=""}.Uri.AbsoluteUri;
    }
}
