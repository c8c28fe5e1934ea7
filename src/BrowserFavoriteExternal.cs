using System.Text.RegularExpressions;
namespace Melronex.Browser;
public static class BrowserFavoriteExternal{
 /// <summary>
 /// "v1.1.21" admits v1.1.21 and the earlier versions it extends, v1.1 and v1, so a Bookmarks file of
 /// format v1 passes; commas or spaces separate several versions, and a token that is no version is ignored.
 /// </summary>
 public static IEnumerable<string> CompatibleVersions(string text)=>text.Split([',',' ','、',';'],StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).Select(t=>t.TrimStart('v','V')).Where(t=>Regex.IsMatch(t,@"^\d+(\.\d+)*$")).SelectMany(t=>{var parts=t.Split('.');return Enumerable.Range(1,parts.Length).Select(n=>string.Join(".",parts.Take(n)));}).Distinct();
 public static string BbsDetail(BrowserFavorite favorite)=>favorite.Name+"\n"+favorite.Url+"\n掲示板"+(favorite.Note.Length!=0?"\n"+favorite.Note:"")+"\nフォルダ"+(string.IsNullOrEmpty(favorite.Folder)?"未分類":favorite.Folder);
}
