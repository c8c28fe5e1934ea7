/*
 * Renders HTML table snapshots to PNG in a hidden WebView2. RenderAsync returns the input array
 * unchanged when no entry has Html without Error; otherwise it works on a copy and loads each
 * pending entry in turn into one off-screen window. For each entry it waits for the page's images,
 * measures the render root and captures that rectangle as base64 PNG in Data. A failed entry gets
 * Error and ErrorCode "table-" plus the exception type, and a failure outside the per-entry loop
 * marks every entry still holding Html with "renderer-". It creates a WPF Window, so it must run
 * on a WPF UI thread.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Melronex.Browser;

public static class ThreadTableImages
{
    public static async Task<ThreadMarkdownImage[]> RenderAsync(CoreWebView2Environment environment, ThreadMarkdownImage[] images)
    {
        if (!images.Any(i => i.Html != null && !i.Error)) return images;
        var result = images.ToArray();
        var view = new Microsoft.Web.WebView2.Wpf.WebView2();
        // The window is shown at -20000, fully transparent, unactivated and absent from the
        // taskbar, so rendering happens without anything visible; its width is adjusted per entry
        // below.
        var host = new System.Windows.Window { Content = view, Width = 1000, Height = 700, Left = -20000, Top = -20000, Opacity = 0, ShowInTaskbar = false, ShowActivated = false, WindowStyle = System.Windows.WindowStyle.None };
        try
        {
            host.Show();
            await view.EnsureCoreWebView2Async(environment);
            var core = view.CoreWebView2;
            core.Settings.IsScriptEnabled = false;
            core.Settings.AreDefaultScriptDialogsEnabled = false;
            core.Settings.IsWebMessageEnabled = false;
            // Permission requests are denied, new windows are swallowed, and a filter on every URI
            // and context makes every load pass through the handler below.
            core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            // Shared with the request handler and reassigned for each entry, so only the current
            // entry's image URL can load.
            string? allowedImage = null;
            core.WebResourceRequested += (_, e) =>
            {
                // An image request passes only on an exact match with allowedImage; any other
                // request that is not data: or about: is answered locally with a 403 instead of
                // reaching the network.
                if (e.ResourceContext == CoreWebView2WebResourceContext.Image && e.Request.Uri == allowedImage) return;
                if (!e.Request.Uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && !e.Request.Uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
                    e.Response = environment.CreateWebResourceResponse(null, 403, "Blocked", "");
            };
            // Running sum of base64 lengths over all captures; once it passes 64,000,000 that
            // entry fails, and so does every later capture, because the sum only grows.
            var total = 0L;
            for (var i = 0; i < result.Length; i++)
            {
                var item = result[i];
                if (item.Html == null || item.Error) continue;
                try
                {
                    // Area limit example: 4000 by 4000 is exactly 16,000,000 and passes, 4001 by
                    // 4000 throws. The window then gets Width + 32 clamped to 200–4096, so a width
                    // of 800 gives 832.
                    if (item.Width <= 0 || item.Height <= 0 || (long)item.Width * item.Height > 16_000_000 || item.Html.Length > 4_000_000) throw new InvalidOperationException();
                    host.Width = Math.Clamp(item.Width + 32, 200, 4096);
                    // Only an absolute https ResourceUrl is allowed; anything else leaves
                    // allowedImage null, so no image can load for this entry.
                    allowedImage = item.ResourceUrl is { } resource && Uri.TryCreate(resource, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps ? resource : null;
                    var loaded = new TaskCompletionSource();
                    // A failed navigation faults the task, and the handler is detached in the
                    // finally so it cannot complete a later entry's task.
                    EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = (_, e) => { if (e.IsSuccess) loaded.TrySetResult(); else loaded.TrySetException(new InvalidOperationException()); };
                    core.NavigationCompleted += handler;
                    try
                    {
                        core.NavigateToString(item.Html);
                        // Each WaitAsync timeout (10 s here, 6 s for images, 10 s for the capture)
                        // throws TimeoutException, which ends up as ErrorCode
                        // "table-TimeoutException".
                        await loaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
                    }
                    finally
                    {
                        core.NavigationCompleted -= handler;
                    }
                    // The page script polls up to 100 times at 50 ms, about 5 s, until every image
                    // is complete, and returns true only if each decoded with a nonzero natural
                    // width; false fails the entry.
                    using (var ready = JsonDocument.Parse(await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate", JsonSerializer.Serialize(new { expression = "(async()=>{for(let i=0;i<100;i++){const images=[...document.images];if(images.every(e=>e.complete))return images.every(e=>e.naturalWidth>0);await new Promise(r=>setTimeout(r,50));}return false;})()", awaitPromise = true, returnByValue = true })).WaitAsync(TimeSpan.FromSeconds(6))))
                        if (!ready.RootElement.GetProperty("result").GetProperty("value").GetBoolean()) throw new InvalidOperationException("Image unavailable");
                    // Measures the first element matching the render-root attribute or a table,
                    // rounded up; the result is a JSON string encoded again as JSON, hence
                    // Deserialize to string before parsing.
                    var size = await core.ExecuteScriptAsync("(()=>{const rect=document.querySelector('[data-melronex-render-root],table').getBoundingClientRect();return JSON.stringify({width:Math.ceil(rect.width),height:Math.ceil(rect.height)})})()");
                    using var dimensions = JsonDocument.Parse(JsonSerializer.Deserialize<string>(size)!);
                    var width = dimensions.RootElement.GetProperty("width").GetInt32();
                    var height = dimensions.RootElement.GetProperty("height").GetInt32();
                    if (width <= 0 || height <= 0 || (long)width * height > 16_000_000) throw new InvalidOperationException();
                    // The clip starts at the origin with the measured size and
                    // captureBeyondViewport, so content taller than the 700-pixel window is still
                    // captured.
                    using var json = JsonDocument.Parse(await core.CallDevToolsProtocolMethodAsync("Page.captureScreenshot", JsonSerializer.Serialize(new { format = "png", captureBeyondViewport = true, fromSurface = true, clip = new { x = 0, y = 0, width, height, scale = 1 } })).WaitAsync(TimeSpan.FromSeconds(10)));
                    var data = json.RootElement.GetProperty("data").GetString()!;
                    total += data.Length;
                    if (total > 64_000_000) throw new InvalidOperationException();
                    result[i] = item with { Data = data, Html = null };
                }
                catch (Exception error)
                {
                    result[i] = item with { Data = null, Html = null, Error = true, ErrorCode = "table-" + error.GetType().Name };
                }
            }
        }
        catch (Exception error)
        {
            // Entries processed before the failure already have Html null, so they keep their
            // image or table error.
            for (var i = 0; i < result.Length; i++)
            {
                if (result[i].Html != null) result[i] = result[i] with { Data = null, Html = null, Error = true, ErrorCode = "renderer-" + error.GetType().Name };
            }
        }
        finally
        {
            // Runs on success and failure alike, releasing the browser and the hidden window.
            view.Dispose();
            host.Close();
        }
        return result;
    }
}
