using System.Windows; using System.Windows.Controls; using Microsoft.Win32; using System.Text.Json; using System.IO;
namespace Melronex.Browser;
/// <summary>LLM別、用途別、形式別のプロンプトを作成する。</summary>
public sealed class AiTemplateWindow : Window {
List<AiTemplate> templates;
 readonly ListBox list; readonly ComboBox providerFilter; readonly TextBox search; readonly Func<bool> authorize;
 public AiTemplateWindow(Window owner, Func<bool> authorize, AiTemplate? imported = null) {
  list=new ListBox{DisplayMemberPath="Name",MinWidth=220};
  Owner=owner; Tag="MelronexPaidFeature"; this.authorize=authorize; Title="プロンプトの管理 — LLM別・用途別"; Width=950; Height=600; WindowStartupLocation=WindowStartupLocation.CenterOwner;
  templates=AiWorkspace.Read(); var root=new DockPanel{Margin=new Thickness(16)};
  var intro=new TextBlock{Text="LLM別の標準を優先し、未設定の場合は共通の標準を使います。プロンプトを重ねて適用しません。\n生成文の取り込みは、コピーした文章を貼り付けるかJSONファイルを選択してください。",TextWrapping=TextWrapping.Wrap};
  DockPanel.SetDock(intro,Dock.Top);root.Children.Add(intro);
  providerFilter=new ComboBox{ItemsSource=new[]{"すべて"}.Concat(AiWorkspace.Providers).ToArray(),SelectedIndex=0,Width=160};
  search=new TextBox{Width=300};var filter=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,10,0,10)};
  filter.Children.Add(new TextBlock{Text="対象LLM",VerticalAlignment=VerticalAlignment.Center});filter.Children.Add(providerFilter);filter.Children.Add(new TextBlock{Text=" 名前・用途を検索 ",VerticalAlignment=VerticalAlignment.Center});filter.Children.Add(search);
  DockPanel.SetDock(filter,Dock.Top);root.Children.Add(filter);
  var buttons=new WrapPanel();DockPanel.SetDock(buttons,Dock.Bottom);root.Children.Add(buttons);
  // Every button checks authorize() before acting, and any exception becomes a message box. A
  // title with no matching help text falls through to the delete text.
  Button Add(string title,Action action){var b=new Button{Content=title,Margin=new Thickness(3),Padding=new Thickness(10,5,10,5)};AiHelp.Attach(b,title switch{"新しく登録"=>"名前・用途・対象LLM・プロンプト本文を入力して、新しいプロンプトを保存します。","選択したプロンプトを編集"=>"左の一覧で選んだプロンプトの内容や設定を変更します。保存すると版が更新されます。","コピーして登録"=>"左で選んだプロンプトを元に別のプロンプトを作ります。元のプロンプトはそのまま残ります。","貼り付けて登録"=>"AIなどで作ったプロンプトをコピーして、開いた画面の本文欄へ貼り付けて登録します。","ファイルから読み込む"=>"この管理画面で保存したJSONファイルからプロンプトを読み込みます。既存のプロンプトを上書きせず追加します。","全件をファイル保存"=>"登録済みの全プロンプトをJSONファイルに保存します。バックアップや別PCへの移行に使えます。",_=>"左で選んだプロンプトを確認後に削除します。この操作は取り消せません。"});b.Click+=(_,_)=>{if(!authorize()) return;try{action();}catch(Exception ex){MessageBox.Show(this,ex.Message,"プロンプトの管理");}};buttons.Children.Add(b);return b;}
  // A copy gets a new Id, and IsDefault is cleared so it never competes with its source as the
  // standard.
  Add("新しく登録",()=>Edit(null));Add("選択したプロンプトを編集",()=>{if(list.SelectedItem is AiTemplate t)Edit(t);});Add("コピーして登録",()=>{if(list.SelectedItem is AiTemplate t)Edit(t with{Id=Guid.NewGuid().ToString("N"),Name=t.Name+"のコピー",Revision=0,IsDefault=false});});Add("貼り付けて登録",()=>Edit(null));
  // The 2 MiB cap (2,097,152 bytes) is checked before the file is read. Every entry is validated
  // before any merge, so one bad entry aborts the whole import and nothing is written.
  Add("ファイルから読み込む",()=>{var d=new OpenFileDialog{Filter="プロンプトJSON (*.json)|*.json"};if(d.ShowDialog(this)!=true)return;if(new FileInfo(d.FileName).Length>2*1024*1024)throw new InvalidDataException("ファイルが大きすぎます。");var external=JsonSerializer.Deserialize<List<AiTemplate>>(File.ReadAllText(d.FileName))??throw new InvalidDataException("プロンプトJSONではありません。");if(external.Count>200)throw new InvalidDataException("一度に取り込めるプロンプトは200件までです。");foreach(var t in external)AiWorkspace.Validate(t);
    // Each imported entry gets a fresh Id so it cannot share an Id with an existing prompt.
    // IsDefault is cleared so an import never marks a default, and Revision restarts at 1.
    var merged=templates.ToList();foreach(var t in external)merged=AiWorkspace.Upsert(merged,t with{Id=Guid.NewGuid().ToString("N"),IsDefault=false,Revision=1});
    // The write comes before the assignment, so if the write throws, the in-memory list stays as
    // it was.
    AiWorkspace.Write(merged);templates=merged;Refresh();});
  // This exports the full list, not just the filtered view.
  Add("全件をファイル保存",()=>{var d=new SaveFileDialog{Filter="プロンプトJSON (*.json)|*.json",FileName="シルエルプロンプト.json"};if(d.ShowDialog(this)==true)AiWorkspace.AtomicWrite(d.FileName,JsonSerializer.Serialize(templates,new JsonSerializerOptions{WriteIndented=true}),false);});
  // As with import, the file is written before the in-memory list is replaced.
  Add("選択したプロンプトを削除",()=>{if(list.SelectedItem is not AiTemplate t)return;if(MessageBox.Show(this,$"「{t.Name}」を削除しますか？","プロンプトの削除",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;var next=templates.Where(x=>x.Id!=t.Id).ToList();AiWorkspace.Write(next);templates=next;Refresh();});
  var grid=new Grid();grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(2,GridUnitType.Star)});
  grid.Children.Add(list); var preview=new TextBox{IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Margin=new Thickness(12,0,0,0)};
  Grid.SetColumn(preview,1);grid.Children.Add(preview);
  list.SelectionChanged+=(_,_)=>preview.Text=list.SelectedItem is AiTemplate t?$"{t.Name}\n用途：{t.Purpose}\n対象：{t.Provider}\n形式：{t.Format} ／ v{t.Revision} ／ {(t.IsDefault?"標準":"任意")}\n\n{t.Instruction}":"";
  search.TextChanged+=(_,_)=>Refresh();providerFilter.SelectionChanged+=(_,_)=>Refresh();root.Children.Add(grid);Content=root;Refresh();
  // The editor opens only after this window has loaded, so it has a visible owner to centre on.
  if(imported!=null)Loaded+=(_,_)=>Edit(imported);
 }
 /// <summary>
 /// Index 0 is "すべて" and shows every provider. An empty search string matches every prompt.
 /// </summary>
 void Refresh(){list.ItemsSource=templates.Where(t=>(providerFilter.SelectedIndex==0||t.Provider==(string)providerFilter.SelectedItem)&&(t.Name+" "+t.Purpose).Contains(search.Text,StringComparison.OrdinalIgnoreCase)).OrderBy(t=>t.Purpose).ThenBy(t=>t.Provider).ToArray();}
 void Edit(AiTemplate? template){var window=new Window{Owner=this,Title=template==null?"新しいプロンプト・生成文の取り込み":"プロンプトを編集",Width=720,Height=650,WindowStartupLocation=WindowStartupLocation.CenterOwner};
  var panel=new DockPanel{Margin=new Thickness(16)};var fields=new StackPanel();DockPanel.SetDock(fields,Dock.Top);panel.Children.Add(fields);
  TextBox Add(string label,string value){fields.Children.Add(new TextBlock{Text=label});var box=new TextBox{Text=value,MaxLength=100,Margin=new Thickness(0,2,0,8)};fields.Children.Add(box);return box;}
  var name=Add("名前",template?.Name??"");
  // Built-in and user-entered purposes are merged, and Distinct drops names that appear in both.
  var purpose=new ComboBox{IsEditable=true,ItemsSource=AiWorkspace.Purposes.Select(p=>p.Name).Concat(templates.Select(t=>t.Purpose)).Distinct().ToArray(),Text=template?.Purpose??AiWorkspace.Purposes[0].Name};
  fields.Children.Add(new TextBlock{Text="用途（独自用途も入力可能）"});fields.Children.Add(purpose);
  var provider=new ComboBox{ItemsSource=AiWorkspace.Providers,SelectedItem=template?.Provider??"共通"};fields.Children.Add(new TextBlock{Text="対象LLM"});fields.Children.Add(provider);
  var format=new ComboBox{ItemsSource=AiWorkspace.Formats,SelectedItem=template?.Format??"文章"};fields.Children.Add(new TextBlock{Text="取り込み後の出力形式"});fields.Children.Add(format);
  var standard=new CheckBox{Content="この用途・対象LLMの標準にする",IsChecked=template?.IsDefault??false,Margin=new Thickness(0,8,0,8)};fields.Children.Add(standard);
  fields.Children.Add(new TextBlock{Text="プロンプト（LLMが生成した文章をここへ貼り付けて登録できます）"});
  var buttons=new WrapPanel();DockPanel.SetDock(buttons,Dock.Bottom);panel.Children.Add(buttons);
  var body=new TextBox{Text=template?.Instruction??"",AcceptsReturn=true,AcceptsTab=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,MaxLength=32000};panel.Children.Add(body);
  // An edit keeps its Id and bumps Revision by one. A new prompt starts at 1, and a copy (Revision
  // 0) also saves as 1.
  var save=new Button{Content="プロンプトを登録・保存",Padding=new Thickness(15,6,15,6)};buttons.Children.Add(save);save.Click+=(_,_)=>{if(!authorize())return;try{var t=new AiTemplate(template?.Id??Guid.NewGuid().ToString("N"),name.Text.Trim(),purpose.Text.Trim(),(string)provider.SelectedItem,body.Text.Trim(),(string)format.SelectedItem,standard.IsChecked==true,(template?.Revision??0)+1);
    // Any failure is shown over the editor, which stays open with its input intact.
    var next=AiWorkspace.Upsert(templates,t);AiWorkspace.Write(next);templates=next;window.DialogResult=true;}catch(Exception ex){MessageBox.Show(window,ex.Message);}};
  AiHelp.Attach(name,"一覧で見分けやすいプロンプトの名前を付けます。例：部長向け週次報告。");
  AiHelp.Attach(purpose,"このプロンプトを使う仕事・用途を選びます。独自の用途名も入力できます。");
  AiHelp.Attach(provider,"特定のAIだけで使う場合はそのLLMを選びます。「共通」は３つのLLMで選べます。");
  AiHelp.Attach(format,"結果の保存方法を選びます。「文章・整理一覧」はWordなど、「コード」はコードファイル、「表」はCSVです。");
  AiHelp.Attach(standard,"この用途とLLMを選んだ際、最初に選ばれるプロンプトにします。同じ組み合わせの標準は１件です。");
  AiHelp.Attach(body,"AIにしてほしい作業・条件・出力形式を書きます。AIが作ったプロンプトを貼り付けて編集できます。");
  AiHelp.Attach(save,"入力したプロンプトと設定をこのPCへ保存します。ここではAIへ送信しません。");
  var cancel=new Button{Content="キャンセル",IsCancel=true};
  AiHelp.Attach(cancel,"今回の編集内容を保存せずに閉じます。");
  buttons.Children.Add(cancel);
  // Refresh runs after both save and cancel, because ShowDialog blocks until the editor closes.
  window.Content=panel;window.ShowDialog();Refresh();
 }
}
