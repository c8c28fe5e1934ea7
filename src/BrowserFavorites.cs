using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Melronex.Browser;
public static class BrowserFavorites{
 public static string StoragePath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Melronex","Browser","favorites.json");
 /// <summary>
 /// A missing file yields the defaults, but a file holding JSON null yields an empty list rather
 /// than the defaults.
 /// </summary>
 public static List<BrowserFavorite> Load()=>File.Exists(StoragePath)?JsonSerializer.Deserialize<List<BrowserFavorite>>(File.ReadAllText(StoragePath))??[]:Defaults();
 public static List<BrowserFavorite> Defaults()=>
 [new("Gemini","https://gemini.google.com/app",""),new("Gmail","https://mail.google.com/mail/u/0/#inbox",""),new("Googleドキュメント","https://docs.google.com/",""),new("Googleスプレッドシート","https://docs.google.com/spreadsheets/",""),new("Googleドライブ","https://drive.google.com/",""),new("Google管理コンソール","https://admin.google.com/","")];
 /// <summary>
 /// Every entry is validated before anything is written, so one bad entry saves nothing. Writing a
 /// .tmp file and moving it over the target means a failed write leaves the previous file intact.
 /// </summary>
 public static void Save(IEnumerable<BrowserFavorite> favorites){var items=favorites.ToArray();if(items.Any(f=>string.IsNullOrWhiteSpace(f.Name)||!BrowserAddress.TryParse(f.Url,out _)))throw new InvalidDataException("名前とHTTP/HTTPSのURLを指定してください。");Directory.CreateDirectory(Path.GetDirectoryName(StoragePath)!);File.WriteAllText(StoragePath+".tmp",JsonSerializer.Serialize(items,new JsonSerializerOptions{WriteIndented=true}));File.Move(StoragePath+".tmp",StoragePath,true);}
 /// <summary>
 /// Nested folder names are joined with "/", and a root's children start from the root's own name.
 /// An unnamed bookmark takes its host as its name, and entries whose URL BrowserAddress.TryParse
 /// rejects are skipped.
 /// </summary>
 public static List<BrowserFavorite> ReadEdge(string file){using var doc=JsonDocument.Parse(File.ReadAllText(file));var result=new List<BrowserFavorite>();void Walk(JsonElement node,string folder){string n=node.TryGetProperty("name",out var name)?name.GetString()??"":"";if(node.TryGetProperty("type",out var t)&&t.GetString()=="url"&&node.TryGetProperty("url",out var u)&&BrowserAddress.TryParse(u.GetString()??"",out var uri))result.Add(new(string.IsNullOrWhiteSpace(n)?uri.Host:n,uri.AbsoluteUri,folder));if(node.TryGetProperty("children",out var children))foreach(var child in children.EnumerateArray())Walk(child,string.IsNullOrEmpty(folder)?n:folder+"/"+n);}foreach(var root in doc.RootElement.GetProperty("roots").EnumerateObject())Walk(root.Value,"");return result;}
 /// <summary>
 /// Existing entries come first, so on a duplicate URL (ordinal, case-sensitive) the existing name
 /// and folder are kept.
 /// </summary>
 public static List<BrowserFavorite> Merge(IEnumerable<BrowserFavorite> existing,IEnumerable<BrowserFavorite> imported)=>existing.Concat(imported).DistinctBy(f=>f.Url,StringComparer.Ordinal).ToList();
 /// <summary>
 /// Lists only "Default" and "Profile …" directories that contain a Bookmarks file, in sorted
 /// order. With no Edge data folder it yields nothing.
 /// </summary>
 public static IEnumerable<(string Profile,string Path)> EdgeProfiles(){string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Microsoft","Edge","User Data");if(!Directory.Exists(root))yield break;foreach(var dir in Directory.EnumerateDirectories(root).Order()){string name=Path.GetFileName(dir);string file=Path.Combine(dir,"Bookmarks");if((name=="Default"||name.StartsWith("Profile ",StringComparison.Ordinal))&&File.Exists(file))yield return(name,file);}}
}
