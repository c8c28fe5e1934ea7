/*
 * Builds a WPF login panel that takes its choices from the saved login history and hands the
 * chosen service, ID and password to a caller-supplied authenticate callback. The service box
 * lists the distinct services found in history, with "general" shown as "www". It starts at the
 * given initial value or the stored last server. Editing the service text clears the ID, password
 * and checkbox, then reloads the ID list for that service, and picking an ID fills in its saved
 * password. A true result from authenticate saves the history entry and calls complete; false
 * shows a restart message.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Melronex.Browser;

public sealed class LoginForm : StackPanel
{
    public LoginForm(string? initial, Func<string, string, string, Task<bool>> authenticate,
        Action complete)
    {
        // Editable so a service not yet in history can be typed; mapping "general" to "www" before
        // Distinct makes both appear as one item.
        ComboBox service = new() { IsEditable = true,
            ItemsSource = LoginHistory.Read().Select(x => x.Service == "general" ? "www" : x.Service).Distinct().ToArray()
        };
        // A null initial falls back to LastServer, which itself yields "www" when the stored file
        // cannot be read.
        service.Text = initial ?? LoginHistory.LastServer();
        ComboBox id = new() { IsEditable = true };
        PasswordBox password = new();
        Children.Add(new TextBlock { Text = "ログインID" });
        Children.Add(id);
        Children.Add(new TextBlock { Text = "パスワード", Margin = new Thickness(0, 12, 0, 4) });
        Children.Add(password);
        TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
        Button login = new() { Content = "ログイン", IsDefault = true,
            Margin = new Thickness(0, 12, 0, 8) };
        Children.Add(login);
        Children.Add(new TextBlock { Text = "接続先", Margin = new Thickness(0, 8, 0, 4) });
        Children.Add(service);
        CheckBox savePassword;
        StackPanel advanced = new();
        advanced.Children.Add(savePassword = new CheckBox {
            Content = "パスワードをこのPCに保存する", Margin = new Thickness(0, 8, 0, 4) });
        Children.Add(new Expander { Header = "ログイン設定", Content = advanced,
            Margin = new Thickness(0, 8, 0, 0) });
        Children.Add(status);

        // Reloads the ID list with the login IDs saved under the current normalized service; if
        // Service() throws on unusable text, the list is emptied instead.
        void Clear()
        {
            id.Text = "";
            password.Clear();
            savePassword.IsChecked = false;
            try
            {
                id.ItemsSource = LoginHistory.Read().Where(x=>(x.Service=="general"?"www":x.Service)==Service()).Select(x => x.LoginId).Distinct().ToArray();
            }
            catch { id.ItemsSource = Array.Empty<string>(); }
        }
        void FieldChanged(object sender, TextChangedEventArgs e)
        {
            // The handler is routed on the combo, so the source check keeps it to text edits from
            // a text box inside it.
            if (e.OriginalSource is TextBox) { Clear(); status.Text = ""; }
        }
        void ServiceChanged(object? sender, KeyboardFocusChangedEventArgs e)
        {
            // Failures, such as text that does not normalize, are swallowed so that a focus change
            // never throws.
            try { LoginHistory.SetLastServer(Service()); } catch { }
        }
        service.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(FieldChanged));
        service.LostKeyboardFocus += ServiceChanged;
        id.SelectionChanged += (_, _) =>
        {
            if (id.SelectedItem is not string value) return;
            // Uses the same "general" to "www" mapping as the item lists, so entries saved under
            // either name match.
            var item = LoginHistory.Read().FirstOrDefault(x =>(x.Service=="general"?"www":x.Service)==Service()&&x.LoginId == value);
            password.Password = item?.Password ?? "";
            // A null stored password means none was saved, so the box stays unticked.
            savePassword.IsChecked = item?.Password is not null;
        };
        // Fills the ID list for the starting service before any typing happens.
        Clear();
        login.Click += async (_, _) =>
        {
            // A whitespace-only ID is rejected, but a password of any nonzero length is accepted
            // as typed.
            if (string.IsNullOrWhiteSpace(id.Text) || password.Password.Length == 0)
            { status.Text = "ログインIDとパスワードを入力してください。"; return; }
            // Disabling the whole panel blocks a second click while awaiting; the finally block
            // turns it back on.
            IsEnabled = false; status.Text = "ログインしています…";
            using LoginDiagnostics diagnostics = new(service.Text.Trim().Length == 0 ? "www" : SafeService());
            try
            {
                string selected = Service(), loginId = id.Text.Trim(), secret = password.Password;
                LoginDiagnostics.Step("接続先の保存");
                // Stored before authenticating, so the choice persists even when login fails or
                // returns false.
                LoginHistory.SetLastServer(selected);
                // ConfigureAwait(true) resumes on the UI thread, which the status and control
                // updates that follow require.
                if (!await authenticate(selected, loginId, secret).ConfigureAwait(true))
                {
                    status.Text = "接続先を変更しました。ブラウザの全ウィンドウを閉じて起動し直すと、この接続先でログインできます。";
                    return;
                }
                LoginDiagnostics.Step("ログイン履歴の保存");
                // The password is kept only when the box is ticked; the server is read from
                // ServerSync after authentication.
                LoginHistory.Save(new(selected, ServerSync.Current.Server, loginId, savePassword.IsChecked == true
                    ? secret : null));
                SupportLog.Current.Write("LoginSucceeded", detail: new { server = selected });
                complete();
            }
            catch (Exception error)
            // IOException messages (license, site or service refusals) are shown as they are, as
            // the startup window does; any other failure shows the generic text.
            { diagnostics.Fail(error); status.Text = error is IOException ? error.Message : "ログインできませんでした。接続先・ID・パスワードを確認してください。"; }
            finally { password.Clear(); IsEnabled = true; }
        };

        // Throws when Normalize rejects the text; the callers above either catch it or run inside
        // the try.
        string Service() => ServiceProfiles.Normalize(service.Text);
        string SafeService()
        {
            try { return Service(); }
            catch { return "[invalid]"; }
        }
    }
}
