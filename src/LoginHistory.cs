/*
 * Persists the last chosen service and a list of saved logins as Protect-written files in
 * DeviceIdentity.Folder, and builds a reusable picker over that list. Read turns a missing,
 * unreadable or undeserializable file into an empty list, so callers get no error from it. Save
 * and the delete button both reread, edit and rewrite the whole list.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace Melronex.Browser;

/// <summary>
/// A null Password means no password was saved; ToString is the text the picker combo shows.
/// </summary>
public sealed record SavedLogin(string Service, string Server, string LoginId, string? Password)
{
    public override string ToString()=>$"{LoginId} — {Server}";
}

public static class LoginHistory
{
    private static string LastFile => Path.Combine(DeviceIdentity.Folder,"login-server.bin");
    public static string LastServer()
    {
        // Any read, decode or normalize failure falls back to "www".
        try { return ServiceProfiles.Normalize(Encoding.UTF8.GetString(Protect.Read(LastFile))); }
        catch { return "www"; }
    }
    public static void SetLastServer(string service)
    {
        // Normalizing first means unusable text throws before any file is touched.
        string normalized=ServiceProfiles.Normalize(service);
        Directory.CreateDirectory(DeviceIdentity.Folder);
        Protect.Write(LastFile,Encoding.UTF8.GetBytes(normalized));
    }
    private static string FileName => Path.Combine(DeviceIdentity.Folder, "login-history.bin");
    public static List<SavedLogin> Read()
    {
        try
        {
            if (!File.Exists(FileName)) return new();
            return JsonSerializer.Deserialize<List<SavedLogin>>(Protect.Read(FileName)) ?? new();
        }
        catch { return new(); }
    }
    private static void Write(List<SavedLogin> items)
    {
        Directory.CreateDirectory(DeviceIdentity.Folder);
        Protect.Write(FileName, JsonSerializer.SerializeToUtf8Bytes(items));
    }
    public static void Save(SavedLogin value)
    {
        var items = Read();
        // Entries are keyed by Server and LoginId, not Service, so the new value replaces any
        // match and goes first, keeping the list newest-first without duplicates.
        items.RemoveAll(x => x.Server==value.Server && x.LoginId==value.LoginId);
        items.Insert(0, value);
        Write(items);
    }
    /// <summary>
    /// Adds a label, a combo, a delete button and a checkbox to the panel in that order, and
    /// returns the checkbox so the caller can read its state.
    /// </summary>
    public static CheckBox AddControls(StackPanel panel,Func<SavedLogin,bool> filter,
        Action<SavedLogin> select,TextBox? serverField=null)
    {
        panel.Children.Add(new TextBlock { Text="以前ログインしたIDを選ぶ",Margin=new Thickness(0,12,0,4)});
        ComboBox choice=new() { ItemsSource=Read().Where(filter).ToArray() };
        panel.Children.Add(choice);
        if (serverField is not null)
            serverField.TextChanged += (_,_)=>choice.ItemsSource=Read().Where(filter).ToArray();
        CheckBox remember=new() { Content="パスワードもこのWindowsユーザー用に暗号化して保存する", Margin=new Thickness(0,8,0,4) };
        choice.SelectionChanged += (_,_)=>
        {
            if (choice.SelectedItem is not SavedLogin value) return;
            select(value);
            remember.IsChecked=value.Password!=null;
        };
        Button deleteChoice=new() { Content="選択した履歴を削除",Margin=new Thickness(0,4,0,4) };
        deleteChoice.Click += (_,_)=>
        {
            if (choice.SelectedItem is not SavedLogin value) return;
            var items=Read();
            items.RemoveAll(x=>x.Server==value.Server && x.LoginId==value.LoginId);
            Write(items);
            choice.ItemsSource=items.Where(filter).ToArray();
            // Passes the deleted entry back with a blank ID and no password so the caller's fields
            // clear while service and server stay.
            select(value with {LoginId="",Password=null});
            remember.IsChecked=false;
        };
        panel.Children.Add(deleteChoice);
        panel.Children.Add(remember);
        return remember;
    }
}
