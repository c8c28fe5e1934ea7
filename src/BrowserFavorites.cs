/*
 * Keeps the user's favorites as an indented JSON file under local application data, with built-in
 * entries when no file exists, and imports bookmarks from Chromium-format Bookmarks files such as
 * Edge profiles. ReadEdge flattens a file into entries, EdgeCandidates drops rows already present,
 * and Merge folds the rest into the caller's list, which Save writes back. Add, Remove and Edit
 * change that same in-memory list. Save rejects the whole list if any entry lacks a name or an
 * HTTP/HTTPS address.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
namespace Melronex.Browser;
public static class BrowserFavorites{
 public static string StoragePath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Melronex","Browser","favorites.json");
 /// <summary>
 /// A missing file yields the built-ins, but a file holding JSON null yields an empty list, not the
 /// defaults; malformed JSON throws.
 /// </summary>
 public static List<BrowserFavorite> Load()=>File.Exists(StoragePath)?JsonSerializer.Deserialize<List<BrowserFavorite>>(File.ReadAllText(StoragePath))??[]:Defaults();
 /// <summary>
 /// Every default is marked IsBuiltIn, so Remove refuses it and Merge never overwrites it.
 /// </summary>
 public static List<BrowserFavorite> Defaults()=>
 ((BrowserFavorite[])[new("Gemini","https://gemini.google.com/app",""),new("Gmail","https://mail.google.com/mail/u/0/#inbox",""),new("Googleドキュメント","https://docs.google.com/",""),new("Googleスプレッドシート","https://docs.google.com/spreadsheets/",""),new("Googleドライブ","https://drive.google.com/",""),new("Google管理コンソール","https://admin.google.com/","")]).Select(f=>f with{IsBuiltIn=true}).ToList();
 /// <summary>
 /// Validation runs before anything is written, so one bad entry saves nothing. Writing a .tmp
 /// sibling and then moving it over the target means a write that throws leaves the previous file
 /// intact.
 /// </summary>
 public static void Save(IEnumerable<BrowserFavorite> favorites){var items=favorites.ToArray();if(items.Any(f=>string.IsNullOrWhiteSpace(f.Name)||!BrowserAddress.TryParse(f.Url,out _)))throw new InvalidDataException("名前とHTTP/HTTPSのURLを指定してください。");Directory.CreateDirectory(Path.GetDirectoryName(StoragePath)!);File.WriteAllText(StoragePath+".tmp",JsonSerializer.Serialize(items,new JsonSerializerOptions{WriteIndented=true}));File.Move(StoragePath+".tmp",StoragePath,true);}
 /// <summary>
 /// Invalid JSON, or a file with no roots object, throws rather than returning an empty array.
 /// </summary>
 public static BrowserFavorite[] ReadEdge(string file,string root,string directory,string label,int limit=int.MaxValue){using var doc=JsonDocument.Parse(File.ReadAllText(file));var result=new List<BrowserFavorite>();
 // Chromium writes the file format's number at the top and each entry's date_added as microseconds since 1601-01-01 UTC.
 // An Edge profile is labelled by its directory name, so the memo names it once.
 string version="v"+(doc.RootElement.TryGetProperty("version",out var v)?v.ToString():"");string note=label==directory?label:label+" "+directory;
 // Walk checks the cap on entering each node and adds at most one entry there, so the result never
 // exceeds limit. Folder paths join ancestor names with "/": a url inside folder B under root A
 // gets "A/B". An unnamed entry takes its host as its name. date_added is a string; times ten
 // gives the 100-ns ticks FromFileTimeUtc expects, so 1000000 becomes one second past the epoch. A
 // missing, unparsable or non-positive value gives DateTime.MinValue. A version of 1 gives
 // SourceVersion "v1".
 void Walk(JsonElement node,string folder){if(result.Count>=limit)return;string n=node.TryGetProperty("name",out var name)?name.GetString()??"":"";if(node.TryGetProperty("type",out var t)&&t.GetString()=="url"&&node.TryGetProperty("url",out var u)&&BrowserAddress.TryParse(u.GetString()??"",out var uri))result.Add(new(string.IsNullOrWhiteSpace(n)?uri!.Host:n,uri!.AbsoluteUri,folder){Note=note,SourceVersion=version,Created=node.TryGetProperty("date_added",out var d)&&long.TryParse(d.GetString(),out var micro)&&micro>0?DateTime.FromFileTimeUtc(micro*10):DateTime.MinValue});if(node.TryGetProperty("children",out var children))foreach(var child in children.EnumerateArray())Walk(child,string.IsNullOrEmpty(folder)?n:folder+"/"+n);}foreach(var r in doc.RootElement.GetProperty("roots").EnumerateObject())if(r.Value.ValueKind==JsonValueKind.Object)Walk(r.Value,"");return result.ToArray();}
 /// <summary>
 /// Addresses are matched ordinally against rows, which grow as items are added, so a repeat within
 /// one import counts as an update or a duplicate. An update keeps the existing Id. A matching
 /// built-in is counted as a duplicate instead.
 /// </summary>
 public static FavoriteImportResult Merge(List<BrowserFavorite> rows,IEnumerable<BrowserFavorite> imported,bool update){int added=0,updated=0,duplicate=0,unsupported=0;foreach(var f in imported){int i=rows.FindIndex(r=>string.Equals(r.Url,f.Url,StringComparison.Ordinal));if(string.IsNullOrWhiteSpace(f.Name)||!BrowserAddress.TryParse(f.Url,out _))unsupported++;else if(i<0){rows.Add(f);added++;}else if(update&&!rows[i].IsBuiltIn){rows[i]=f with{Id=rows[i].Id};updated++;}else duplicate++;}return new($"追加 {added} 件・更新 {updated} 件",duplicate,unsupported);}
 /// <summary>
 /// An import drops what already stands in rows unchanged, and keeps the first of repeated
 /// addresses, so Merge counts only real differences.
 /// </summary>
 public static BrowserFavorite[] EdgeCandidates(IEnumerable<BrowserFavorite> items,IEnumerable<BrowserFavorite> rows)=>items.Where(f=>!rows.Any(r=>r.Url==f.Url&&r.Name==f.Name&&r.Folder==f.Folder)).DistinctBy(f=>f.Url,StringComparer.Ordinal).ToArray();
 /// <summary>
 /// Only Default and "Profile " directories that hold a Bookmarks file are listed, in sorted order.
 /// The label equals the directory, so ReadEdge's note is just that name.
 /// </summary>
 public static IEnumerable<(string Label,string Directory)> EdgeProfiles(){string root=EdgeRoot();if(!Directory.Exists(root))yield break;foreach(var dir in Directory.EnumerateDirectories(root).Order()){string name=Path.GetFileName(dir);string file=Path.Combine(dir,"Bookmarks");if((name=="Default"||name.StartsWith("Profile ",StringComparison.Ordinal))&&File.Exists(file))yield return(name,name);}}
 public static string EdgeRoot()=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Microsoft","Edge","User Data");
 /// <summary>A hand-picked file is named by its folder and file name, as the profile directory names an Edge import.</summary>
 public static string ExternalName(string root,string file)=>Path.GetFileName(Path.TrimEndingDirectorySeparator(root))+"/"+Path.GetFileName(file);
 public const int ExternalPreviewLimit=5000;
 /// <summary>
 /// One shared instance. AddBuiltIns reads LastFolder; an empty value is filtered from the items
 /// and leaves the box's text unchanged.
 /// </summary>
 public static FavoriteSettings Settings{get;}=new();
 public sealed class FavoriteSettings{public string LastFolder{get;set;}="";}
 /// <summary>"未分類" stands for no folder, as the favorites list shows an empty one.</summary>
 public static void Add(List<BrowserFavorite> rows,string name,string url,string memo,string folder,bool bbs){if(string.IsNullOrWhiteSpace(name)||!BrowserAddress.TryParse(url,out var uri))throw new InvalidDataException("名前とHTTP/HTTPSのURLを指定してください。");string f=folder.Trim();rows.Add(new(name.Trim(),uri!.AbsoluteUri,f=="未分類"?"":f){Note=memo,Bbs=bbs,Created=DateTime.Now});}
 /// <summary>Built-in entries are protected from deletion; the caller shows the refusal.</summary>
 public static void Remove(List<BrowserFavorite> rows,string id){var f=rows.Single(r=>r.Id==id);if(f.IsBuiltIn)throw new InvalidOperationException("組み込みのお気に入りは削除できません。");rows.Remove(f);}
 /// <summary>The folder box offers "未分類" and the folder chosen last, which it starts on.</summary>
 public static void AddBuiltIns(ComboBox folder){var items=(folder.ItemsSource?.Cast<string>()??[]).Prepend(Settings.LastFolder).Prepend("未分類").Where(f=>f.Length!=0).Distinct().ToArray();folder.ItemsSource=items;if(Settings.LastFolder.Length!=0)folder.Text=Settings.LastFolder;}
 /// <summary>
 /// Builds the dialog in code and returns true only when the row was replaced. Closing without
 /// Save, invalid input, or a row whose Id is gone all return false.
 /// </summary>
 public static bool Edit(List<BrowserFavorite> rows,BrowserFavorite old){var name=new TextBox{Text=old.Name};var url=new TextBox{Text=old.Url};var memo=new TextBox{Text=old.Note,AcceptsReturn=true,Height=90,TextWrapping=TextWrapping.Wrap};var folder=new TextBox{Text=old.Folder};var bbs=new CheckBox{Content="掲示板として登録",IsChecked=old.Bbs,Margin=new Thickness(0,8,0,0)};var host=new StackPanel{Margin=new Thickness(12)};
  foreach(var(label,box)in new(string,Control)[]{("名称",name),("URL",url),("メモ",memo),("フォルダ",folder)}){host.Children.Add(new TextBlock{Text=label,Margin=new Thickness(0,8,0,0)});host.Children.Add(box);}host.Children.Add(bbs);
  // Clicking Save sets DialogResult, which closes the modal window. The owner is the app's active
  // window, if there is one.
  var ok=new Button{Content="保存",Margin=new Thickness(0,10,0,0)};host.Children.Add(ok);var input=new Window{Title="お気に入りを編集",Width=360,SizeToContent=SizeToContent.Height,WindowStartupLocation=WindowStartupLocation.CenterOwner,Content=host,ResizeMode=ResizeMode.NoResize,Owner=Application.Current?.Windows.OfType<Window>().FirstOrDefault(w=>w.IsActive)};ok.Click+=(_,_)=>input.DialogResult=true;
  // Validation happens after the dialog closes, so invalid input discards the whole edit.
  if(input.ShowDialog()!=true)return false;if(string.IsNullOrWhiteSpace(name.Text)||!BrowserAddress.TryParse(url.Text,out var uri)){MessageBox.Show("名前とHTTP/HTTPSのURLを指定してください。","お気に入り");return false;}
  // The row is found by Id, not by reference, because records are replaced. with keeps Id,
  // IsBuiltIn and Created, and the address is stored in its AbsoluteUri form.
  int i=rows.FindIndex(r=>r.Id==old.Id);if(i<0)return false;rows[i]=old with{Name=name.Text.Trim(),Url=uri!.AbsoluteUri,Note=memo.Text,Folder=folder.Text.Trim(),Bbs=bbs.IsChecked==true};return true;}
 /// <summary>Chromium Bookmarks files carry format number 1; the button tells which ones the version filter can match.</summary>
 public static void AddVersions(Panel panel,Window owner,string kind){var b=new Button{Content="対応バージョン",Margin=new Thickness(0,8,0,8)};b.Click+=(_,_)=>MessageBox.Show(owner,kind+" 形式: v1（SourceVersion が v1 の項目）","対応バージョン");panel.Children.Add(b);}
}
