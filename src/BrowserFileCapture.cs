/*
 * Fetches a file the page offers by clicking its link or button inside an existing WebView2, then
 * redirects the resulting browser download into GeneratedFileCache. The page posts a message with
 * the instance's Nonce and a request id. Message validates it, serializes attempts through a
 * one-slot semaphore, checks the cache and injects a click script. It then waits for Download and
 * State to complete a task with the cache key, and replies to the page with the key or an error
 * code. All attempts of one instance share a 45-second download budget. Dispose unhooks every
 * event and cancels pending waits.
 */
using Microsoft.Web.WebView2.Core;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Melronex.Browser;

/// <summary>既存WebView2の一致する生成ファイルボタンを、接続先起動のブラウザダウンロードで取得する。</summary>
public sealed class BrowserFileCapture:IDisposable{
 /// <summary>
 /// source is the page address at construction. Later stages compare core.Source with it, so
 /// navigating away fails the attempt.
 /// </summary>
 private readonly CoreWebView2 core;private readonly GeneratedFileCache cache;private readonly string source;public string Nonce{get;}
 private readonly SupportLog log;private readonly string mode,captureId=Guid.NewGuid().ToString("N");private readonly SemaphoreSlim queue=new(1);private readonly CancellationTokenSource cancellation=new();
 /// <summary>
 /// Per-attempt state, cleared in Message's finally block. downloadMilliseconds is kept across
 /// attempts and charges the shared budget.
 /// </summary>
 private TaskCompletionSource<string>? download;private CoreWebView2DownloadOperation? operation;private string? expectedName,key,activeId;private bool disposed;private long downloadMilliseconds,activeStarted;
 /// <summary>
 /// These counters reset when an attempt starts and cap logging at 30 responses and 4 page
 /// notifications.
 /// </summary>
 private string stage="idle";private int observedDownloads,responseCount,toastCount;
 public BrowserFileCapture(CoreWebView2 core,GeneratedFileCache cache,string mode="unspecified",SupportLog? log=null){Nonce=Guid.NewGuid().ToString("N");this.core=core;this.cache=cache;source=core.Source;this.log=log?? SupportLog.Current;this.mode=mode is "automatic-save" or "manual-save" or "thread-export" ? mode : "unspecified";core.WebMessageReceived+=Message;core.DownloadStarting+=Download;core.PermissionRequested+=Permission;core.WebResourceResponseReceived+=Response;Trace("GeneratedFileCaptureOpened");}
 /// <summary>
 /// Logging failures are swallowed so they never interrupt a capture. Elapsed time is zero while no
 /// attempt is active.
 /// </summary>
 private void Trace(string name,object? details=null,Exception? exception=null,string level="Information",string? requestId=null){try{log.Write(name,level,null,null,new{CaptureId=captureId,RequestId=requestId??activeId,Mode=mode,Stage=stage,ElapsedMilliseconds=activeStarted==0?0:(long)Stopwatch.GetElapsedTime(activeStarted).TotalMilliseconds,Details=details},exception);}catch{}}
 /// <summary>
 /// Grants repeated automatic downloads only while an attempt waits on the original page, and the
 /// grant is not saved to the profile.
 /// </summary>
 private void Permission(object? sender,CoreWebView2PermissionRequestedEventArgs e){if(!disposed&&download is not null&&core.Source==source&&e.PermissionKind==CoreWebView2PermissionKind.MultipleAutomaticDownloads){e.State=CoreWebView2PermissionState.Allow;e.SavesInProfile=false;e.Handled=true;Trace("GeneratedFileDownloadPermission",new{PermissionKind=e.PermissionKind.ToString(),Allowed=true});}}
 /// <summary>
 /// Failing responses are logged from any address, successful ones only for the download and file
 /// categories.
 /// </summary>
 private void Response(object? sender,CoreWebView2WebResourceResponseReceivedEventArgs e){if(disposed||download is null||responseCount>=30)return;try{var address=DownloadLogMetadata.Describe(e.Request.Uri);int status=e.Response.StatusCode;if(status<400&&address.Category is not("download-api" or "file-resource"))return;responseCount++;Trace("GeneratedFileHttpResponse",new{Address=address,StatusCode=status,Method=e.Request.Method is "GET" or "POST" ? e.Request.Method : "other"},level:status>=400?"Warning":"Information");}catch{}}
 /// <summary>
 /// Counts only the three failure codes for the active request; the return value is always true.
 /// </summary>
 private bool Diagnostic(JsonElement message){if(message.GetProperty("nonce").GetString()!=Nonce||download is null||toastCount>=4)return true;if(message.GetProperty("id").GetString()!=activeId)return true;string? code=message.GetProperty("code").GetString();if(code is not("download-failed" or "file-expired" or "retry-later")){return true;}toastCount++;Trace("GeneratedFilePageNotification",new{PageCode=code},level:"Warning");return true;}
 /// <summary>
 /// Until the semaphore is held, a failure reports the local stage and skips cleanup. Once active
 /// is set, the finally block releases the semaphore and clears shared state. A failure replies
 /// download-timeout for a timeout and download-unavailable otherwise, after cancelling an
 /// in-progress transfer and discarding the partial cache file.
 /// </summary>
 private async void Message(object? sender,CoreWebView2WebMessageReceivedEventArgs e){string? id=null;bool active=false;long started=0;string stage="validate-message";try{using var doc=JsonDocument.Parse(e.WebMessageAsJson);var m=doc.RootElement;
   if(disposed||!m.TryGetProperty("type",out var type))return;if(type.GetString()=="melronex-file-diagnostic"){Diagnostic(m);return;}if(type.GetString()!="melronex-generated-file"||m.GetProperty("nonce").GetString()!=Nonce)return;
   // A message whose id is not a GUID is dropped without a reply.
   id=m.GetProperty("id").GetString();if(!Guid.TryParse(id,out _))return;
   string? href=m.GetProperty("href").GetString();
   string name=GeneratedFileCache.SafeName(m.GetProperty("name").GetString());
   bool button=m.TryGetProperty("kind",out var kind)&&kind.GetString()=="button";
   Trace("GeneratedFileRequestQueued",new{Kind=button?"button":"link",Extension=Path.GetExtension(name).ToLowerInvariant(),Address=DownloadLogMetadata.Describe(href)},requestId:id);
   stage="validate-link";if(!GeneratedFileCache.AllowedLink(source,href))throw new InvalidOperationException();
   // Buttons are accepted only on one fixed HTTPS origin, and their href must equal the page's own
   // address.
   if(button&&(new Uri(source).GetLeftPart(UriPartial.Authority)!="https://chatgpt.com"||href!=source))throw new InvalidOperationException();
   // Dispose cancels this wait, and the resulting reply is suppressed because Reply checks
   // disposed.
   stage="wait-queue";await queue.WaitAsync(cancellation.Token);
   active=true;activeId=id;activeStarted=Stopwatch.GetTimestamp();observedDownloads=0;responseCount=0;toastCount=0;this.stage="validate-source";if(disposed||core.Source!=source)throw new InvalidOperationException();
   string contextValue=m.TryGetProperty("context",out var context)?context.GetString()??"":"";
   if(contextValue.Length>100)throw new InvalidOperationException();
   // A button's href equals the page address, so its file name is added to keep different buttons
   // on one page apart in the cache.
   key=GeneratedFileCache.KeyFor(source,contextValue+"\n"+href+(button?"\n"+name:""));
   this.stage="cache-lookup";
   // A cache hit replies at once without charging the budget, because started stays zero.
   if(cache.Resolve(key)!=null){Trace("GeneratedFileCacheHit");Reply(id,key,null);return;}
   this.stage="time-budget";
   // Once the shared budget is spent, every later request that misses the cache fails as
   // download-timeout.
   if(downloadMilliseconds>=45000)throw new TimeoutException();
   started=Stopwatch.GetTimestamp();
   expectedName=name;
   // Asynchronous continuations keep the State handler that completes this task from running the
   // rest of Message inline.
   download=new(TaskCreationOptions.RunContinuationsAsynchronously);
   this.stage="click-target";
   Trace("GeneratedFileClickRequested",new{Kind=button?"button":"link",RemainingMilliseconds=45000-downloadMilliseconds});
   // The script finds the element tagged with this id. A button must sit in a resource row and
   // carry one of two download labels; a link must have the same href. For a link it briefly sets
   // target and download, then restores both after the click even if the click throws. It returns
   // false for a missing or disabled element.
   string script="(()=>{const id="+JsonSerializer.Serialize(id)+",href="+JsonSerializer.Serialize(href)+",button="+(button?"true":"false")+
";try{window.__melronexStartFileDiagnostics?.(window.__melronexFileNonce,id);}catch{};const a=[...document.querySelectorAll('[data-melronex-file-id]')].find(a=>a.getAttribute('data-melronex-file-id')===id"+
"&&(button?a.tagName==='BUTTON'&&!!a.closest('[class~=\"group/resource-row\"]')&&/^(ファイルをダウンロード|Download file)$/i.test(a.getAttribute('aria-label')||'')"+
":a.tagName==='A'&&a.href===href));if(!a||a.disabled||a.getAttribute('aria-disabled')==='true')return false"+
";const target=a.getAttribute('target'),originalDownload=a.getAttribute('download');if(!button){a.setAttribute('target','_self');a.setAttribute('download',"+JsonSerializer.Serialize(name)+")"+
";}try{a.click();}finally{if(!button){if(target===null)a.removeAttribute('target');else a.setAttribute('target',target);if(originalDownload===null)a.removeAttribute('download');else a.setAttribute('download',originalDownload);}}"+
"return true;})()";
   // ExecuteScriptAsync returns the result JSON-encoded, so success is the text true.
   if(await core.ExecuteScriptAsync(script)!="true")throw new InvalidOperationException();
   Trace("GeneratedFileClickDispatched");
   if(operation is null)this.stage="wait-download-start";
   // Each wait is capped at 20 seconds or the budget left: with 30000 ms already used, it waits
   // 15000 ms.
   string result=await download.Task.WaitAsync(TimeSpan.FromMilliseconds(Math.Min(20000,45000-downloadMilliseconds)),cancellation.Token);
   this.stage="cache-complete";cache.Complete(result,name);Trace("GeneratedFileDownloadSaved",new{operation?.BytesReceived,ObservedDownloads=observedDownloads});Reply(id,result,null);
 }catch(Exception ex){try{if(id!=null)Trace("GeneratedFileDownloadFailed",new{Stage=active?this.stage:stage,Reason=ex is TimeoutException?"download-timeout":ex is OperationCanceledException?"capture-cancelled":"download-unavailable",ObservedDownloads=observedDownloads,ResponseCount=responseCount,ToastCount=toastCount,HasOperation=active&&operation is not null,State=active?operation?.State.ToString():null,Interrupt=active?operation?.InterruptReason.ToString():null,BytesReceived=active?operation?.BytesReceived:null,SourceChanged=core.Source!=source},ex,"Warning",id);}catch{}if(active&&operation?.State==CoreWebView2DownloadState.InProgress)operation.Cancel();if(active&&key!=null&&expectedName!=null){try{cache.DiscardIncomplete(key,expectedName);}catch(Exception cleanupEx){Trace("GeneratedFileCleanupFailed",exception:cleanupEx,level:"Warning");}}if(id!=null)Reply(id,null,ex is TimeoutException?"download-timeout":"download-unavailable");}
 finally{if(active){if(started!=0)downloadMilliseconds+=(long)Stopwatch.GetElapsedTime(started).TotalMilliseconds;if(operation is not null){operation.StateChanged-=State;operation.BytesReceivedChanged-=Progress;}Trace("GeneratedFileAttemptFinished",new{DownloadMilliseconds=downloadMilliseconds});operation=null;download=null;expectedName=null;key=null;activeId=null;activeStarted=0;this.stage="idle";queue.Release();}}}
 /// <summary>
 /// Only the first matching download of an attempt is taken. Others are logged and left to default
 /// handling.
 /// </summary>
 private void Download(object? sender,CoreWebView2DownloadStartingEventArgs e){if(disposed||download is null||expectedName is null||key is null)return;observedDownloads++;if(operation is not null||core.Source!=source){Trace("GeneratedFileDownloadIgnored",new{Reason=operation is not null?"another-download-active":"source-changed"},level:"Warning");return;}string name=Path.GetFileName(e.ResultFilePath);
 // Besides the exact name, the browser's numbered rename matches, ignoring case: expecting
 // report.csv also accepts report (2).csv.
 bool matches=string.Equals(name,expectedName,StringComparison.OrdinalIgnoreCase)||Regex.IsMatch(name,"^"+Regex.Escape(Path.GetFileNameWithoutExtension(expectedName))+" \\([0-9]+\\)"+Regex.Escape(Path.GetExtension(expectedName))+"$",RegexOptions.IgnoreCase);
 Trace("GeneratedFileDownloadStarting",new{MatchedExpected=matches,Address=DownloadLogMetadata.Describe(e.DownloadOperation.Uri),Mime=DownloadLogMetadata.Mime(e.DownloadOperation.MimeType),ExpectedTotalBytes=e.DownloadOperation.TotalBytesToReceive});
 // The download is redirected to the cache slot for this key, and Handled suppresses the default
 // download UI.
 if(!matches){Trace("GeneratedFileDownloadIgnored",new{Reason="filename-mismatch"},level:"Warning");return;}try{stage="allocate-cache";e.ResultFilePath=cache.Allocate(key,expectedName);
 // State is called once directly so that a download already finished or interrupted is noticed.
 e.Handled=true;operation=e.DownloadOperation;stage="transfer";operation.StateChanged+=State;operation.BytesReceivedChanged+=Progress;State(null,EventArgs.Empty);}catch(Exception ex){Trace("GeneratedFileDownloadSetupFailed",exception:ex,level:"Warning");download.TrySetException(ex);}}
 /// <summary>
 /// Past the cache's MaximumBytes (100 MiB) the transfer is cancelled and the attempt fails.
 /// </summary>
 private void Progress(object? sender,object? e){if(operation?.BytesReceived>GeneratedFileCache.MaximumBytes){stage="size-limit";Trace("GeneratedFileSizeLimit",new{operation.BytesReceived,Limit=GeneratedFileCache.MaximumBytes},level:"Warning");operation.Cancel();download?.TrySetException(new InvalidDataException());}}
 /// <summary>
 /// Completion yields the cache key; an interrupted transfer fails the wait with IOException.
 /// </summary>
 private void State(object? sender,object? e){Trace("GeneratedFileDownloadState",new{State=operation?.State.ToString(),InterruptReason=operation?.InterruptReason.ToString(),operation?.BytesReceived,operation?.TotalBytesToReceive});if(operation?.State==CoreWebView2DownloadState.Completed&&key!=null)download?.TrySetResult(key);else if(operation?.State==CoreWebView2DownloadState.Interrupted)download?.TrySetException(new IOException());}
 private void Reply(string id,string? savedKey,string? error){if(!disposed)try{core.PostWebMessageAsJson(JsonSerializer.Serialize(new{type="melronex-generated-file-result",nonce=Nonce,id,key=savedKey,error}));}catch(Exception ex){Trace("GeneratedFileReplyFailed",exception:ex,level:"Warning",requestId:id);}}
 /// <summary>
 /// Cancelling the token ends both the semaphore wait and the download wait in Message.
 /// </summary>
 public void Dispose(){Trace("GeneratedFileCaptureClosed",new{Active=download is not null});disposed=true;cancellation.Cancel();if(operation?.State==CoreWebView2DownloadState.InProgress)operation.Cancel();core.WebMessageReceived-=Message;core.DownloadStarting-=Download;core.PermissionRequested-=Permission;core.WebResourceResponseReceived-=Response;}}
