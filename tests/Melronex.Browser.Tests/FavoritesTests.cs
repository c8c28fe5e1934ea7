namespace Melronex.Browser.Tests;

public class FavoritesTests
{
    private const string Bookmarks = """
        {"version":1,"roots":{
          "bookmark_bar":{"type":"folder","name":"Bar","children":[
            {"type":"url","name":"Docs","url":"https://docs.example.com/a","date_added":"13300000000000000"},
            {"type":"folder","name":"Work","children":[
              {"type":"url","name":"","url":"https://intra.example.com/"},
              {"type":"url","name":"Script","url":"javascript:alert(1)"}]}]},
          "other":{"type":"folder","name":"Other","children":[]},
          "sync_transaction_version":"7"}}
        """;

    [Fact]
    public void StoreKeepsDefaultsAndRefusesBadEntries()
    {
        // This test uses the real storage path, so it removes that file first to get the defaults.
        if (File.Exists(BrowserFavorites.StoragePath)) File.Delete(BrowserFavorites.StoragePath);
        var rows = BrowserFavorites.Load();
        Assert.Equal(BrowserFavorites.Defaults().Select(f => f.Url), rows.Select(f => f.Url));
        Assert.All(rows, f => Assert.True(f.IsBuiltIn));

        BrowserFavorites.Add(rows, " Example ", "example.com/x", "memo", "未分類", false);
        BrowserFavorites.Save(rows);
        var saved = BrowserFavorites.Load();
        var added = saved.Single(f => f.Name == "Example");
        Assert.Equal(("https://example.com/x", "", "memo"), (added.Url, added.Folder, added.Note));

        // Save checks every row and writes nothing when one is bad, so the count on disk does not
        // change.
        Assert.Throws<InvalidDataException>(() => BrowserFavorites.Save([.. saved, new BrowserFavorite("Bad", "ftp://example.com/")]));
        Assert.Equal(saved.Count, BrowserFavorites.Load().Count);
        Assert.Throws<InvalidDataException>(() => BrowserFavorites.Add(saved, "Bad", "file:///c:/x", "", "", false));
        // A nameless entry is refused before it joins the rows, which Save would then refuse whole.
        Assert.Throws<InvalidDataException>(() => BrowserFavorites.Add(saved, " ", "https://example.com/y", "", "", false));
        BrowserFavorites.Save(saved);

        // The first row is built in and cannot be removed.
        Assert.Throws<InvalidOperationException>(() => BrowserFavorites.Remove(saved, saved[0].Id));
        BrowserFavorites.Remove(saved, added.Id);
        Assert.DoesNotContain(saved, f => f.Name == "Example");
    }

    [Fact]
    public void ReadEdgeWalksFoldersAndMergeCountsSkips()
    {
        string file = Path.Combine(TestData.NewFolder(), "Bookmarks");
        File.WriteAllText(file, Bookmarks);
        var read = BrowserFavorites.ReadEdge(file, Path.GetDirectoryName(file)!, "Default", "Edge");
        // A nameless bookmark takes its host as its name, and the javascript: entry is dropped.
        Assert.Equal(["Docs", "intra.example.com"], read.Select(f => f.Name));
        // Nested folder names are joined with a slash.
        Assert.Equal(["Bar", "Bar/Work"], read.Select(f => f.Folder));
        Assert.Equal(new DateTime(2022, 6, 18), read[0].Created.Date);
        // An entry without date_added gets DateTime.MinValue.
        Assert.Equal(DateTime.MinValue, read[1].Created);
        Assert.All(read, f => Assert.Equal("v1", f.SourceVersion));
        Assert.Single(BrowserFavorites.ReadEdge(file, "", "", "", 1));
        Assert.Contains("1", BrowserFavoriteExternal.CompatibleVersions("v1.1.21"));

        var rows = new List<BrowserFavorite> { new("Mine", "https://docs.example.com/a", "Keep") };
        var candidates = BrowserFavorites.EdgeCandidates([.. read, read[1], new BrowserFavorite("", "https://x.example/")], rows);
        // With update false, the existing row for the Docs address keeps its name and folder. Only
        // one new row is added, so there are two rows.
        var kept = BrowserFavorites.Merge(rows, candidates, update: false);
        Assert.Equal(("Mine", "Keep"), (rows[0].Name, rows[0].Folder));
        Assert.Equal((1, 1), (kept.SkippedDuplicate, kept.SkippedUnsupported));
        Assert.Equal(2, rows.Count);

        // With update true, the matching row takes the bookmark's name.
        BrowserFavorites.Merge(rows, candidates, update: true);
        Assert.Equal("Docs", rows[0].Name);
    }
}
