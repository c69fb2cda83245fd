/*
 * xUnit tests for SteamFinder and BytesConverter. Each test gets a fresh temp folder in which it
 * builds a fake Steam tree: a library list, app manifests and, in the first test, a v29
 * appinfo.vdf written with ValveKeyValue's binary serializer and a shared string table. Results
 * are read through Find, sorted by app id, and the folder is deleted on dispose.
 */
using System.Text;
using GameTransferTool.Common;
using ValveKeyValue;
using Xunit;

namespace GameTools.Tests;

public sealed class SteamFinderTests : IDisposable
{
    private readonly string _Root = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// The recursive delete removes the whole fake Steam tree after each test.
    /// </summary>
    public void Dispose() => Directory.Delete(_Root, true);

    /// <summary>Writes a file under the temp folder, creating its folder; returns its full path.</summary>
    private string Write(string file, string text)
    {
        file = Path.Combine(_Root, file);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
        return file;
    }

    /// <summary>Writes steam/steamapps/libraryfolders.vdf listing the libraries as Steam does: paths escaped, beside a plain value.</summary>
    private void WriteLibraries(params string[] libraries) => Write("steam/steamapps/libraryfolders.vdf",
        "\"libraryfolders\" { \"contentstatsid\" \"-1\" " + string.Concat(libraries.Select((l, i) => $"\"{i}\" {{ \"path\" \"{Path.Combine(_Root, l).Replace(@"\", @"\\")}\" }}")) + "}");

    /// <summary>
    /// The install folder is the name plus " Dir", so InstallDir checks show that the manifest's
    /// installdir value was used.
    /// </summary>
    private void WriteManifest(string library, uint id, string name, ulong size) => Write($"{library}/steamapps/appmanifest_{id}.acf",
        $"\"AppState\" {{ \"appid\" \"{id}\" \"name\" \"{name}\" \"installdir\" \"{name} Dir\" \"SizeOnDisk\" \"{size}\" }}");

    private List<AppInfo> Find() => new SteamFinder(Path.Combine(_Root, "steam")).GetInstalledApps().OrderBy(a => a.AppId).ToList();

    [Fact]
    public void GetInstalledApps_ListsAppsOfAllLibrariesWithCachedLocalizedNames()
    {
        WriteLibraries("steam", "lib2");
        WriteManifest("steam", 10, "Alpha", 1536);
        // 5,000,000,000 is above the uint range, so this checks that SizeOnDisk is read as a
        // 64-bit value.
        WriteManifest("lib2", 20, "Beta", 5_000_000_000);
        // Gamma gets no cache entry, so its localized names must stay empty.
        WriteManifest("lib2", 30, "Gamma", 0);

        // appinfo.vdf v29: header, entries (id, size, 60 bytes of hashes etc., binary KeyValues), 0, string table.
        var table = new StringTable();
        using (var w = new BinaryWriter(File.OpenWrite(Write("steam/appcache/appinfo.vdf", ""))))
        {
            // Magic for v29, universe 1, and a zero table offset that is rewritten once the
            // table's position is known.
            w.Write(0x07564429u); w.Write(1u); w.Write(0L);
            // Alpha has no name_localized and Beta has one Chinese name. Both are serialized
            // against the same table, so their key indexes match the table written at the end.
            foreach (var (id, common) in new (uint, KVObject[])[] { (10, [new("name", "Alpha")]), (20, [new("name", "Beta"), new("name_localized", [new KVObject("schinese", "贝塔")])]) })
            {
                var kv = new MemoryStream();
                KVSerializer.Create(KVSerializationFormat.KeyValues1Binary).Serialize(kv, new KVObject("appinfo", [new KVObject("common", common)]), new KVSerializerOptions { StringTable = table });
                // The size counts the 60 zero bytes that SteamFinder skips plus the KeyValues
                // bytes.
                w.Write(id); w.Write(60 + (int)kv.Length); w.Write(new byte[60]); w.Write(kv.ToArray());
            }
            // A zero id ends the entries. The string table follows, prefixed with its string
            // count.
            w.Write(0u);
            var at = w.BaseStream.Position;
            w.Write(table.ToArray().Length);
            foreach (var s in table.ToArray()) w.Write(Encoding.UTF8.GetBytes(s + "\0"));
            // Offset 8 is the int64 just after magic and universe; the table's position is stored
            // there.
            w.Seek(8, SeekOrigin.Begin); w.Write(at);
        }

        var apps = Find();

        Assert.Equal(["Alpha", "Beta", "Gamma"], apps.Select(a => a.Name));
        Assert.Equal([10u, 20u, 30u], apps.Select(a => a.AppId));
        Assert.Equal([1536ul, 5_000_000_000ul, 0ul], apps.Select(a => a.SizeOnDisk));
        // Beta lives in lib2, so its install path comes from the library while its icon path comes
        // from the Steam folder.
        Assert.Equal(Path.Combine(_Root, "lib2", "steamapps", "common", "Beta Dir"), apps[1].InstallDir);
        Assert.Equal(Path.Combine(_Root, "steam", "appcache", "librarycache", "20_icon.jpg"), apps[1].Image);
        Assert.Equal("贝塔", apps[1].NameLocalized["schinese"]);
        // Alpha's cache entry has no name_localized, so its dictionary stays empty like Gamma's,
        // which has no entry at all.
        Assert.Empty(apps[0].NameLocalized);
        Assert.Empty(apps[2].NameLocalized);
    }

    [Fact]
    public void GetInstalledApps_SkipsGoneLibrariesAndBrokenManifests_IgnoresUnreadableCache()
    {
        // The "gone" library has no folder and is listed first, so skipping it must not stop the
        // second library.
        WriteLibraries("gone", "steam");
        WriteManifest("steam", 10, "Alpha", 1);
        // A manifest cut off mid-file must be dropped without losing its neighbours 10 and 12.
        Write("steam/steamapps/appmanifest_11.acf", "\"AppState\" { \"appid\" ");
        WriteManifest("steam", 12, "Gamma", 2);
        // Four bytes are too short for the header's second field, so the name pass throws, the
        // exception is swallowed, and names stay empty.
        Write("steam/appcache/appinfo.vdf", "junk");

        var apps = Find();

        Assert.Equal(["Alpha", "Gamma"], apps.Select(a => a.Name));
        Assert.All(apps, a => Assert.Empty(a.NameLocalized));
    }

    /// <summary>
    /// 1,048,575 bytes is 1023.999 KB, which rounds to 1024.0 and steps up to "1 MB".
    /// 1,288,490,188,800 bytes is 1.171875 TB, shown as "1.2 TB". 2^51 bytes stays at "2048 TB"
    /// because TB is the last unit.
    /// </summary>
    [Theory]
    [InlineData(0, "0 B")]
    [InlineData(512, "512 B")]
    [InlineData(2048, "2 KB")]
    [InlineData(1_048_575, "1 MB")]
    [InlineData(1_610_612_736, "1.5 GB")]
    [InlineData(1_288_490_188_800, "1.2 TB")]
    [InlineData(2_251_799_813_685_248, "2048 TB")]
    public void BytesToHuman_StepsThroughUnitsWithOneDecimal(long bytes, string expected) =>
        Assert.Equal(expected, BytesConverter.BytesToHuman(bytes));
}
