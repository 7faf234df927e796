/*
 * Tests that the favourites file is updated as entries change, and that an older layout is read
 * and rewritten. The static constructor points XDG_DATA_HOME at a new temporary folder before any
 * test runs, so where local application data is resolved from that variable, as on Linux,
 * FavoriteFileName lands in a folder of this run only. Setting IsFavorite or IsDefault on an entry
 * must update the file at once, and Read parses it with TryParseFavoriteXml into the names of
 * favourites and of hidden defaults.
 */
using System;
using System.IO;
using System.Linq;
using Welletec.AU.ProductDiagnostic;
using Xunit;

public class FavoritesTests
{
    // The favourites file lives under the user's local application data: a fresh one for this run.
    static FavoritesTests() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "au-" + Guid.NewGuid().ToString("N")));

    static string FileName => WelletecProductsInfo.FavoriteFileName;

    /// <summary>
    /// A documentation entry whose paths are web addresses, so nothing needs to exist on disk.
    /// </summary>
    static WelletecProductInfo Link(string name) => new WelletecProductInfo
    {
        Name = name, ShortcutPath = "https://docs.example/" + name, TargetPath = "https://docs.example/" + name,
        DirectoryPath = "https://docs.example/", Arguments = "", Version = "", ProductType = ProductTypes.Documentation
    };

    static (string[] favorites, string[] hidden) Read()
    {
        // Asserting the parse makes a malformed file fail the test at this point.
        Assert.True(WelletecProductsInfo.TryParseFavoriteXml(FileName, out var favorites, out var hidden));
        return (favorites.Select(f => f.Name).ToArray(), hidden.Select(f => f.Name).ToArray());
    }

    [Fact]
    public void Favorites_AreSavedAndReadBack()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FileName));
        // A file that holds only hidden defaults has no Favorites section yet.
        File.WriteAllText(FileName, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Start><RemovedDefaults /></Start>");

        var guide = Link("guide");
        guide.IsFavorite = true;
        // A throwaway instance is enough: the state lives in the file, not in shared objects.
        Link("admin").IsFavorite = true;
        // Expected as admin then guide, though guide was added first, so the list is not kept in
        // the order of addition.
        Assert.Equal(new[] { "admin", "guide" }, Read().favorites);

        guide.IsFavorite = false;
        Assert.Equal(new[] { "admin" }, Read().favorites);

        // A default entry taken out of the favourites is kept as hidden, and put back when chosen.
        var manual = Link("manual");
        // Set before the removal below, so that it counts as removing a default.
        manual.IsDefault = true;
        manual.IsFavorite = false;
        Assert.Equal(new[] { "manual" }, Read().hidden);
        manual.IsFavorite = true;
        Assert.Empty(Read().hidden);
    }

    [Fact]
    public void OldFavoritesFile_IsReadAndRewrittenInTheNewForm()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FileName));
        File.WriteAllText(FileName, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Favorites><Favorite Path=\"https://docs.example/guide\" " +
            "DirectoryPath=\"\" Arguments=\"\" Name=\"guide\" Version=\"\" ProductType=\"Documentation\" /></Favorites>");
        Assert.Equal(new[] { "guide" }, Read().favorites);
        // Reading a second time shows the file rewritten by the first read still gives the same
        // favourite.
        Assert.Equal(new[] { "guide" }, Read().favorites);
        var saved = new System.Xml.XmlDocument();
        saved.Load(FileName);
        // In the newer layout, Favorite elements sit under Start/Favorites.
        Assert.NotNull(saved.SelectSingleNode("/Start/Favorites/Favorite[@Name='guide']"));
    }
}
