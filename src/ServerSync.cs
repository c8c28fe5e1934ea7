/*
 * Keeps a login session with a sync server and moves conversation records to it through an on-disk
 * outbox. Login, session restore and site sessions set the server, user and bearer token under one
 * lock. Enqueue writes a JSON snapshot per conversation into a folder keyed by server and user,
 * and RequestSend wakes a background worker that calls SendAsync. SendAsync first re-queues saved
 * conversations whose outbox copy is absent or stale, then posts each record and its attachments,
 * marking success with .ack files. Muse records skip the outbox and are posted directly by
 * SendMuseAsync.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Melronex.Browser;
public sealed class ServerSync : IDisposable{
    readonly HttpClient http;
    /// <summary>
    /// Used only for attachment uploads, which can be far larger than the JSON calls and so get a
    /// longer timeout.
    /// </summary>
    readonly HttpClient mediaHttp;
    readonly string? dataRoot;
    /// <summary>
    /// Guards token, Server, UserId and DisplayName, and serialises access to outbox files and
    /// their .ack markers; Monitor locks are re-entrant, so Recover can run inside it and still
    /// call Enqueue.
    /// </summary>
    readonly object gate=new();
    readonly CancellationTokenSource shutdown=new();
    /// <summary>
    /// Wake-up signal for SendWorkerAsync; it starts at zero, and RequestSend releases it only when
    /// no signal is already pending.
    /// </summary>
    readonly SemaphoreSlim work=new(0);
    readonly bool autoSend;
    /// <summary>
    /// Holds 1 while a SendAsync pass runs; it is swapped with Interlocked, so an overlapping call
    /// returns at once instead of sending the same files twice.
    /// </summary>
    int sending;
    string? token;
    public bool IsAuthenticated{get{lock(gate) return token!=null;}}
    public string? UserId{get;private set;}
    public string? Server{get;private set;}
    public string DisplayName{get;private set;}="未認証";
    public string Status{get;private set;}="未認証 — ローカル保存のみ";
    public event Action? Changed;
    /// <summary>
    /// Called on each outgoing request before it is sent; the bool is true for register, login and
    /// session restore, and false for prompt, conversation and attachment calls.
    /// </summary>
    public Action<HttpRequestMessage,bool>? AuthorizeRequest{get;set;}
    /// <summary>
    /// Checked before cloud work and again inside the send loops, so switching it off stops queuing
    /// and ends a pass between files or attachments.
    /// </summary>
    public Func<bool> CanUseCloud{get;set;}=()=>true;
    public Action? AuthenticationRejected{get;set;}
    public Action<string,string,string,string>? SessionEstablished{get;set;}
    sealed record SessionIdentity(string UserId,string DisplayName);
    /// <summary>
    /// Adopts a stored token only if the server echoes the same user id. The server is joined
    /// without a slash, so it must already be in LoginAsync's canonical form ending in '/'. A 401,
    /// a 403, an empty reply or a mismatched reply gives false; other HTTP errors throw.
    /// </summary>
    public async Task<bool> RestoreSessionAsync(string server,string userId,string sessionToken){
        using var request=new HttpRequestMessage(HttpMethod.Post,server+"hooks/browser/session"){Content=JsonContent.Create(new{})};
        request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",sessionToken);
        AuthorizeRequest?.Invoke(request,true);
        using var response=await http.SendAsync(request);
        if(response.StatusCode==HttpStatusCode.Unauthorized||response.StatusCode==HttpStatusCode.Forbidden){return false;}
        response.EnsureSuccessStatusCode();
        var result=await response.Content.ReadFromJsonAsync<SessionIdentity>();
        if(result==null||result.UserId!=userId){return false;}
        UseSiteSession(server,userId,sessionToken,result.DisplayName);
        return true;
    }
    /// <summary>
    /// Creates the account, then signs in with the same credentials; a failed registration throws
    /// before any login is tried. Trimming slashes makes a base with or without a trailing '/'
    /// reach the same endpoint.
    /// </summary>
    public async Task RegisterAsync(string server,string loginId,string displayName,string password){
        using var request=new HttpRequestMessage(HttpMethod.Post,server.TrimEnd('/')+"/hooks/browser/register"){Content=JsonContent.Create(new{loginId,displayName,password})};
        AuthorizeRequest?.Invoke(request,true);
        using var response=await http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        await LoginAsync(server,loginId,password);
    }
    /// <summary>
    /// Without a handler, each client builds its own handler with redirects off and disposes it. A
    /// supplied handler is shared by both clients and not disposed by them. With startTimer false,
    /// no worker runs and RequestSend does nothing, so sending happens only through FlushAsync or
    /// LoginAsync.
    /// </summary>
    public ServerSync(HttpMessageHandler? handler=null,string? dataRoot=null,bool startTimer=true){
        this.dataRoot=dataRoot;
        http=new(handler??new HttpClientHandler{AllowAutoRedirect=false},handler==null){Timeout=TimeSpan.FromSeconds(20)};
        mediaHttp=new(handler??new HttpClientHandler{AllowAutoRedirect=false},handler==null){Timeout=TimeSpan.FromMinutes(3)};
        autoSend=startTimer;
        // Fire-and-forget; the worker runs until Dispose cancels shutdown.
        if(autoSend){_=SendWorkerAsync();}
    }
    public Task FlushAsync()=>SendAsync();
    /// <summary>
    /// Clears the identity so that a later session may set any server or user; Status keeps its
    /// last text.
    /// </summary>
    public void ResetForStartup(){lock(gate){token=null;UserId=null;Server=null;DisplayName="未認証";}}
    public void UseSiteSession(string server,string userId,string sessionToken,string name){
        // Once a server is set, only the same server and user may refresh the token and name; any
        // other pair throws and leaves the session unchanged.
        lock(gate){if(Server!=null){if(Server!=server||UserId!=userId){throw new InvalidOperationException("別のサービス・ユーザーへの変更には再起動が必要です。");}}Server=server;UserId=userId;token=sessionToken;DisplayName=name;}
        Notify("サイト認証済み");RequestSend();
    }
    /// <summary>
    /// Subscriber exceptions are swallowed, so a failing handler cannot abort login or sync.
    /// </summary>
    void Notify(string text){Status=text;try{Changed?.Invoke();}catch{}}
    public async Task LoginAsync(string server,string loginId,string password,object? startup=null){
        LoginDiagnostics.Step("ID・パスワード認証");
        if(!Uri.TryCreate(server,UriKind.Absolute,out var uri) || uri.Scheme!="https" || uri.UserInfo.Length>0 || uri.Query.Length>0 || uri.Fragment.Length>0){throw new InvalidOperationException("サーバーのHTTPSベースURLを指定してください。");}
        // The canonical form ends in exactly one slash: a base ending in '/api', '/api/' or
        // '/api//' becomes '/api/', and every endpoint is appended to it.
        var canonical=uri.AbsoluteUri.TrimEnd('/')+"/";
        if(Server!=null && Server!=canonical){throw new InvalidOperationException("接続先を変更する場合はアプリを終了して起動し直してください。");}
        using var request=new HttpRequestMessage(HttpMethod.Post,canonical+"hooks/browser/login"){Content=JsonContent.Create(new{loginId,password,startup},null,new JsonSerializerOptions())};
        AuthorizeRequest?.Invoke(request,true);
        using var response=await http.SendAsync(request);
        LoginDiagnostics.Response(response,canonical+"hooks/browser/login");
        if(!response.IsSuccessStatusCode){throw new InvalidOperationException($"シルエル認証失敗 (HTTP {(int)response.StatusCode})");}
        var result=await response.Content.ReadFromJsonAsync<LoginResult>()??throw new InvalidOperationException("認証応答が不正です。");
        // The reply must carry a GUID user id and a non-empty token, or the session stays as it
        // was.
        if(!Guid.TryParse(result.UserId,out _) || string.IsNullOrEmpty(result.Token)){throw new InvalidOperationException("認証応答が不正です。");}
        if(UserId!=null && UserId!=result.UserId){throw new InvalidOperationException("別のユーザーへ切り替える場合は全ウィンドウを閉じて起動し直してください。");}
        lock(gate){Server=canonical;UserId=result.UserId;token=result.Token;DisplayName=result.DisplayName;}
        LoginDiagnostics.Step("認証情報の保存");
        // Runs before syncing and receives the canonical server and the new token, which
        // RestoreSessionAsync later expects.
        SessionEstablished?.Invoke(canonical,result.UserId,result.Token,result.DisplayName);
        Notify("認証済み — 未送信データを確認中");
        LoginDiagnostics.Step("ログイン後の同期");
        // Awaits one send pass directly instead of waking the worker, so login completes only
        // after queued data has been tried; the pass result is ignored.
        await SendAsync();
    }
    public sealed record PreparedPrompt(string UserPrompt,string AddedPrompt,string SubmittedPrompt,string PromptTemplateVersion);
    /// <summary>
    /// Asks the server for text to prepend to a prompt, and accepts the reply only when it echoes
    /// the input. Example: a userPrompt of 'B' with an AddedPrompt of 'A' must come back with a
    /// SubmittedPrompt of 'AB'. A blank AddedPrompt or version, or any other combination, throws.
    /// </summary>
    public async Task<PreparedPrompt> PreparePromptAsync(string userPrompt){
        if(!CanUseCloud()){throw new InvalidOperationException("この機能には有効な評価期間または有償契約が必要です。");}
        string? server,auth;
        lock(gate){server=Server;auth=token;}
        if(server==null || auth==null){throw new InvalidOperationException("サーバーにログインしてください。");}
        using var request=new HttpRequestMessage(HttpMethod.Post,server+"hooks/browser/prepare-prompt"){Content=JsonContent.Create(new{userPrompt})};
        request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",auth);
        AuthorizeRequest?.Invoke(request,false);
        using var response=await http.SendAsync(request);
        // A 401 or 403 notifies the host, and EnsureSuccessStatusCode below still throws.
        if(response.StatusCode==HttpStatusCode.Unauthorized||response.StatusCode==HttpStatusCode.Forbidden){AuthenticationRejected?.Invoke();}
        response.EnsureSuccessStatusCode();
        var result=await response.Content.ReadFromJsonAsync<PreparedPrompt>();
        if(result==null || result.UserPrompt!=userPrompt || string.IsNullOrWhiteSpace(result.AddedPrompt) || string.IsNullOrWhiteSpace(result.PromptTemplateVersion) || result.SubmittedPrompt!=result.AddedPrompt+userPrompt){throw new InvalidOperationException("サーバーのプロンプト応答が不正です。");}
        return result;
    }
    /// <summary>
    /// Shared instance with default settings: its own handlers, the local application data folder
    /// and a running worker.
    /// </summary>
    public static ServerSync Current{get;}=new();
    /// <summary>
    /// Stamps the record with the current owner, which Enqueue and SendAsync later require. When
    /// cloud use is off, the record is left untouched; when signed out, both fields become null.
    /// </summary>
    public void AssignOwner(ConversationRecord record){if(!CanUseCloud()){return;}lock(gate){record.SyncUserId=UserId;record.SyncServer=Server;}}
    /// <summary>
    /// One outbox per server and user. The folder name is the upper-case hex SHA-256 of the server,
    /// a newline and the user id, under Outbox in dataRoot or the local application data folder.
    /// </summary>
    string QueueFolder(string server,string user)=>Path.Combine(dataRoot??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Melronex","Browser"),"Outbox",Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(server+"\n"+user))));
    /// <summary>
    /// Skips the record without error when cloud use is off, the prompt is blank, no owner is
    /// stamped or the id is not 32 hex digits (GUID 'N' format).
    /// </summary>
    public void Enqueue(ConversationRecord record){
        if(!CanUseCloud()){return;}
        if(string.IsNullOrWhiteSpace(record.Prompt)){return;}
        if(record.SyncUserId==null || record.SyncServer==null){return;}if(!Guid.TryParseExact(record.Id,"N",out _)){return;}
        try{
            lock(gate){
                var folder=QueueFolder(record.SyncServer,record.SyncUserId);
                Directory.CreateDirectory(folder);
                var file=Path.Combine(folder,record.Id+".json");
                var snapshot=ServerAttachments.Snapshot(record,record.MarkdownPath,folder);
                var bytes=JsonSerializer.SerializeToUtf8Bytes(snapshot);
                // The snapshot is written to a .tmp file, flushed to disk and then moved over the
                // target, so the target holds either the old or the new snapshot. New bytes change
                // the file hash, so an old .ack stops matching and the record is sent again.
                using(var stream=new FileStream(file+".tmp",FileMode.Create,FileAccess.Write,FileShare.None)){stream.Write(bytes);stream.Flush(true);}
                File.Move(file+".tmp",file,true);
            }
            // The token is read without the lock; it only chooses which status text is shown.
            Notify(token==null?"再ログインが必要 — 未送信データを保持":"未送信あり — 自動同期を待機中");RequestSend();
        }catch(Exception ex){Notify("送信待ちファイルの保存失敗 — 元の会話ファイルは保持");SupportLog.Current.Write("SyncQueueFailed","Error",null,null,null,ex);}
    }
    /// <summary>
    /// Re-queues this server and user's saved conversations whose outbox copy is absent or older by
    /// Revision, so records saved while signed out or after a failed queue write still reach the
    /// server. Unreadable or unparsable files are skipped one at a time.
    /// </summary>
    void Recover(string server,string user){
        var folder=dataRoot==null?ConversationRecord.Folder:Path.Combine(dataRoot,"Conversations");if(!Directory.Exists(folder)){return;}
        foreach(var file in HistoryStorage.Files(folder)){try{
            var record=JsonSerializer.Deserialize<ConversationRecord>(File.ReadAllText(file));if(record?.SyncServer!=server || record.SyncUserId!=user){continue;}
            var queued=File.Exists(Path.Combine(QueueFolder(server,user),record.Id+".json"))?JsonSerializer.Deserialize<ConversationRecord>(File.ReadAllText(Path.Combine(QueueFolder(server,user),record.Id+".json"))):null;
            // Pins the storage folder and markdown path to where the file actually lies, before
            // any snapshot or save.
            record.PinStorageFolder(Path.GetDirectoryName(file));record.PinMarkdownPath(Path.ChangeExtension(file,".md"));
            if(queued==null || queued.Attachments.Length==0){
                // When the queued copy has no attachments, but the local markdown is current (its
                // image fingerprint matches) and now yields attachments, the record is saved and
                // re-queued even at the same revision.
                if(record.LocalResponseMarkdown!=null && record.LocalImageSourceFingerprint==record.ImageSourceFingerprint() && ServerAttachments.Snapshot(record,record.MarkdownPath,QueueFolder(server,user)).Attachments.Length>0){record.Save(Path.GetDirectoryName(file));Enqueue(record);continue;}
            }
            if(queued==null || queued.Revision<record.Revision){Enqueue(record);}
        }catch(IOException){}catch(JsonException){}}
    }
    /// <summary>
    /// Keeps at most one pending signal, so calls made while a signal waits are merged into it;
    /// nothing is signalled once shutdown starts.
    /// </summary>
    void RequestSend(){if(autoSend && !shutdown.IsCancellationRequested && work.CurrentCount==0){try{work.Release();}catch(SemaphoreFullException){}}}
    async Task SendWorkerAsync(){
        try{
            while(!shutdown.IsCancellationRequested){
                await work.WaitAsync(shutdown.Token);
                // Makes up to four passes per signal while SendAsync reports a retryable failure,
                // waiting 2^(attempt-1) seconds first: 1, 2 and 4 seconds before the second, third
                // and fourth.
                for(var attempt=0;attempt<4;attempt++){
                    if(attempt>0){await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2,attempt-1)),shutdown.Token);}
                    if(!await SendAsync()){break;}
                }
            }
        }catch(OperationCanceledException){}
    }
    /// <summary>
    /// Makes one pass over the outbox. Returns true only when a retry may help: an exception, a 5xx
    /// or a 429. Every other outcome returns false, including nothing to send, a busy flag, a 401
    /// or 403, or a finished batch.
    /// </summary>
    async Task<bool> SendAsync(){
        if(!CanUseCloud()){return false;}
        if(Interlocked.Exchange(ref sending,1)==1){return false;}
        // A further pass is signalled only after the flag is cleared, so the worker's pass does
        // not find it still set and use up the signal.
        var resend=false;
        try{
            string? auth,server,user;
            lock(gate){auth=token;server=Server;user=UserId;}
            if(auth==null || server==null || user==null){return false;}
            // Recover runs under the lock, so it cannot interleave with Enqueue writing the same
            // queue files.
            lock(gate){Recover(server,user);}
            var folder=QueueFolder(server,user);
            if(!Directory.Exists(folder)){Notify("同期済み — 記録待機中");return false;}
            var count=0;
            foreach(var file in Directory.GetFiles(folder,"*.json")){if(!CanUseCloud()){return false;}
                string hash;byte[] bytes;
                // The .ack holds the upper-case hex SHA-256 of the bytes last confirmed; a match
                // means this exact snapshot was already delivered.
                lock(gate){bytes=File.ReadAllBytes(file);hash=Convert.ToHexString(SHA256.HashData(bytes));
                    if(File.Exists(file+".ack") && File.ReadAllText(file+".ack")==hash){continue;}
                }
                var record=JsonSerializer.Deserialize<ConversationRecord>(bytes)!;
                if(record.SyncUserId!=user || record.SyncServer!=server){continue;}
                // An invalid id throws, and the catch below turns it into a retryable failure.
                if(!Guid.TryParseExact(record.Id,"N",out _)){throw new InvalidDataException("Invalid queued conversation");}
                using var request=new HttpRequestMessage(HttpMethod.Post,server+"hooks/browser/conversations");
                AuthorizeRequest?.Invoke(request,false);
                request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",auth);
                // The body is re-serialised from record.ForHistory(false) rather than taken from
                // the file bytes.
                request.Content=new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(record.ForHistory(false)));
                request.Content.Headers.ContentType=new MediaTypeHeaderValue("application/json");
                using var response=await http.SendAsync(request);
                if(response.StatusCode==HttpStatusCode.Unauthorized || response.StatusCode==HttpStatusCode.Forbidden){AuthenticationRejected?.Invoke();}
                // The token is cleared only if it is still the one this pass used, so a newer
                // login survives. A 403 keeps the token and falls to the failure branch below.
                if(response.StatusCode==HttpStatusCode.Unauthorized){lock(gate){if(token==auth){token=null;}}Notify("再ログインが必要 — 未送信データを保持");return false;}
                // The pass stops at the first failed record; only 5xx and 429 lead the worker to
                // retry.
                if(!response.IsSuccessStatusCode){Notify($"同期失敗 (HTTP {(int)response.StatusCode}) — 未送信データを保持");return response.StatusCode>=HttpStatusCode.InternalServerError || response.StatusCode==HttpStatusCode.TooManyRequests;}
                var ack=await response.Content.ReadFromJsonAsync<Ack>();
                // The server must echo the id and revision; otherwise this throws and the file
                // gets no .ack.
                if(ack?.Id!=record.Id || ack.Revision!=record.Revision){throw new IOException("Invalid acknowledgement");}
                foreach(var attachment in record.Attachments){if(!CanUseCloud()){return false;}
                    // The hash is built into a file path and a URL, so it must be exactly 64
                    // lower-case hex digits.
                    if(!Regex.IsMatch(attachment.Sha256,"^[a-f0-9]{64}$")){throw new InvalidDataException();}
                    var asset=ServerAttachments.AssetPath(folder,record.Id,attachment.Sha256);
                    if(File.Exists(asset+".ack") && File.ReadAllText(asset+".ack")==attachment.Sha256){continue;}
                    using var stream=File.OpenRead(asset);
                    // The size, the 100 MiB cap and the content hash must all match the queued
                    // metadata before upload.
                    if(stream.Length!=attachment.Size || stream.Length>ServerAttachments.MaximumBytes || Convert.ToHexString(await SHA256.HashDataAsync(stream)).ToLowerInvariant()!=attachment.Sha256){throw new InvalidDataException("Attachment changed");}
                    // Rewinds the stream after hashing so the upload sends the whole file.
                    stream.Position=0;
                    using var upload=new HttpRequestMessage(HttpMethod.Post,server+"hooks/browser/attachments/"+record.Id+"/"+attachment.Sha256);
                    AuthorizeRequest?.Invoke(upload,false);
                    upload.Headers.Authorization=new AuthenticationHeaderValue("Bearer",auth);
                    upload.Content=new StreamContent(stream);
                    upload.Content.Headers.ContentType=new MediaTypeHeaderValue("application/octet-stream");
                    // Passing the shutdown token lets Dispose cancel a long upload.
                    using var uploaded=await mediaHttp.SendAsync(upload,shutdown.Token);
                    if(uploaded.StatusCode==HttpStatusCode.Unauthorized || uploaded.StatusCode==HttpStatusCode.Forbidden){AuthenticationRejected?.Invoke();}
                    if(uploaded.StatusCode==HttpStatusCode.Unauthorized){lock(gate){if(token==auth){token=null;}}Notify("再ログインが必要 — 未送信の添付を保持");return false;}
                    // Other failures throw and make the whole pass retryable; attachments that
                    // already have an .ack are skipped next time.
                    uploaded.EnsureSuccessStatusCode();
                    using var document=JsonDocument.Parse(await uploaded.Content.ReadAsStringAsync());
                    var ackHash=document.RootElement.GetProperty("sha256").GetString();
                    if(ackHash!=attachment.Sha256){throw new IOException("Invalid attachment acknowledgement");}
                    File.WriteAllText(asset+".ack",attachment.Sha256);
                }
                // The record's .ack is written only after every attachment is confirmed, so a pass
                // that stops midway posts the record again next time.
                lock(gate){File.WriteAllText(file+".ack",hash);}
                // Each pass sends at most 25 records. With 30 pending, the 25th sets resend, and
                // the finally block signals a new pass for the other 5.
                if(++count>=25){Notify("未送信データを同期中");resend=true;return false;}
            }
            // Rescans the whole folder, because Enqueue may have written new or changed files
            // during the pass; any unconfirmed file schedules another pass.
            bool pending;lock(gate){pending=Directory.GetFiles(folder,"*.json").Any(f=>!File.Exists(f+".ack") || File.ReadAllText(f+".ack")!=Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f))));}
            Notify(pending?"未送信あり — 自動同期を待機中":"同期済み");resend=pending;return false;
        }catch(Exception ex){Notify("同期失敗 — ローカルに保持して接続復旧時に再送");SupportLog.Current.Write("SyncFailed","Warning",null,null,null,ex);return true;}
        finally{Interlocked.Exchange(ref sending,0);if(resend){RequestSend();}}
    }
    /// <summary>
    /// Cancelling first ends the worker's wait or backoff and any upload that passed
    /// shutdown.Token.
    /// </summary>
    public void Dispose(){shutdown.Cancel();http.Dispose();mediaHttp.Dispose();}
    sealed record LoginResult(string Token,string UserId,string DisplayName);
    sealed record Ack(string Id,long Revision);sealed record MuseAck(string Id,long Revision);
    /// <summary>
    /// Sends one muse record straight to the conversations endpoint, bypassing the outbox, and
    /// returns an HTTP-style code. It gives 401 when cloud use is off, the user is signed out or
    /// the record belongs to another owner, the server's code on failure, 502 on a mismatched
    /// acknowledgement, and 200 once everything is confirmed. It leaves the stored token alone and
    /// lets exceptions reach the caller.
    /// </summary>
    public async Task<int> SendMuseAsync(MuseRecord record){
        string? server,auth,user;
        lock(gate){server=Server;auth=token;user=UserId;}
        if(!CanUseCloud() || server==null || auth==null || user==null || record.SyncServer!=server || record.SyncUserId!=user){return 401;}
        var queue=QueueFolder(server,user);
        // A ConversationRecord built from the muse fields lets ServerAttachments.Snapshot collect
        // attachments from the muse markdown; its stored fingerprint is set to the current one.
        var local=new ConversationRecord{Id=record.Id,SyncServer=server,SyncUserId=user,Provider=record.Provider,Prompt=record.Prompt??"",Response=record.Response,ResponseMarkdown=record.ResponseMarkdown,LocalResponseMarkdown=record.ResponseMarkdown};
        local.LocalImageSourceFingerprint=local.ImageSourceFingerprint();
        var snapshot=record.ResponseMarkdown==null || !File.Exists(MuseHistory.MarkdownPath(record))?local:ServerAttachments.Snapshot(local,MuseHistory.MarkdownPath(record),queue);
        // The muse record's own JSON is sent. Its markdown and attachments come from the snapshot,
        // and a null prompt is sent as an empty string.
        var json=System.Text.Json.JsonSerializer.SerializeToNode(record)!;
        json["ResponseMarkdown"]=snapshot.ResponseMarkdown;
        json["Attachments"]=System.Text.Json.JsonSerializer.SerializeToNode(snapshot.Attachments);
        json["Prompt"]=record.Prompt??"";
        using var request=new HttpRequestMessage(HttpMethod.Post,server+"hooks/browser/conversations"){Content=JsonContent.Create(json)};
        AuthorizeRequest?.Invoke(request,false);
        request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",auth);
        using var response=await http.SendAsync(request,shutdown.Token);
        if(!response.IsSuccessStatusCode){return (int)response.StatusCode;}
        var ack=await response.Content.ReadFromJsonAsync<MuseAck>();
        if(ack?.Id!=record.Id || ack.Revision!=record.Revision){return 502;}
        foreach(var attachment in snapshot.Attachments){
            // Returns 401 if cloud use was switched off or the session changed after the record
            // was posted.
            lock(gate){if(!CanUseCloud() || token!=auth || Server!=server || UserId!=user){return 401;}}
            var asset=ServerAttachments.AssetPath(queue,record.Id,attachment.Sha256);
            // Assets and their .ack markers live in the same outbox folder SendAsync uses, so an
            // upload confirmed on either path is skipped here.
            if(File.Exists(asset+".ack") && File.ReadAllText(asset+".ack")==attachment.Sha256){continue;}
            using var stream=File.OpenRead(asset);
            if(stream.Length!=attachment.Size || Convert.ToHexString(await SHA256.HashDataAsync(stream)).ToLowerInvariant()!=attachment.Sha256){throw new InvalidDataException("Muse attachment changed");}
            stream.Position=0;
            using var upload=new HttpRequestMessage(HttpMethod.Post,server+"hooks/browser/attachments/"+record.Id+"/"+attachment.Sha256);
            AuthorizeRequest?.Invoke(upload,false);
            upload.Headers.Authorization=new AuthenticationHeaderValue("Bearer",auth);
            upload.Content=new StreamContent(stream);
            upload.Content.Headers.ContentType=new MediaTypeHeaderValue("application/octet-stream");
            using var uploaded=await mediaHttp.SendAsync(upload,shutdown.Token);
            if(!uploaded.IsSuccessStatusCode){return (int)uploaded.StatusCode;}
            using var document=JsonDocument.Parse(await uploaded.Content.ReadAsStringAsync());
            if(document.RootElement.GetProperty("sha256").GetString()!=attachment.Sha256){return 502;}
            File.WriteAllText(asset+".ack",attachment.Sha256);
        }
        return 200;
    }
}
