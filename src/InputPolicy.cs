/*
 * Enforces an administrator's input policy in a WebView2 control, blocking file uploads and
 * microphone use in the page and in every tracked frame. InitializeAsync must run first: it hooks
 * permission, request, frame and message events, and each handler reads the current Policy when it
 * fires. ApplyAsync then installs a policy. It updates file-chooser interception, the profile's
 * microphone permissions and external drop, and it registers and runs an injected script that
 * wraps page APIs and input events. Blocks caught by the handlers or reported by the script raise
 * Blocked with a kind string.
 */
using System.IO;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Melronex.Browser;

public sealed record InputPolicy(int Revision, bool BlockFiles, bool BlockMicrophone)
{
    public void Validate() { if (Revision < 1) throw new InvalidDataException("管理者設定の版番号が不正です。"); }
    /// <summary>
    /// With current revision 3, an incoming revision 3 with other flags is refused, while revision
    /// 4 or an identical record is accepted.
    /// </summary>
    public static bool CanReplace(InputPolicy? current, InputPolicy incoming) => current is null || incoming.Revision > current.Revision || incoming == current;
}

public sealed partial class InputGuard(WebView2 view)
{
    /// <summary>
    /// Revision 0 with nothing blocked until ApplyAsync installs a policy; for revision 0,
    /// ApplyAsync skips the per-origin microphone setting.
    /// </summary>
    public InputPolicy Policy { get; private set; } = new(0, false, false);
    public int RejectedMediaRequests { get; private set; }
    public int RejectedUploadRequests { get; private set; }
    public event Action<string>? Blocked;
    /// <summary>
    /// Live frames, kept so ApplyAsync can rerun the script in each; a frame leaves the set on
    /// Destroyed.
    /// </summary>
    private readonly HashSet<CoreWebView2Frame> frames = [];
    /// <summary>
    /// Origins this guard set to Deny, which go back to Default once a policy stops blocking the
    /// microphone.
    /// </summary>
    private readonly HashSet<string> deniedOrigins = [];
    /// <summary>
    /// Id of the registered document-created script, removed before the next one is added so only
    /// the newest policy's script runs on new documents.
    /// </summary>
    private string? scriptId;
    private CoreWebView2 Core => view.CoreWebView2;

    /// <summary>
    /// Resets every microphone Deny stored in the profile to Default and leaves other kinds and
    /// states alone.
    /// </summary>
    public static async Task ClearPreviousMicrophoneRestrictionsAsync(CoreWebView2Profile profile)
    {
        foreach (var setting in await profile.GetNonDefaultPermissionSettingsAsync())
            if (setting.PermissionKind == CoreWebView2PermissionKind.Microphone && setting.PermissionState == CoreWebView2PermissionState.Deny)
                await profile.SetPermissionStateAsync(CoreWebView2PermissionKind.Microphone, setting.PermissionOrigin, CoreWebView2PermissionState.Default);
    }

    public async Task InitializeAsync()
    {
        Core.PermissionRequested += (_, e) =>
        {
            if (e.PermissionKind == CoreWebView2PermissionKind.Microphone && Policy.BlockMicrophone)
            {
                // SavesInProfile false keeps this denial out of the profile, so lifting the block
                // needs no cleanup for it.
                e.State = CoreWebView2PermissionState.Deny; e.SavesInProfile = false; RejectedMediaRequests++; Blocked?.Invoke("microphone");
            }
        };
        Core.FrameCreated += (_, e) => TrackFrame(e.Frame);
        // Routes every request in every context to the handler below, which acts only while
        // BlockFiles is set.
        Core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        Core.WebResourceRequested += (_, e) =>
        {
            if (!Policy.BlockFiles) return;
            var contentType = e.Request.Headers.Contains("Content-Type") ? e.Request.Headers.GetHeader("Content-Type") : "";
            // Upload-like bodies are recognised by Content-Type prefix only. A request without
            // that header has an empty type, matches no prefix and goes through. A matching
            // request gets an empty 403 response instead of reaching the network.
            if (contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) || contentType.StartsWith("application/octet-stream",StringComparison.OrdinalIgnoreCase) || contentType.StartsWith("image/",StringComparison.OrdinalIgnoreCase) || contentType.StartsWith("audio/",StringComparison.OrdinalIgnoreCase) || contentType.StartsWith("video/",StringComparison.OrdinalIgnoreCase) || contentType.StartsWith("application/pdf",StringComparison.OrdinalIgnoreCase))
            { e.Response = Core.Environment.CreateWebResourceResponse(new MemoryStream(), 403, "Blocked by administrator", "Content-Type: text/plain\r\n"); RejectedUploadRequests++; Blocked?.Invoke("files"); }
        };
        // Page events arrive only after Page.enable, so this call must come before subscribing to
        // fileChooserOpened.
        await Core.CallDevToolsProtocolMethodAsync("Page.enable", "{}");
        Core.GetDevToolsProtocolEventReceiver("Page.fileChooserOpened").DevToolsProtocolEventReceived += (_, _) => { if (Policy.BlockFiles) Blocked?.Invoke("files"); };
        Core.WebMessageReceived += OnWebMessageReceived;
    }

    /// <summary>
    /// The guard script posts {type:'melronex-input-blocked', kind}; other messages, and text that
    /// is not such an object, are left to the other handlers.
    /// </summary>
    private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // WebMessageAsJson is the JSON form of what was posted, so a posted string arrives as
            // a JSON string and fails the object check.
            using var message = System.Text.Json.JsonDocument.Parse(e.WebMessageAsJson);
            var root = message.RootElement;
            if (root.ValueKind == System.Text.Json.JsonValueKind.Object && root.TryGetProperty("type", out var type) && type.ValueKind == System.Text.Json.JsonValueKind.String && type.GetString() == "melronex-input-blocked"
                && root.TryGetProperty("kind", out var kind) && kind.ValueKind == System.Text.Json.JsonValueKind.String)
                Blocked?.Invoke(kind.GetString()!);
        }
        catch (System.Text.Json.JsonException) { }
    }

    private void TrackFrame(CoreWebView2Frame frame)
    {
        frames.Add(frame);
        frame.Destroyed += (_, _) => frames.Remove(frame);
        // Nested frames are tracked recursively, each with the same handlers.
        frame.FrameCreated += (_, e) => TrackFrame(e.Frame);
        // The guard script runs in frames too, and a frame's postMessage reaches only the frame's
        // own event, never the core's.
        frame.WebMessageReceived += OnWebMessageReceived;
        frame.PermissionRequested += (_, e) => { if (Policy.BlockMicrophone && e.PermissionKind == CoreWebView2PermissionKind.Microphone) { e.State = CoreWebView2PermissionState.Deny; e.SavesInProfile = false; RejectedMediaRequests++; } };
        // Each document load in the frame reruns the script; the probe key makes a repeat run
        // update the policy instead of wrapping the APIs again.
        frame.DOMContentLoaded += async (_, _) => { try { await frame.ExecuteScriptAsync(Script(Policy)); } catch (InvalidOperationException) { } };
        // Also runs the script at once, unawaited, for a frame whose document already exists.
        _ = InitializeFrameAsync(frame);
    }
    private async Task InitializeFrameAsync(CoreWebView2Frame frame)
    {
        try { await frame.ExecuteScriptAsync(Script(Policy)); }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// The same guard function that Script emits, kept as a bare function expression that takes a
    /// policy object and is not invoked.
    /// </summary>
    public const string Bootstrap = """
function(policy){
  const key='__melronexInputGuardProbe';
  if(window[key]){window[key].update(policy);return;}
  let current=policy;
  const notify=kind=>{try{window.chrome?.webview?.postMessage({type:'melronex-input-blocked',kind});}catch{}};
  for(const name of ['showOpenFilePicker','showDirectoryPicker','showSaveFilePicker']){
    if(typeof window[name]!=='function')continue;
    const original=window[name].bind(window);
    window[name]=async function(...args){
      if(current.BlockFiles){notify('files');throw new DOMException('File access blocked by administrator','NotAllowedError');}
      return original(...args);
    };
  }
  const streams=new Set();
  const media=navigator.mediaDevices;
  if(media){
    const original=media.getUserMedia.bind(media);
    media.getUserMedia=async function(constraints){
      if(current.BlockMicrophone && constraints?.audio){notify('microphone');throw new DOMException('Microphone blocked by administrator','NotAllowedError');}
      const stream=await original(constraints);
      if(current.BlockMicrophone && stream.getAudioTracks().length){stream.getTracks().forEach(t=>t.stop());throw new DOMException('Microphone blocked by administrator','NotAllowedError');}
      streams.add(stream);return stream;
    };
  }
  const reject=e=>{e.preventDefault();e.stopImmediatePropagation();notify('files');};
  document.addEventListener('click',e=>{
    if(current.BlockFiles && e.composedPath().some(n=>n instanceof HTMLInputElement && n.type==='file'))reject(e);
  },true);
  document.addEventListener('paste',e=>{
    if(current.BlockFiles && [...(e.clipboardData?.items||[])].some(x=>x.kind==='file'))reject(e);
  },true);
  for(const type of ['drop','dragover'])document.addEventListener(type,e=>{
    if(current.BlockFiles && ([...(e.dataTransfer?.types||[])].includes('Files')||e.dataTransfer?.files?.length))reject(e);
  },true);
  Object.defineProperty(window,key,{value:{update(p){
    current=p;
    if(p.BlockMicrophone)for(const s of streams)for(const t of s.getAudioTracks())t.stop();
  }}});
}
""";

    public async Task ApplyAsync(InputPolicy policy, string origin)
    {
        // An equal revision may be applied again. A lower one is rejected unless the current
        // revision is int.MaxValue, in which case any revision is accepted.
        if (policy.Revision < Policy.Revision && Policy.Revision != int.MaxValue) throw new InvalidOperationException("Policy rollback rejected");
        // With interception on, the browser raises Page.fileChooserOpened instead of showing the
        // file dialog.
        await Core.CallDevToolsProtocolMethodAsync("Page.setInterceptFileChooserDialog", System.Text.Json.JsonSerializer.Serialize(new { enabled = policy.BlockFiles, interceptLargeFileUploads = policy.BlockFiles }));
        if (policy.Revision > 0)
        await Core.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.Microphone, origin, policy.BlockMicrophone ? CoreWebView2PermissionState.Deny : CoreWebView2PermissionState.Default);
        if (policy.BlockMicrophone)
        {
            deniedOrigins.Add(origin);
            // Besides the given origin, every origin with any non-default microphone setting,
            // allowed ones included, is forced to Deny and recorded for later reset.
            foreach (var setting in await Core.Profile.GetNonDefaultPermissionSettingsAsync().ConfigureAwait(true))
                if (setting.PermissionKind == CoreWebView2PermissionKind.Microphone)
                {
                    deniedOrigins.Add(setting.PermissionOrigin);
                    await Core.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.Microphone, setting.PermissionOrigin, CoreWebView2PermissionState.Deny);
                }
        }
        else
        {
            foreach (var deniedOrigin in deniedOrigins)
                await Core.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.Microphone, deniedOrigin, CoreWebView2PermissionState.Default);
            deniedOrigins.Clear();
        }
        view.AllowExternalDrop = !policy.BlockFiles;
        // The event handlers read Policy when they fire, so from here on they follow the new
        // policy.
        Policy = policy;
        if (scriptId is not null) Core.RemoveScriptToExecuteOnDocumentCreated(scriptId);
        var script = Script(policy);
        scriptId = await Core.AddScriptToExecuteOnDocumentCreatedAsync(script);
        await Core.ExecuteScriptAsync(script);
        // Iterates a copy because a frame can be destroyed, and removed from the set, during an
        // await.
        foreach (var frame in frames.ToArray()) try { await frame.ExecuteScriptAsync(script); } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// The four dollar signs keep the JavaScript braces literal while the quadruple-brace hole
    /// inserts the policy. System.Text.Json's default property names, Revision, BlockFiles and
    /// BlockMicrophone, match what the script reads. The document listeners run in the capture
    /// phase and stop propagation, so file-input clicks, file pastes and file drags are cancelled
    /// there. Once the microphone is blocked, update stops the audio tracks of streams already
    /// granted.
    /// </summary>
    private static string Script(InputPolicy policy)
        => $$$$"""
(function(policy){
  const key='__melronexInputGuardProbe';
  if(window[key]){window[key].update(policy);return;}
  let current=policy;
  const notify=kind=>{try{window.chrome?.webview?.postMessage({type:'melronex-input-blocked',kind});}catch{}};
  for(const name of ['showOpenFilePicker','showDirectoryPicker','showSaveFilePicker']){
    if(typeof window[name]!=='function')continue;
    const original=window[name].bind(window);
    window[name]=async function(...args){
      if(current.BlockFiles){notify('files');throw new DOMException('File access blocked by administrator','NotAllowedError');}
      return original(...args);
    };
  }
  const streams=new Set();
  const media=navigator.mediaDevices;
  if(media){
    const original=media.getUserMedia.bind(media);
    media.getUserMedia=async function(constraints){
      if(current.BlockMicrophone && constraints?.audio){notify('microphone');throw new DOMException('Microphone blocked by administrator','NotAllowedError');}
      const stream=await original(constraints);
      if(current.BlockMicrophone && stream.getAudioTracks().length){stream.getTracks().forEach(t=>t.stop());throw new DOMException('Microphone blocked by administrator','NotAllowedError');}
      streams.add(stream);return stream;
    };
  }
  const reject=e=>{e.preventDefault();e.stopImmediatePropagation();notify('files');};
  document.addEventListener('click',e=>{
    if(current.BlockFiles && e.composedPath().some(n=>n instanceof HTMLInputElement && n.type==='file'))reject(e);
  },true);
  document.addEventListener('paste',e=>{
    if(current.BlockFiles && [...(e.clipboardData?.items||[])].some(x=>x.kind==='file'))reject(e);
  },true);
  for(const type of ['drop','dragover'])document.addEventListener(type,e=>{
    if(current.BlockFiles && ([...(e.dataTransfer?.types||[])].includes('Files')||e.dataTransfer?.files?.length))reject(e);
  },true);
  Object.defineProperty(window,key,{value:{update(p){
    current=p;
    if(p.BlockMicrophone)for(const s of streams)for(const t of s.getAudioTracks())t.stop();
  }}});
})({{{{System.Text.Json.JsonSerializer.Serialize(policy)}}}});
""";
}
