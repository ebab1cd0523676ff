/*
 * Tests GunsmithCatalog reading and atomic writing. The catalog bundled beside the test binaries
 * is read first. A catalog written twice into a new nested temp folder then reads back with the
 * later revision and the exact bytes. Catalogs that miss a required field, carry an incomplete
 * recommendation or list a plan twice are refused with an InvalidDataException naming the problem.
 */
using System.IO;
using BrineVel.App;
using Xunit;

public class GunsmithCatalogTests
{
    private const string Plan = """{"id":"a","title":"T","weapon":"M4A1突击步枪","category":"突击步枪","mode":"烽火地带","budget":120000,"code":"C-1","sourceUrl":"https://s","attributes":{"recoil":1,"handling":2,"stability":3,"hipFire":4,"rangeMeters":50}}""";

    /// <summary>
    /// The $$ raw string lets single braces stay as JSON while {{...}} interpolates, giving one
    /// weapon and one plan at the given revision.
    /// </summary>
    private static string Catalog(int revision) => $$"""{"revision":{{revision}},"catalogDate":"2026-01-02","weaponRoster":[{"name":"M4A1突击步枪","category":"突击步枪"}],"plans":[{{Plan}}]}""";

    [Fact]
    public void ImportedCatalogIsSavedIntoNewFolderAndReadsBack()
    {
        var bundled = GunsmithCatalog.Read(Path.Combine(AppContext.BaseDirectory, "gunsmith-data", "catalog.json")).Catalog;
        Assert.Contains(new GunsmithWeapon("M4A1突击步枪", "突击步枪"), bundled.WeaponRoster);

        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var path = Path.Combine(root, "gunsmith", "catalog.json");
        // The first write must create the missing gunsmith folder under a fresh root. The second
        // replaces an existing file, so the read must see revision 3, not 2.
        GunsmithCatalog.WriteAtomic(path, System.Text.Encoding.UTF8.GetBytes(Catalog(2)));
        var file = System.Text.Encoding.UTF8.GetBytes(Catalog(3));
        GunsmithCatalog.WriteAtomic(path, file);

        var (catalog, bytes) = GunsmithCatalog.Read(path);
        Assert.Equal(3, catalog.Revision);
        Assert.Equal([new GunsmithWeapon("M4A1突击步枪", "突击步枪")], catalog.WeaponRoster);
        var plan = Assert.Single(catalog.Plans);
        Assert.Equal(("C-1", 120000, 50), (plan.Code, plan.Budget, plan.Attributes.RangeMeters));
        // Read also returns the raw file bytes, which must equal what was written.
        Assert.Equal(file, bytes);
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Each case edits Catalog(3) with a plain Replace, and the exception message must contain the
    /// last argument.
    /// </summary>
    [Theory]
    [InlineData("\"revision\":3,", "", "revision")]
    [InlineData("\"code\":\"C-1\",", "", "code")]
    [InlineData("\"code\":\"C-1\",", "\"code\":\"C-1\",\"recommendation\":{\"sourceUrl\":\"https://s\"},", "recommendation.author")]
    [InlineData("\"plans\":[", "\"plans\":[" + Plan + ",", "重复")]
    public void ReadRefusesCatalogTheViewCannotShow(string find, string replace, string told)
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, Catalog(3).Replace(find, replace));
        Assert.Contains(told, Assert.Throws<InvalidDataException>(() => GunsmithCatalog.Read(path)).Message);
        File.Delete(path);
    }
}
