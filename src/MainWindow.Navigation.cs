/*
 * Handles navigation for the browser window: the address bar, back, forward and reload, keyboard
 * shortcuts, popups, opening the page in Edge, notices, and cleanup when the window closes. One
 * WebView2 can exist for each LLM start URL, and each is kept in llmViews and in BrowserHost.
 * SwitchLlmAsync hides the current view, shows or creates the target view, and points Web at it.
 * Buttons and UpdateNavigation then act on the view that is visible. The closed flag is checked
 * after awaits, because the window can close while a view is still starting.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Security.Authentication;
using System.Windows.Interop;

namespace Melronex.Browser;

public partial class MainWindow
{
    private static readonly JsonSerializerOptions CaptureJson = new() { PropertyNameCaseInsensitive = true };

    private static readonly Dictionary<string, string> SnapshotScripts = new();

    private static readonly HashSet<string> freePermissionProfiles = new();

    /// <summary>
    /// Lazy runs CreateAsync only once, on first access to Value, with a user data folder under
    /// local application data. Every later caller awaits that same task, including a task that
    /// failed.
    /// </summary>
    private static readonly Lazy<Task<CoreWebView2Environment>> EnvironmentTask = new(() =>
        CoreWebView2Environment.CreateAsync(null,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melronex", "Browser", "WebView2"),
            null));

    /// <summary>
    /// Returns "" when the key is missing or its value is not a JSON string, so callers never get
    /// null. For example, {"a":5} with key "a" gives "".
    /// </summary>
    internal static string Text(JsonElement e, string key)
    {
        if (!e.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.String) { return ""; }
        return value.GetString()!;
    }

    private async void BrowserNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // The deferral makes WebView2 wait for the awaits below; it is released in finally on
        // every path.
        var deferral = e.GetDeferral();
        MainWindow? popup = null;
        try
        {
            // Marking the request handled stops WebView2 from opening its own default popup
            // window.
            e.Handled = true;
            if (e.Uri == "about:blank" || BrowserAddress.TryParse(e.Uri, out _))
            {
                popup = new MainWindow { suppliedByOpener = true };
                popup.Show();
                await popup.InitializeBrowserAsync();
                // NewWindow is assigned only if the popup is still open. Otherwise the request
                // finishes without a target window.
                if (!popup.closed) { e.NewWindow = popup.Web.CoreWebView2; }
            }
            else { ShowNotice("このリンクの形式はサポートしていません。"); }
        }
        catch (Exception ex)
        {
            SupportLog.Current.Write("PopupFailed", "Error", windowId, exception: ex);
            // Closes a popup that was already shown, so a failure leaves no empty window behind.
            popup?.Close();
            ShowNotice("新しい画面を開けませんでした: " + ex.Message);
        }
        finally { deferral.Dispose(); }
    }

    private void UpdateNavigation()
    {
        if (closed || Web.CoreWebView2 is not { } core) { return; }
        AddressBox.Text = core.Source;
        UpdateLlmSelection(core.Source);
        var capture = CaptureProvider.ForPromptUrl(core.Source);
        PromptInjectionEnabled.IsEnabled = capture is not null;
        // For the gemini-workspace capture, the label depends on the host. For example,
        // docs.google.com/spreadsheets/d/x gets the spreadsheet label, and other docs.google.com
        // paths or unknown hosts get the Documents label.
        var name = capture?.Slug == "gemini-workspace" ? new Uri(core.Source).Host switch
        {
            "mail.google.com" => "Gemini（Gmail）",
            "admin.google.com" => "Gemini（管理コンソール）",
            "docs.google.com" when new Uri(core.Source).AbsolutePath.StartsWith("/spreadsheets/", StringComparison.Ordinal) => "Gemini（Googleスプレッドシート）",
            _ => "Gemini（Googleドキュメント）"
        } : capture?.Name;
        PromptTestStatus.Text = capture == null
            ? "通常のLLM会話ページを開いてください。"
            : $"{name} {PromptModeDescription}";
        captureTimer.Start();
        BackButton.IsEnabled = core.CanGoBack;
        ForwardButton.IsEnabled = core.CanGoForward;
    }

    private void UpdateLlmSelection(string url)
    {
        // Sets Tag, ToolTip and the automation name together, so the visual state and the
        // accessible name stay the same. Muse always gets an extra note added to its tooltip.
        void SetSelection(Button button, string name, bool selected)
        {
            button.Tag = selected ? "Selected" : null;
            button.ToolTip = selected ? name + "を表示中" : name + "に切り替える";
            button.ToolTip += name == "Muse" ? "（会話を自動保存・ログイン先へ同期。追加指示・添付保存は未対応）" : "";
            AutomationProperties.SetName(button, selected ? name + "（表示中）" : name);
        }
        string? host = Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            && uri.IsDefaultPort && uri.UserInfo.Length == 0 ? uri.Host : null;
        SetSelection(GeminiButton, "Gemini", host == "gemini.google.com");
        SetSelection(ChatGptButton, "ChatGPT", host == "chatgpt.com");
        SetSelection(CopilotButton, "Copilot", host == "copilot.com" || host == "copilot.microsoft.com");
        SetSelection(MuseButton, "Muse", host == "muse.ai");
    }

    private void Navigate(string text)
    {
        if (!BrowserAddress.TryParse(text, out var uri))
        {
            SupportLog.Current.Write("InvalidAddress", "Warning", windowId);
            ShowNotice("有効な HTTP / HTTPS のURLを入力してください。");
            return;
        }
        // Stored even when no core exists yet, so OpenEdgeClick can fall back to it.
        requestedAddress = uri.AbsoluteUri;
        if (Web.CoreWebView2 is { } core)
        {
            try { core.Navigate(requestedAddress); }
            catch (Exception ex)
            {
                SupportLog.Current.Write("NavigationFailed", "Error", windowId, exception: ex);
                ShowNotice("移動できませんでした: " + ex.Message);
            }
        }
    }

    private void BackClick(object sender, RoutedEventArgs e)
    {
        if (Web.CoreWebView2?.CanGoBack == true) { Web.CoreWebView2.GoBack(); }
    }

    private void ForwardClick(object sender, RoutedEventArgs e)
    {
        if (Web.CoreWebView2?.CanGoForward == true) { Web.CoreWebView2.GoForward(); }
    }

    private void ReloadClick(object sender, RoutedEventArgs e)
    {
        if (Web.CoreWebView2 is not { } core) { return; }
        // While a page is loading, the button stops the load instead, which matches the 停止 label
        // set during a switch.
        if (loading) { core.Stop(); return; }
        core.Reload();
    }

    private async void HomeClick(object sender, RoutedEventArgs e) => await SwitchLlmAsync(GeminiUrl);

    private async void ChatGptClick(object sender, RoutedEventArgs e) => await SwitchLlmAsync("https://chatgpt.com/");

    private async void CopilotClick(object sender, RoutedEventArgs e) => await SwitchLlmAsync("https://copilot.com/chat");

    private async void MuseClick(object sender, RoutedEventArgs e) => await SwitchLlmAsync("https://muse.ai/");

    private async Task SwitchLlmAsync(string url)
    {
        // switchingLlm blocks a second switch from starting while this one is still awaiting.
        // Views are keyed by the exact URL string.
        if (closed || switchingLlm || reviewing) { return; }
        switchingLlm = true;
        var previous = Web;
        WebView2? created = null;
        try
        {
            await InitializeBrowserAsync();
            if (closed) { return; }
            if (!llmViews.TryGetValue(url, out var target))
            {
                // The new view becomes Web before it is initialized. If initialization throws, the
                // catch block restores previous.
                BrowserHost.Children.Add(target = created = new WebView2());
                Web = target;
                previous.Visibility = Visibility.Hidden;
                await InitializeCoreAsync(target, url, false);
                // A view whose initialization ends after the window closed is disposed here. It is
                // not yet in llmViews, so WindowClosed would not dispose it.
                if (closed) { target.Dispose(); return; }
                llmViews.Add(url, target);
            }
            else
            {
                Web = target;
                previous.Visibility = Visibility.Hidden;
                target.Visibility = Visibility.Visible;
            }
            // Clears the displayed keys and disables review, because that capture state belonged
            // to the view that was shown before.
            displayedKeys = Array.Empty<string>();
            ReviewCapture.IsEnabled = false;
            NoticePanel.Visibility = Visibility.Collapsed;
            // Reads the loading state of the new core from pageLoading. A core with no entry
            // counts as not loading.
            loading = pageLoading.GetValueOrDefault(Web.CoreWebView2);
            ReloadButton.Content = loading ? "停止" : "更新";
            Title = Web.CoreWebView2.DocumentTitle + " — Melronex Browser " + LicenseRuntime.AppVersion;
            RefreshAiTemplates();
            // Calls SetPromptModeAsync for each key, iterating over a copy of the keys.
            foreach (var key in promptModeScripts.Keys.ToArray()) { await SetPromptModeAsync(key); }
            UpdateNavigation();
            CaptureStatus.Text = "画面を切り替えました。表示中の会話を取得します。";
            Web.Focus();
        }
        catch (Exception ex)
        {
            // Removes only the view created during this call. A view that was already cached stays
            // in llmViews.
            if (created != null)
            {
                BrowserHost.Children.Remove(created);
                created.Dispose();
            }
            Web = previous;
            if (!closed)
            {
                previous.Visibility = Visibility.Visible;
                UpdateNavigation();
                ShowNotice("画面を切り替えられませんでした: " + ex.Message);
            }
        }
        finally { switchingLlm = false; }
    }

    private void GoClick(object sender, RoutedEventArgs e) => Navigate(AddressBox.Text);

    private void NewWindowClick(object sender, RoutedEventArgs e) => new MainWindow().Show();

    private void AddressKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) { return; }
        Navigate(AddressBox.Text);
        e.Handled = true;
    }

    private void WindowKeyDown(object sender, KeyEventArgs e)
    {
        // Alt combinations arrive as Key.System with the real key in SystemKey, so Alt+Left still
        // resolves here.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var action = Shortcut(key, Keyboard.Modifiers);
        if (action == null) { return; }
        action();
        e.Handled = true;
    }

    private Action? Shortcut(Key key, ModifierKeys modifiers)
    {
        // Modifiers must match exactly. For example, Ctrl+Shift+L gives null, and the key passes
        // through unhandled.
        return key switch
        {
            Key.L when modifiers == ModifierKeys.Control => () => { AddressBox.Focus(); AddressBox.SelectAll(); },
            Key.N when modifiers == ModifierKeys.Control => () => NewWindowClick(this, new RoutedEventArgs()),
            Key.Left when modifiers == ModifierKeys.Alt => () => BackClick(this, new RoutedEventArgs()),
            Key.Right when modifiers == ModifierKeys.Alt => () => ForwardClick(this, new RoutedEventArgs()),
            Key.F5 when modifiers == ModifierKeys.None => () => ReloadClick(this, new RoutedEventArgs()),
            _ => null
        };
    }

    private void OpenEdgeClick(object sender, RoutedEventArgs e)
    {
        // The external browser is refused when either the file block or the microphone block is
        // active.
        if (LicenseRuntime.Current.EffectiveInputRestrictions is { } policy && (policy.BlockFiles || policy.BlockMicrophone))
        {
            ShowNotice("管理者の禁止設定が適用されているため、外部ブラウザを開く操作は利用できません。");
            return;
        }
        // Falls back to requestedAddress when no core exists. If neither address parses, the
        // method returns silently.
        if (!BrowserAddress.TryParse(Web.CoreWebView2?.Source ?? requestedAddress, out var uri)) { return; }
        try
        {
            // The microsoft-edge: scheme launched through the shell passes the URL to Edge.
            Process.Start(new ProcessStartInfo("microsoft-edge:" + uri.AbsoluteUri) { UseShellExecute = true });
            SupportLog.Current.Write("OpenedInEdge", "Information", windowId, uri.AbsoluteUri);
            StatusText.Text = "Edgeで開きました。Edgeのログイン状態はこのアプリとは別です。";
        }
        catch (Exception ex) { SupportLog.Current.Write("OpenEdgeFailed", "Error", windowId, exception: ex); ShowNotice("Edgeを起動できませんでした: " + ex.Message); }
    }

    private void ShowInitializationError(Exception ex)
    {
        SupportLog.Current.Write("BrowserInitializationFailed", "Error", windowId, exception: ex);
        // The failure is logged even after closing, but the window UI is left alone once closed.
        if (closed) { return; }
        StatusText.Text = "ブラウザを起動できませんでした";
        ShowNotice("Microsoft Edge WebView2 Runtimeが必要です。導入後にアプリを起動し直してください。\n" + ex.Message);
    }

    private void ShowNotice(string message)
    {
        NoticeText.Text = message;
        NoticePanel.Visibility = Visibility.Visible;
    }

    private void DismissNoticeClick(object sender, RoutedEventArgs e)
    {
        NoticePanel.Visibility = Visibility.Collapsed;
        NoticeText.Text = string.Empty;
    }

    private void WindowClosed(object? sender, EventArgs e)
    {
        // Set first, so handlers and awaits that are still pending see the window as closed.
        closed = true;
        ServerSync.Current.Changed -= UpdateSyncStatus;
        StopConversationCapture();
        SupportLog.Current.StatusChanged -= UpdateLogStatus;
        SupportLog.Current.Write("WindowClosed", "Information", windowId);
        // Distinct disposes a view only once, even if it is stored under more than one key.
        foreach (var view in llmViews.Values.Distinct()) { view.Dispose(); }
        ((App)Application.Current).ExitIfNoWindows();
    }
}
