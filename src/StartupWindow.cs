/*
 * WPF dialog that decides how the app starts: free without login, login to a service, or an
 * automatic repeat of the last choice on load. Each screen is built by clearing and refilling one
 * panel. Actions go through Run, which sets busy, disables the panel and shows failures in a
 * status text. Successful paths end in Finish, which stores the choice and preferences and closes
 * the dialog with DialogResult true.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace Melronex.Browser;

public sealed class StartupWindow : Window
{
    private readonly StackPanel panel;
    private bool busy;
    private readonly CheckBox skip;

    public StartupWindow()
    {
        panel = new StackPanel { Margin = new Thickness(24) };
        skip = new CheckBox { Content = "次回からこの画面を省略する", Margin = new Thickness(0, 12, 0, 0) };
        Title = "Melronex — 利用開始"; Width = 560; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterScreen; Content = panel;
        // Closing is blocked while an action is running.
        Closing += (_, e) => { if (busy) e.Cancel = true; };
        // The menu is built before Loaded, so it stays visible when automatic start does nothing.
        Choose();
        Loaded += async (_, _) => await TryAutomaticAsync();
    }

    private async Task TryAutomaticAsync() {
        // A pending one-shot service wins over the skip preference and opens the login form for
        // that service.
        string? next = StartupMemory.TakeNext();
        if (next is not null) { Site(next); return; }
        EditionPreferences saved = EditionPreferences.Read();
        if (!saved.SkipStartup) return;
        string previous = StartupMemory.Previous() ?? "general";
        // A free previous choice goes straight to the free path. Anything else, or a saved paid
        // edition, re-authenticates below.
        if (previous == "general" && !saved.Paid) { await Run(Status(), StartFreeAsync); return; }
        panel.Children.Clear(); Heading("前回の利用先で認証しています");
        TextBlock status = Status();
        await Run(status, async () => {
            // Reset, profile selection, edition choice and refresh happen in the same order as in
            // the login handler.
            await LicenseRuntime.Current.ResetForStartupAsync();
            if (previous == "general") ServiceProfiles.SelectGeneral(); else await ServiceProfiles.SelectAsync(previous);
            LicenseRuntime.Current.SelectEdition(paid: true);
            await LicenseRuntime.Current.RefreshAsync();
            if (LicenseRuntime.Current.IsSite) { if (LicenseRuntime.Current.Allowed) Finish(); else Site(previous); return; }
            // A general session is restored only once the license is allowed. A restore failure is
            // logged, and the check below then sends the user to the login form.
            if (LicenseRuntime.Current.Allowed) try { if (await StartupMemory.RestoreGeneralAsync()) await LicenseRuntime.Current.RefreshAsync(); }
                catch (Exception exception) { SupportLog.Current.Write("PaidSessionRestoreUnavailable", "Warning", exception: exception); }
            // "general" becomes "www" because Resolve treats only "www" as general mode. Passing
            // "general" would give a site named general.
            if (!LicenseRuntime.Current.Allowed || !ServerSync.Current.IsAuthenticated) { Site(previous == "general" ? "www" : previous); return; }
            Finish();
        });
        // Site clears the panel, so the status block is still present only when the action stayed
        // on this screen, for example after an error.
        if (panel.Children.Contains(status)) {
            Button("認証画面へ", () => Site(previous == "general" ? "www" : previous));
            Button("利用方法を選び直す", Choose);
        }
    }

    private void Finish() {
        StartupMemory.Remember();
        // The saved skip flag and paid request are what TryAutomaticAsync reads on the next start.
        new EditionPreferences(skip.IsChecked == true, LicenseRuntime.Current.PaidRequested).Save();
        // busy is cleared before DialogResult closes the window. Otherwise the Closing handler
        // would cancel the close, because Finish runs inside Run while busy is true.
        busy = false; DialogResult = true;
    }
    private async Task StartFreeAsync() {
        await LicenseRuntime.Current.ResetForStartupAsync();
        ServiceProfiles.SelectGeneral();
        LicenseRuntime.Current.SelectEdition(paid: false);
        // A failed input-policy cleanup is logged and does not stop free start.
        try { await LicenseRuntime.Current.RestoreInputPolicyAsync(); }
        catch (Exception exception) { SupportLog.Current.Write("FreeInputPolicyCleanupUnavailable", "Warning", exception: exception); }
        Finish();
    }
    private void Heading(string text) => panel.Children.Add(new TextBlock { Text = text, FontSize = 20, Margin = new Thickness(0,0,0,16), TextWrapping = TextWrapping.Wrap });
    private void Button(string text, Action click) { var b = new Button { Content = text, Margin = new Thickness(0,5,0,5) }; b.Click += (_, _) => click(); panel.Children.Add(b); }
    private void ButtonRow(string leftText, Action leftClick, string rightText, Action rightClick) {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var left = new Button { Content = leftText, Margin = new Thickness(0,5,5,5) };
        var right = new Button { Content = rightText, Margin = new Thickness(5,5,0,5) };
        left.Click += (_, _) => leftClick(); right.Click += (_, _) => rightClick();
        Grid.SetColumn(right, 1); grid.Children.Add(left); grid.Children.Add(right); panel.Children.Add(grid);
    }
    private TextBlock Status() { var t = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 8) }; panel.Children.Add(t); return t; }
    private async Task Run(TextBlock status, Func<Task> action) {
        // A second call while busy is dropped without running its action.
        if (busy) return; busy = true; panel.IsEnabled = false; status.Text = "接続・利用資格を確認しています…";
        try { await action(); }
        catch (Exception e) { status.Text = e is IOException ? e.Message : "処理を完了できませんでした。接続状態・入力内容をご確認ください。"; }
        finally { busy = false; panel.IsEnabled = true; }
    }
    /// <summary>
    /// Rebuilding the menu also reloads the skip checkbox from the saved preferences.
    /// </summary>
    private void Choose() {
        panel.Children.Clear(); Heading("シルエルブラウザ — 利用方法を選択");
        panel.Children.Add(new TextBlock {
            Text = "無償版：期限・会員登録なし。Gemini・ChatGPT・Copilotの利用と会話の自動PC保存。\n\n有償版：サーバープロンプト、質問履歴から入力、Word出力、AI別保存、会話確認・保存。評価期間中も同じ機能を試せます。",
            TextWrapping = TextWrapping.Wrap
        });
        // 「はじめる」「ログイン」を同じ高さで横に並べ、会員登録は
        // ログイン系と混同しないよう別の文言・別の行に置く。
        ButtonRow("ログインせずに使う", () => _ = Run(Status(), StartFreeAsync), "ログイン", () => Site());
        panel.Children.Add(new TextBlock { Text = "端末の利用確認として、PCの端末ID・アプリのバージョン・起動確認日時を送信します。会話内容・LLMの種類・メッセージ数は送信しません。シルエルに接続できない場合は、次回接続時に送ります。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,12,0,0) });
        skip.IsChecked = EditionPreferences.Read().SkipStartup; panel.Children.Add(skip);
        // Creating an account opens the member page and leaves the dialog open.
        Button("新しいアカウントを作る", () => RegistrationDialog.OpenMemberPage(this));
        Button("キャンセル", () => DialogResult = false);
    }
    private void AddLoginNavigation() => Button("戻る", Choose);
    private void Site(string? previous = null) {
        panel.Children.Clear();
        // A previous choice of "general" is prefilled as "www". Finish is handed to the form
        // together with the login handler.
        panel.Children.Add(new LoginForm(previous == "general" ? "www" : previous, async (service, id, password) => {
            LoginDiagnostics.Step("認証の準備");
            await LicenseRuntime.Current.ResetForStartupAsync();
            await ServiceProfiles.SelectAsync(service);
            LicenseRuntime.Current.SelectEdition(paid: true);
            // After selection, IsSite decides between site login and general login.
            if (LicenseRuntime.Current.IsSite) await LicenseRuntime.Current.LoginSiteAsync(id, password);
            else await LicenseRuntime.Current.LoginGeneralAsync(id, password);
            await LicenseRuntime.Current.RefreshAsync();
            // A denied or unsynchronised result is raised as IOException with the license message,
            // which the login form shows while it stays open.
            if (!LicenseRuntime.Current.Allowed || !ServerSync.Current.IsAuthenticated) throw new IOException(LicenseRuntime.Current.Message);
            return true;
        }, Finish));
        // The back button below the form returns to the menu.
        AddLoginNavigation();
    }
    // MVVMではない通常のWPF/WebView2アプリなので、2つの引数はこのイベントで
    // 必要な senderと EventArgs、つまりイベントそのものの入り口用パラメータ。
#pragma warning disable IDE0060
    private void OnClosing(object? sender, CancelEventArgs e) { if (busy) e.Cancel = true; }
    private async void OnLoaded(object sender, RoutedEventArgs e) => await TryAutomaticAsync();
#pragma warning restore IDE0060
}
