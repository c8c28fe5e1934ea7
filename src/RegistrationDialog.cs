/*
 * Shows the account-registration window, or opens the member web page instead when the license is
 * not a site license. ShowFirst shows the window only once per registration id, using a marker
 * file. Show builds the WPF form in code and checks the email and password locally. It then calls
 * ServerSync.RegisterAsync and refreshes LicenseRuntime on success. The login button closes the
 * window, and the login dialog opens only after ShowDialog returns. Password fields are wiped
 * after each attempt and again after the window closes.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace Melronex.Browser;

public static class RegistrationDialog
{
    public static void ShowFirst(Window? owner)
    {
        var claims = LicenseRuntime.Current.Claims;
        // Without claims there is no registration id to key the marker on, so nothing is shown.
        if (claims is null) return;
        var marker = Path.Combine(DeviceIdentity.Folder, "registration-prompt-" + claims.RegistrationId);
        if (File.Exists(marker)) return;
        Show(owner);
        // The marker is written after the window closes, whatever the user chose; a failed write
        // is ignored, so the prompt simply returns next time.
        try { File.WriteAllText(marker, "shown"); } catch (IOException) { }
    }

    public static void Show(Window? owner)
    {
        // Set by the login button and read only after ShowDialog returns, so the login dialog
        // never stacks on this modal window.
        var goLogin = false;
        if (!LicenseRuntime.Current.IsSite) { OpenMemberPage(owner); return; }
        if (LicenseRuntime.Current.DevelopmentMode) { MessageBox.Show(owner, "ユーザー登録の検証にはサーバー公開鍵を設定してください。"); return; }
        var dialog = new Window { Owner = owner, Title = "ルミナの新規アカウント登録", Width = 540, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new StackPanel { Margin = new Thickness(24) };
        // Local helper that appends a caption and a text box to the panel in order and returns the
        // box.
        TextBox Label(string label)
        {
            panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 12, 0, 4) });
            var text = new TextBox();
            panel.Children.Add(text);
            return text;
        }
        panel.Children.Add(new TextBlock { Text = "まだルミナIDをお持ちでない方は、Eメールアドレスで新規登録できます。無料評価期間中は登録せずに利用できます。", TextWrapping = TextWrapping.Wrap });
        var id = Label("ルミナID（Eメールアドレス）");
        id.MaxLength = 200;
        panel.Children.Add(new TextBlock { Text = "例：user@example.com。このアドレスをログインと画面表示に使います。", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = "パスワード（12〜256文字）", Margin = new Thickness(0, 12, 0, 4) });
        var password = new PasswordBox();
        panel.Children.Add(password);
        // Hidden plain-text twins of the password boxes; the reveal handlers copy text back and
        // forth and swap which pair is visible.
        var plain = new TextBox { Visibility = Visibility.Collapsed };
        panel.Children.Add(plain);
        panel.Children.Add(new TextBlock { Text = "パスワード（確認用・もう一度入力）", Margin = new Thickness(0, 12, 0, 4) });
        var confirm = new PasswordBox();
        panel.Children.Add(confirm);
        var plainConfirm = new TextBox { Visibility = Visibility.Collapsed };
        panel.Children.Add(plainConfirm);
        var reveal = new CheckBox { Content = "パスワードを表示する", Margin = new Thickness(0, 8, 0, 0) };
        panel.Children.Add(reveal);
        reveal.Checked += (_, _) =>
        {
            plain.Text = password.Password;
            plainConfirm.Text = confirm.Password;
            password.Visibility = confirm.Visibility = Visibility.Collapsed;
            plain.Visibility = plainConfirm.Visibility = Visibility.Visible;
        };
        reveal.Unchecked += (_, _) =>
        {
            // Copied back before the plain boxes are cleared, so text typed while revealed is kept
            // in the masked boxes.
            password.Password = plain.Text;
            confirm.Password = plainConfirm.Text;
            plain.Clear(); plainConfirm.Clear();
            password.Visibility = confirm.Visibility = Visibility.Visible;
            plain.Visibility = plainConfirm.Visibility = Visibility.Collapsed;
        };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) };
        panel.Children.Add(status);
        var register = new Button { Content = "アカウントを作成する" };
        panel.Children.Add(register);
        var existing = new Button { Content = "すでにIDをお持ちの方：ログイン", Margin = new Thickness(0, 8, 0, 0) };
        panel.Children.Add(existing);
        existing.Click += (_, _) => { goLogin = true; dialog.DialogResult = false; };
        var skip = new Button { Content = LicenseRuntime.Current.Allowed ? "登録せず無料で利用する" : "登録せず戻る", Margin = new Thickness(0, 8, 0, 0) };
        panel.Children.Add(skip);
        skip.Click += (_, _) => dialog.DialogResult = false;
        register.Click += async (_, _) =>
        {
            var loginId = id.Text.Trim();
            // Reads whichever pair is visible, since only that pair holds current input while
            // revealed.
            var value = reveal.IsChecked == true ? plain.Text : password.Password;
            var check = reveal.IsChecked == true ? plainConfirm.Text : confirm.Password;
            if (!Regex.IsMatch(loginId, @"^[A-Za-z0-9.!#$%&'*+/=?^_`{|}~-]+@[A-Za-z0-9](?:[A-Za-z0-9-]*[A-Za-z0-9])?(?:\.[A-Za-z0-9](?:[A-Za-z0-9-]*[A-Za-z0-9])?)+$") || loginId.Length > 200) { status.Text = "ルミナIDには有効なEメールアドレスを入力してください。"; return; }
            if (value.Length < 12 || value.Length > 256) { status.Text = "パスワードは12〜256文字で入力してください。"; return; }
            if (value != check) { status.Text = "2つのパスワードが一致しません。入力を確認してください。"; return; }
            // Disabling every button during the await stops a second submission or a close
            // mid-request; finally turns them back on.
            skip.IsEnabled = existing.IsEnabled = register.IsEnabled = false;
            try
            {
                // The same trimmed email is sent as both the second and third arguments.
                await ServerSync.Current.RegisterAsync(LicenseRuntime.Current.ServerUrl, loginId, loginId, value);
                password.Clear();
                await LicenseRuntime.Current.RefreshAsync();
                dialog.DialogResult = true;
            }
            catch (HttpRequestException error) when (error.StatusCode == HttpStatusCode.Conflict)
            { status.Text = "このIDまたは端末は登録済みです。「すでにIDをお持ちの方：ログイン」からお進みください。"; }
            catch
            { status.Text = "登録を完了できませんでした。接続状態をご確認ください。作成済みの場合はログインしてください。"; }
            finally { password.Clear(); confirm.Clear(); plain.Clear(); plainConfirm.Clear(); skip.IsEnabled = existing.IsEnabled = register.IsEnabled = true; }
        };
        dialog.Content = panel;
        dialog.ShowDialog();
        // Cleared again because skip, login or the window's close box end the dialog without
        // running the click handler's finally.
        password.Clear(); confirm.Clear(); plain.Clear(); plainConfirm.Clear();
        if (goLogin)
        {
            ServerLoginDialog.Show(owner);
            LicenseRuntime.Current.RefreshAsync();
        }
    }
    public static void OpenMemberPage(Window? owner)
    {
        // UseShellExecute lets the shell open the page in the default browser; on failure the
        // message shows the address for manual entry.
        try { Process.Start(new ProcessStartInfo("https://www.vendor.example/member.html") { UseShellExecute = true }); }
        catch { MessageBox.Show(owner, "会員ページを開けませんでした。https://www.vendor.example/member.html を開いてください。"); }
    }
}
