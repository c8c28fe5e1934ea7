/*
 * Runs conversation capture for the main window. A timer tick reads the views and then the
 * conversation. A retry click runs that loop again. A review click takes a DOM snapshot of the
 * page through DevTools Runtime.evaluate, shows the Markdown in a preview and writes it out with
 * rendered images and attachments. Automatic image saving uses the same snapshot for chosen
 * records and limits retries per record through imageAttempts. The flags capturePolling,
 * reviewing, threadExporting and closed are shared guards that keep these flows from overlapping.
 * The rest builds the favorites manager with its Edge and Bookmarks imports, and switches history
 * storage between one folder and per-provider folders.
 */
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;

namespace Melronex.Browser;

public partial class MainWindow
{
    private sealed partial record DomImageSnapshot(CapturedTurn[] Turns,ThreadMarkdownImage[] Images,ThreadAttachment[] Attachments,bool Busy,string? Error);

    /// <summary>
    /// Timer handler. It returns at once while a poll, review or export is running, so passes never
    /// overlap. The do-while loop runs another pass when a retry was requested during this one,
    /// unless the window closed or a review began. capturePolling is cleared in finally on every
    /// path, including after CaptureError.
    /// </summary>
    private async void CaptureTick(object? sender,EventArgs e)
    {
        if(capturePolling||reviewing||threadExporting||closed)return;
        capturePolling=true;try
        {do
        {
            // The flag is read and cleared before the awaits, so a retry clicked mid-pass sets it
            // again and the loop condition catches it.
            bool manual=retryRequested;retryRequested=false;
            if(manual)CaptureStatus.Text="会話を再取得しています…";
            await ReadMuseViewsAsync();
            await ReadConversationAsync();
            if(manual&&!closed)
            {
                StatusText.Text=$"再取得を実行しました（{DateTime.Now:HH:mm:ss}）。結果は会話記録欄をご確認ください。";
                SupportLog.Current.Write("ConversationCaptureRetryCompleted","Information",windowId);
            }
        }while(retryRequested&&!closed&&!reviewing);}
        catch(Exception ex){if(!closed)CaptureError(ex);}
        finally{capturePolling=false;}
    }

    /// <summary>
    /// Stops the timer and disables review, so capture stays stopped until RetryCaptureClick
    /// restarts the timer. Stage and provider slug are logged with the error and can be null when
    /// no page is loaded.
    /// </summary>
    private void CaptureError(Exception ex)
    {
        captureTimer.Stop();ReviewCapture.IsEnabled=false;
        CaptureStatus.Text="記録を中断しました: "+ex.Message+" 「取得を再試行」を押してください。";
        SupportLog.Current.Write("ConversationCaptureFailed","Error",windowId,Web.CoreWebView2?.Source,new{ stage=captureStage,provider=CaptureProvider.ForUrl(Web.CoreWebView2?.Source)?.Slug},ex);
    }
    private void RetryCaptureClick(object sender,RoutedEventArgs e)
    {
        // Emptying imageAttempts lifts the per-record throttle, so the next automatic save tries
        // every record straight away.
        imageAttempts.Clear();
        retryDomImages=true;
        retryRequested=true;
        // While a review is open, CaptureTick returns at once and the retry waits in
        // retryRequested until a tick after the review. While a poll is running, that poll's
        // do-while loop picks it up.
        StatusText.Text=reviewing?"会話確認画面を閉じた後に再取得します。": capturePolling?"取得処理の終了後に再取得します。":"会話を再取得しています…";
        SupportLog.Current.Write("ConversationCaptureRetryRequested","Information",windowId);
        // Starting the timer undoes a stop made by CaptureError. The direct call starts the first
        // pass now instead of at the next interval.
        captureTimer.Start();CaptureTick(this,EventArgs.Empty);
    }

    /// <summary>
    /// Paid feature. The payment check runs again after the preview closes and before anything is
    /// written.
    /// </summary>
    private async void ReviewCaptureClick(object sender,RoutedEventArgs e)
    {
        if(!RequirePaid("会話確認・保存"))return;
        if(capturePolling||reviewing||threadExporting)return;
        reviewing=true;
        try
        {
            // Refreshes captured and displayedKeys without image work. With no displayed turns
            // there is nothing to review.
            await ReadConversationAsync(captureImages:false);if(closed||displayedKeys.Length==0)return;
            var core=Web.CoreWebView2;string source=core.Source;var provider=CaptureProvider.ForUrl(source);
            ShowNotice("DOMから会話と図・画像を取得しています。");
            var snapshot=await TakeDomImagesAsync(core,provider);
            // Discards the snapshot if the window closed, the WebView core was replaced, or the
            // page navigated while the script ran.
            if(closed||!ReferenceEquals(core,Web.CoreWebView2)||source!=core.Source)return;
            var turns=snapshot.Turns??Array.Empty<CapturedTurn>();
            // DOM turns must match displayedKeys by position and prompt. For example, 3 keys
            // against 4 turns, or a different second prompt, throws, and the catch sends it to
            // CaptureError.
            if(turns.Length!=displayedKeys.Length||turns.Where((turn,i)=>turn.Prompt!=captured[displayedKeys[i]].Prompt).Any())
                throw new InvalidOperationException("取得中に会話が変わりました。再試行してください。");
            // Each record renders its own Markdown with the DOM response, preferring
            // ResponseMarkdown over Response. Turns are joined with horizontal rules.
            string markdown="# 会話画面の取得スナップショット\n\n"+
                "画面から取得できた範囲です。回答途中・履歴の取得漏れがないか確認してください。\n\n"+
                string.Join("\n---\n\n",displayedKeys.Select((k,i)=>captured[k].Markdown(turns[i].ResponseMarkdown??turns[i].Response)));
            var preview=new Window{Owner=this,Tag="MelronexPaidFeature",Title="取得した会話を確認",Width=850,Height=650,
                WindowStartupLocation=WindowStartupLocation.CenterOwner};
            var panel=new DockPanel{Margin=new Thickness(12)};
            var save=new Button{ Content="この内容をMarkdownへ保存",Margin=new Thickness(0,10,0,0)};
            save.Click+=(_,_)=>preview.DialogResult=true;DockPanel.SetDock(save,Dock.Bottom);panel.Children.Add(save);
            // Only the preview text swaps image placeholders for a note. The unchanged markdown is
            // what gets saved.
            string displayMarkdown=Regex.Replace(markdown,@"!\[図・画像\]\(melronex-image:[a-fA-F0-9-]+\)","（保存時にPNG画像を添付）");
            panel.Children.Add(new TextBox{Text=displayMarkdown,IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
            preview.Content=panel;
            if(preview.ShowDialog()!=true)return;
            if(!RequirePaid("会話確認・保存"))return;
            var dialog=new SaveFileDialog{Filter="Markdown (*.md)|*.md",FileName=$"conversation-{DateTime.Now:yyyyMMdd-HHmmss}.md"};
            if(dialog.ShowDialog(this)!=true)return;
            // Images are rendered only after a file is chosen, using the shared WebView2
            // environment. The file write then runs on a thread-pool thread.
            var images=await ThreadTableImages.RenderAsync(await EnvironmentTask.Value,snapshot.Images??Array.Empty<ThreadMarkdownImage>());
            await Task.Run(()=>ThreadAttachmentExport.Write(dialog.FileName,markdown,images,snapshot.Attachments??Array.Empty<ThreadAttachment>(),GeneratedFileCache.Current));
            // The extra note appears when any rendered image has Error set or any attachment
            // carries an error message.
            CaptureStatus.Text="プレビューの会話・画像・添付ファイルを保存しました。自動記録も継続します。"
                +(images.Any(i=>i.Error)||(snapshot.Attachments??Array.Empty<ThreadAttachment>()).Any(a=>a.Error!=null)?" 取得できなかった項目はMDに明記しました。":"");
        }catch(Exception ex){CaptureError(ex);}finally{reviewing=false;}
    }

    /// <summary>
    /// Marks every captured record Interrupted with a note and saves it. A failed save is logged
    /// and does not stop the remaining records.
    /// </summary>
    private void StopConversationCapture()
    {
        captureTimer.Stop();
        foreach(var record in captured.Values)
        {
            record.Status="Interrupted";
            record.Note="記録ウィンドウ終了。画面から取得した内容であり回答完了は未確認。";
            try{record.Save();}catch(Exception ex){SupportLog.Current.Write("ConversationSaveFailed","Error",null,null,null,ex);}
        }
    }

    private void OpenConversationsClick(object sender,RoutedEventArgs e)
    {
        try
        {
            // Muse pages open the Muse history root. All other pages open the conversation folder,
            // which is created first so the shell has a folder to open.
            var muse=MuseHistory.IsMuse(Web.CoreWebView2?.Source);
            string path=muse?MuseHistory.Root:ConversationRecord.Folder;
            Directory.CreateDirectory(path);if(muse)MuseHistory.EnsureMarkdownFiles();
            Process.Start(new ProcessStartInfo(path){ UseShellExecute=true });
        }catch(Exception ex){CaptureStatus.Text="保存先を開けません: "+ex.Message;}
    }
    /// <summary>
    /// The nonce is written as a JSON string literal. The three bundled scripts are then joined
    /// with semicolons so each starts as a new statement.
    /// </summary>
    private static string MediaScripts(BrowserFileCapture files)=>
        $"window.__melronexFileNonce={JsonSerializer.Serialize(files.Nonce)};"+
        BrowserScripts.ReadText("Llm/ChatGpt/DownloadDiagnostics.js")+";"+
        BrowserScripts.ReadText("Llm/Common/ThreadAttachments.js")+";"+
        BrowserScripts.ReadText("Llm/Common/ThreadImages.js");

    /// <summary>
    /// keys null means a manual snapshot of the whole thread. A key array limits the snapshot to
    /// those turns and labels the file capture as automatic. The expression calls
    /// DomImageSnapshot.js with a callback wrapping the provider's capture script and the keys as
    /// JSON.
    /// </summary>
    private async Task<DomImageSnapshot> TakeDomImagesAsync(CoreWebView2 core,CaptureProvider provider,
        string[]? keys=null)
    {
        // Disposed when the method exits, whether it returns, throws or times out.
        using var files=new BrowserFileCapture(core,GeneratedFileCache.Current,
            keys==null?"manual-save":"automatic-save");
        string expression=MediaScripts(files)+
            ";\n("+BrowserScripts.ReadText("Llm/Common/DomImageSnapshot.js")+
            ")(()=>{"+ReadCaptureScript(provider.Script)+"},"+JsonSerializer.Serialize(keys)+")";
        string evaluated;
        try
        {
            // awaitPromise waits for the script's promise. returnByValue returns the snapshot as
            // JSON. WaitAsync throws TimeoutException after 60 seconds.
            evaluated=await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate",
                JsonSerializer.Serialize(new{ expression,awaitPromise=true,returnByValue=true}))
                .WaitAsync(TimeSpan.FromSeconds(60));
        }
        catch
        {
            // On failure, the window globals set by the scripts are deleted so a later run does
            // not find them. An error during this step is ignored and the original exception is
            // rethrown.
            try{await core.ExecuteScriptAsync("window.__melronexExportGeometry=false;"+
                "delete window.__melronexImageTurnKeys;delete window.__melronexThreadImages;"+
                "delete window.__melronexExportImage;delete window.__melronexExportSvgSource;"+
                "delete window.__melronexExportAttachment;delete window.__melronexThreadAttachments;"+
                "delete window.__melronexFileNonce;delete window.__melronexAttachmentTurnKeys;");}
            catch{}
            throw;
        }
        using var result=JsonDocument.Parse(evaluated);
        // A script that throws comes back as exceptionDetails in a normal response, so it is
        // turned into an exception here.
        if(result.RootElement.TryGetProperty("exceptionDetails",out _))
            throw new InvalidOperationException("DOM image capture failed");
        var root=result.RootElement.GetProperty("result").GetProperty("value");
        var snapshot=JsonSerializer.Deserialize<DomImageSnapshot>(root,CaptureJson)
            ??throw new InvalidOperationException();
        // The script reports its own failures in Error rather than throwing.
        if(snapshot.Error!=null)throw new InvalidOperationException(snapshot.Error);
        return snapshot;
    }

    /// <summary>
    /// A record qualifies if it was never tried, its image-source fingerprint changed, or its last
    /// try is more than 60 000 ms old. For example, a record tried 30 s ago with the same
    /// fingerprint is skipped. Every failure is logged as a warning and none is thrown to the
    /// caller.
    /// </summary>
    private async Task SaveAutomaticDomImagesAsync(CoreWebView2 core,CaptureProvider provider,
        Dictionary<string,ConversationRecord> candidates)
    {
        var eligible=candidates
            .Where(pair=>!imageAttempts.TryGetValue(pair.Value.Id,out var attempt)
                ||attempt.Fingerprint!=pair.Value.ImageSourceFingerprint()
                ||Environment.TickCount64-attempt.Tick>60_000)
            .ToDictionary(p=>p.Key,p=>p.Value);
        if(eligible.Count==0)return;
        string source=core.Source;
        // Fingerprints are kept from before the awaits. A record whose sources change meanwhile is
        // skipped at write time, not stamped with the old value.
        var fingerprints=eligible.ToDictionary(p=>p.Key,p=>p.Value.ImageSourceFingerprint());
        // Attempts are recorded before the snapshot, so failed or busy runs are throttled too.
        foreach(var record in eligible.Values)imageAttempts[record.Id]=(record.ImageSourceFingerprint(),Environment.TickCount64);
        try
        {
            var snapshot=await TakeDomImagesAsync(core,provider,eligible.Keys.ToArray());
            // A busy snapshot writes nothing. The attempt stays recorded, so the next try waits
            // for the 60 s window or a fingerprint change.
            if(closed||!ReferenceEquals(core,Web.CoreWebView2)||source!=core.Source||snapshot.Busy)return;
            var selected=(snapshot.Turns??Array.Empty<CapturedTurn>()).Where(t=>t.Key!=null&&eligible.ContainsKey(t.Key)).ToArray();
            // Only images referenced by the selected responses are rendered. The match is an
            // ordinal substring test on melronex-image: plus the id.
            var selectedText=string.Join("\n",selected.Select(t=>t.ResponseMarkdown));
            var images=await ThreadTableImages.RenderAsync(await EnvironmentTask.Value,
                (snapshot.Images??Array.Empty<ThreadMarkdownImage>()).Where(i=>selectedText.Contains("melronex-image:"+i.Id,StringComparison.Ordinal)).ToArray());
            if(closed||!ReferenceEquals(core,Web.CoreWebView2)||source!=core.Source)return;
            foreach(var turn in selected)
            {
                var record=eligible[turn.Key!]; // selected は eligible.ContainsKey でフィルタ済み
                // Records without a Markdown path, or whose fingerprint changed since the
                // snapshot, are left for a later pass.
                if(record.ImageSourceFingerprint()!=fingerprints[turn.Key!]||record.MarkdownPath==null)continue;
                string response=turn.ResponseMarkdown??turn.Response;
                var inserted=images.Where(i=>response.Contains("melronex-image:"+i.Id,StringComparison.Ordinal)).ToArray();
                var attachments=(snapshot.Attachments??Array.Empty<ThreadAttachment>())
                    .Where(i=>response.Contains("melronex-file:"+i.Id,StringComparison.Ordinal)).ToArray();
                // This marker forces a write even without images or attachments, so the note about
                // missing SVG lines reaches the file.
                bool incomplete=response.Contains("SVGコードの全行を取得できない",StringComparison.Ordinal);
                if(inserted.Length==0&&attachments.Length==0&&!incomplete)continue;
                // The callback updates and saves the local fields. If the write throws, the old
                // values are restored in memory and the rethrow reaches the outer catch, which
                // ends the loop for the remaining turns.
                var previous=(record.LocalResponseMarkdown,record.LocalImageSourceFingerprint);
                try{ThreadAttachmentExport.Write(record.MarkdownPath,response,inserted,attachments,GeneratedFileCache.Current,resolved=>
                    {
                        record.LocalResponseMarkdown=resolved;
                        record.LocalImageSourceFingerprint=fingerprints[turn.Key!];
                        record.Save();
                    });}
                catch{record.LocalResponseMarkdown=previous.LocalResponseMarkdown;record.LocalImageSourceFingerprint=previous.LocalImageSourceFingerprint;throw;}
                SupportLog.Current.Write("AutomaticDomImagesSaved","Information",null,null,
                    new{ provider.Slug,conversationId=record.Id,count=inserted.Length,rendered=inserted.Count(i=>!i.Error) });
                // Counts attachments that have a Key and groups failures by error text. For
                // example, errors A, A and B log as {A:2, B:1}.
                if(attachments.Length>0)SupportLog.Current.Write("AutomaticDomAttachmentsSaved",
                    attachments.Any(a=>a.Error!=null)?"Warning":"Information",null,null,
                    new{ provider.Slug,conversationId=record.Id,count=attachments.Length,
                        manifest=attachments.Count(a=>a.Key!=null),failures=attachments.Where(a=>a.Error!=null).GroupBy(a=>a.Error!).ToDictionary(g=>g.Key,g=>g.Count())});
            }
        }catch(Exception ex){SupportLog.Current.Write("AutomaticDomImagesFailed","Warning",null,null,null,ex);}
    }

    /// <summary>
    /// Builds a modal favorites manager in code. rows is the in-memory list that each action
    /// changes and saves, and Refresh reloads it from disk.
    /// </summary>
    private void FavoritesClick(object sender,RoutedEventArgs e)
    {
        var dialog=new Window{Title="お気に入り",Owner=this,Width=760,Height=480,
            WindowStartupLocation=WindowStartupLocation.CenterOwner};
        var panel=new DockPanel{Margin=new Thickness(12)};
        var toolbar=new WrapPanel();DockPanel.SetDock(toolbar,Dock.Top);panel.Children.Add(toolbar);
        var list=new ListBox{DisplayMemberPath=nameof(BrowserFavorite.Name)};
        var detail=new TextBox{IsReadOnly=true,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,8)};
        DockPanel.SetDock(detail,Dock.Bottom);panel.Children.Add(detail);panel.Children.Add(list);
        List<BrowserFavorite> rows;
        // If the first load fails, the dialog is not shown.
        try{rows=BrowserFavorites.Load();}catch(Exception ex){ShowNotice("お気に入りを読み込めません: "+ex.Message);return;}
        void Refresh()
        {
            // Keeps the previous index, clamped to the new list. For example, index 5 after the
            // list shrinks to 3 rows selects index 2. With no selection, the first row is chosen.
            int selected=list.SelectedIndex;rows=BrowserFavorites.Load();list.Items.Clear();
            foreach(var item in rows)list.Items.Add(item);
            if(rows.Count!=0)list.SelectedIndex=Math.Clamp(selected<0?0:selected,0,rows.Count-1);
            detail.Text=list.SelectedItem is BrowserFavorite favorite?favorite.Url:"";
        }
        void Open()
        {if(list.SelectedItem is BrowserFavorite favorite){Web.Source=new Uri(favorite.Url);dialog.Close();}}
        void Add(bool current)
        {
            var name=new TextBox{Width=320};
            var url=new TextBox{Text=current?Web.Source.ToString():"https://",Width=320};
            var memo=new TextBox{AcceptsReturn=true,Height=90,TextWrapping=TextWrapping.Wrap,Width=320};
            var folder=new ComboBox{Width=320,IsEditable=true,Text="未分類" };
            folder.ItemsSource=rows.Select(f=>f.Folder).ToArray();BrowserFavorites.AddBuiltIns(folder);
            var host=new StackPanel{Margin=new Thickness(12)};
            host.Children.Add(new TextBlock{Text="名称"});host.Children.Add(name);
            host.Children.Add(new TextBlock{Text="URL",Margin=new Thickness(0,8,0,0)});host.Children.Add(url);
            host.Children.Add(new TextBlock{Text="メモ",Margin=new Thickness(0,8,0,0)});host.Children.Add(memo);
            host.Children.Add(new TextBlock{Text="フォルダ",Margin=new Thickness(0,8,0,0)});host.Children.Add(folder);
            var bbs=new CheckBox{Content="掲示板として登録",Margin=new Thickness(0,8,0,0)};
            host.Children.Add(bbs);
            if(!current)host.Children.Add(new TextBlock{
                Text="次の画面でURLを入力してください。安全のためWebViewの現在ページは開きません。",
                Margin=new Thickness(0,10,0,0)
            });
            Button ok=new(){Content="追加",Margin=new Thickness(0,10,0,0)};
            Window input=new(){Title="お気に入りを追加",Owner=dialog,Width=360,SizeToContent=SizeToContent.Height,
                WindowStartupLocation=WindowStartupLocation.CenterOwner,Content=host,ResizeMode=ResizeMode.NoResize};
            host.Children.Add(ok);ok.Click+=(_,_)=>input.DialogResult=true;
            if(input.ShowDialog()==true)
            {try{BrowserFavorites.Add(rows,name.Text,url.Text,memo.Text,folder.Text,bbs.IsChecked==true);
                    BrowserFavorites.Settings.LastFolder=folder.Text.Trim();BrowserFavorites.Save(rows);Refresh();}
            catch(Exception ex){ShowNotice("追加できません: "+ex.Message);}}
        }
        // Adds a toolbar button wired to the given action.
        void Button(string text,Action action){var b=new Button{Content=text,Margin=new Thickness(4)};b.Click+=(_,_)=>action();toolbar.Children.Add(b);}
        Button("開く",Open);Button("現在のページを追加",()=>{try{Add(true);}catch(Exception ex){ShowNotice("追加できません: "+ex.Message);}});
        // The list is saved and reloaded only when Edit returns true.
        Button("編集",()=>{if(list.SelectedItem is BrowserFavorite old&&BrowserFavorites.Edit(rows,old)){BrowserFavorites.Save(rows);Refresh();}});
        Button("削除",()=>{if(list.SelectedItem is BrowserFavorite old&&MessageBox.Show("削除しますか？。","お気に入り",MessageBoxButton.YesNo,MessageBoxImage.Warning)==MessageBoxResult.Yes)
        {try{BrowserFavorites.Remove(rows,old.Id);BrowserFavorites.Save(rows);Refresh();}catch(Exception ex){ShowNotice("削除できません: "+ex.Message);}}});
        // Edge profiles are read once, when the dialog opens. With none, the index is -1, so the
        // import throws KeyNotFoundException and shows a notice.
        var profiles=BrowserFavorites.EdgeProfiles().ToArray();
        var profile=new ComboBox{Width=110,ItemsSource=profiles.Select(p=>p.Label).ToArray(),
            SelectedIndex=profiles.Length!=0?0:-1,Margin=new Thickness(4)};
        toolbar.Children.Add(profile);
        // Edge import keeps existing favorites by default. If Merge throws
        // InvalidOperationException, a hint is shown and Refresh reloads rows from disk, dropping
        // the partial merge.
        Button("Edgeから取り込む",async ()=>{try
        {
            if(profile.SelectedIndex<0)throw new KeyNotFoundException();
            var merge=new Window{Title="取込方法",Owner=dialog,Width=390,SizeToContent=SizeToContent.Height,
                WindowStartupLocation=WindowStartupLocation.CenterOwner,ResizeMode=ResizeMode.NoResize};
            var st=new StackPanel{Margin=new Thickness(12)};
            st.Children.Add(new TextBlock{Text="既存の Edge お気に入りとの重複扱いは、確認後に選べます。"});
            var old=new RadioButton{Content="既存のお気に入りを維持",IsChecked=true,Margin=new Thickness(0,10,0,0)};
            var update=new RadioButton{Content="既存のお気に入りをEdgeの内容で更新",Margin=new Thickness(0,4,0,10)};
            st.Children.Add(old);st.Children.Add(update);
            var okm=new Button{Content="続行"}; okm.Click+=(_,_)=>merge.DialogResult=true;st.Children.Add(okm);
            merge.Content=st;if(merge.ShowDialog()!=true)return;
            // Reads the chosen profile's Bookmarks file and passes the result through
            // EdgeCandidates against the current rows.
            var p=profiles[profile.SelectedIndex];var candidates=BrowserFavorites.EdgeCandidates(
                BrowserFavorites.ReadEdge(Path.Combine(BrowserFavorites.EdgeRoot(),p.Directory,"Bookmarks"),BrowserFavorites.EdgeRoot(),p.Directory,p.Label),rows);
            FavoriteImportResult result;
            try{result=BrowserFavorites.Merge(rows,candidates,update.IsChecked==true);}
            catch(InvalidOperationException ex){ShowNotice(ex.Message+" 読取後にEdge側が変更されていないか確認し、同じ操作を再実行してください。");Refresh();return;}
            BrowserFavorites.Save(rows);Refresh();
            // Favorites are posted to the page only when a WebView core exists.
            if(Web.CoreWebView2!=null)await InjectFavoritesAsync();
            ShowNotice($"{result.Summary}\n重複・非対応項目: {result.SkippedDuplicate}・{result.SkippedUnsupported}\n端末別accountIdは維持し、LLMアカウント情報は削除しました。");
        }catch(Exception ex){ShowNotice("Edgeから取り込めません: "+ex.Message);}});
        // Manual import: pick a Bookmarks file, enter a version and a cutoff date, filter the
        // candidates, then choose the merge mode.
        Button("Bookmarksファイル…",()=>{var finder=new Microsoft.Win32.OpenFileDialog{Filter="Chromium Bookmarks|Bookmarks",Title="取込元の Bookmarks ファイルを選択"};
            if(finder.ShowDialog(dialog)!=true)return;try
            {
                var source=new Window{Title="取込元を選択",Owner=dialog,Width=480,SizeToContent=SizeToContent.Height,
                    WindowStartupLocation=WindowStartupLocation.CenterOwner,ResizeMode=ResizeMode.NoResize};
                var panel=new StackPanel{Margin=new Thickness(12)};
                panel.Children.Add(new TextBlock{Text="各取込元には「このバージョン以前」と 2022-01-01 以前の除外条件があります。"});
                var versionBox=new TextBox{Width=420};var cutoffBox=new TextBox{Width=120,Text="2022-01-01"};
                panel.Children.Add(new TextBlock{Text="このバージョン以前（例: v1.1.21・空欄は全件）",Margin=new Thickness(0,10,0,0)});panel.Children.Add(versionBox);
                panel.Children.Add(new TextBlock{Text="2022-01-01 以前の除外日",Margin=new Thickness(0,10,0,0)});panel.Children.Add(cutoffBox);
                BrowserFavorites.AddVersions(panel,source,"Bookmarks");
                var okm=new Button{Content="選択"};okm.Click+=(_,_)=>source.DialogResult=true;panel.Children.Add(okm);source.Content=panel;
                if(source.ShowDialog()!=true)return;
            DateOnly cutoff=default;
            // An empty box turns off date filtering. Any other text must match yyyy-MM-dd exactly
            // in the invariant culture, or a FormatException stops the import.
            if(cutoffBox.Text.Length!=0&&!DateOnly.TryParseExact(cutoffBox.Text.Trim(),"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out cutoff))
                throw new FormatException("除外日はyyyy-MM-ddで指定してください");
            var root=Path.GetDirectoryName(finder.FileName)??".";var candidates=BrowserFavorites.ReadEdge(finder.FileName,root,BrowserFavorites.ExternalName(root,finder.FileName),"（手動ファイル）",BrowserFavorites.ExternalPreviewLimit);
            if(versionBox.Text.Length!=0)
            {
                // The entered version expands to its compatible versions, each prefixed with v,
                // and is matched case-insensitively against each candidate's SourceVersion.
                var allowed=new HashSet<string>(BrowserFavoriteExternal.CompatibleVersions(versionBox.Text).OrderByDescending(v=>v).Select(v=>"v"+v),StringComparer.OrdinalIgnoreCase);
                candidates=candidates.Where(c=>allowed.Contains(c.SourceVersion)).ToArray();
            }
            int byDate=0;
            if(cutoffBox.Text.Length!=0)
            {
                int before=candidates.Length;
                // Items with an unknown date (MinValue) are kept. Only dates after the entered
                // date pass, so items from that day itself are excluded.
                candidates=candidates.Where(c=>c.Created==DateTime.MinValue||c.Created.Date>cutoff.ToDateTime(TimeOnly.MinValue)).ToArray();
                // byDate counts the entries removed by the cutoff and is shown only when above
                // zero.
                byDate=before-candidates.Length;
            }
            var merge=new Window{Title="単一 Bookmarks の取込方法",Owner=dialog,Width=420,SizeToContent=SizeToContent.Height,
                WindowStartupLocation=WindowStartupLocation.CenterOwner,ResizeMode=ResizeMode.NoResize};
            var st=new StackPanel{Margin=new Thickness(12)};
            if(byDate>0)st.Children.Add(new TextBlock
            {
                Text=cutoffBox.Text.Trim()+" 以前の項目 "+byDate.ToString()+" 件を除外しました。",
                Margin=new Thickness(0,0,0,10),TextWrapping=TextWrapping.Wrap
            });
            // Unlike the Edge import, this import selects update by default.
            var old=new RadioButton{Content="既存のお気に入りを維持",Margin=new Thickness(0,0,0,4)};
            var update=new RadioButton{Content="既存のお気に入りをBookmarksファイルの内容で更新",IsChecked=true};
            string summary=$"今回の候補: {candidates.Length} 項目";
            st.Children.Add(new TextBlock{Text=summary,Margin=new Thickness(0,10,0,10),TextWrapping=TextWrapping.Wrap});
            st.Children.Add(old);st.Children.Add(update);var okMerge=new Button{Content="続行"};
            st.Children.Add(okMerge);okMerge.Click+=(_,_)=>merge.DialogResult=true;merge.Content=st;if(merge.ShowDialog()!=true)return;
            // Merge writes into rows, which is then saved and reloaded.
            var result=merge.DialogResult==true?BrowserFavorites.Merge(rows,candidates,update.IsChecked==true):null;
            BrowserFavorites.Save(rows);Refresh();ShowNotice((result==null?"取込は中止しました。":result.Summary+"\n重複・非対応: "+(result.SkippedDuplicate+result.SkippedUnsupported)+" 件")+"\n端末固有IDを維持し、WebViewの認証状態は移しません。");}
            // Refresh reloads rows from disk and drops any partial merge.
            catch(Exception ex){ShowNotice("Bookmarksを取り込めません: "+ex.Message);Refresh();}});
        // BBS entries use their own detail text. Others show name, URL, note, a built-in mark and
        // the folder, with 未分類 when the folder is empty.
        list.SelectionChanged+=(_,_)=>detail.Text=list.SelectedItem is BrowserFavorite selected?
            selected.Bbs?BrowserFavoriteExternal.BbsDetail(selected):selected.Name+"\n"+selected.Url+"\n"+selected.Note+"\n"+(selected.IsBuiltIn?"組み込み保護、":"")+"フォルダ"+(string.IsNullOrEmpty(selected.Folder)?"未分類":selected.Folder):"";
        // The first Refresh fills the list before the modal dialog blocks.
        list.MouseDoubleClick+=(_,_)=>Open();Refresh();dialog.Content=panel;dialog.ShowDialog();
    }

    /// <summary>
    /// Hands the saved favorites to the current page as a web message after an import, the same
    /// channel BrowserFileCapture answers on.
    /// </summary>
    private Task InjectFavoritesAsync()
    {
        // Sends only name, URL and folder, under the type melronex-favorites. The caller checks
        // that CoreWebView2 exists before calling.
        var favorites=BrowserFavorites.Load().Select(f=>new{f.Name,f.Url,f.Folder});
        Web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new{type="melronex-favorites",favorites}));
        return Task.CompletedTask;
    }

    private void SplitHistoryClick(object sender,RoutedEventArgs e)
    {
        // Without payment the box is unchecked again. If saving fails, the box is set back to the
        // stored setting.
        if(!RequirePaid("AI別保存")){SplitHistory.IsChecked=false;return;}
        try{HistoryStorage.SetSplit(SplitHistory.IsChecked==true);}
        catch(Exception ex){SplitHistory.IsChecked=HistoryStorage.SplitByProvider;ShowNotice("保存先設定を保存できませんでした: "+ex.Message);}
    }
}
