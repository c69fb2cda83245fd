/*
 * Builds the list of installed games from Steam's own files. libraryfolders.vdf names the library
 * folders, and each appmanifest_*.acf in a library's steamapps folder gives one game. A second
 * pass over the binary appcache/appinfo.vdf then fills in localized names for the games already
 * found. A manifest that fails, or a failed name pass, is swallowed, so the result holds whatever
 * could be read.
 */
using System.IO;
using System.Text;
using Microsoft.Win32;
using ValveKeyValue;

namespace GameTransferTool.Common;

/// <summary>Finds the games installed through Steam.</summary>
public class SteamFinder : IGameFinder
{
    private readonly string _SteamPath;

    /// <summary>Uses Steam's folder from the registry; none there means no games.</summary>
    public SteamFinder() : this(Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string ?? "") { }

    public SteamFinder(string steamPath) => _SteamPath = steamPath;

    public IEnumerable<AppInfo> GetInstalledApps()
    {
        var apps = new List<AppInfo>();
        var vdf = Path.Combine(_SteamPath, "steamapps", "libraryfolders.vdf");
        // No Steam folder or no library list gives an empty list rather than an error.
        if (_SteamPath == "" || !File.Exists(vdf))
            return apps;
        // Libraries are the collections; a value such as "contentstatsid" stands beside them.
        foreach (var library in Read(vdf).Children.Where(c => c.Value.ValueType == KVValueType.Collection))
        {
            // A library whose folder no longer exists is skipped, and the other libraries are
            // still read.
            var dir = Path.Combine((string)library["path"], "steamapps");
            if (!Directory.Exists(dir))
                continue;
            foreach (var file in Directory.GetFiles(dir, "appmanifest_*.acf"))
            {
                try
                {
                    var app = Read(file);
                    // Any exception while reading or converting this manifest drops only this
                    // game, through the catch below.
                    var id = (uint)app["appid"];
                    apps.Add(new AppInfo
                    {
                        AppId = id,
                        Name = (string)app["name"],
                        InstallDir = Path.Combine(dir, "common", (string)app["installdir"]),
                        SizeOnDisk = (ulong)app["SizeOnDisk"],
                        Image = Path.Combine(_SteamPath, "appcache", "librarycache", $"{id}_icon.jpg"),
                    });
                }
                catch (Exception) { } // Broken manifest: skipped.
            }
        }
        // This runs after all libraries are read, so each cached entry can be matched by id
        // against the full list in one pass.
        try { ReadLocalizedNames(apps); } catch (Exception) { } // Names stay empty.
        return apps;
    }

    private static KVDocument Read(string file)
    {
        using var stream = File.OpenRead(file);
        // HasEscapeSequences makes doubled backslashes in Windows paths read as single ones.
        return KVSerializer.Create(KVSerializationFormat.KeyValues1Text).Deserialize(stream, new KVSerializerOptions { HasEscapeSequences = true });
    }

    /// <summary>Sets the apps' localized names from Steam's binary cache appcache/appinfo.vdf.</summary>
    private void ReadLocalizedNames(List<AppInfo> apps)
    {
        using var reader = new BinaryReader(File.OpenRead(Path.Combine(_SteamPath, "appcache", "appinfo.vdf")));
        var stream = reader.BaseStream;
        // The header is magic plus universe, 8 bytes. Entries start right after it in the older
        // format; v29 puts an 8-byte table offset first.
        var magic = reader.ReadUInt32();
        reader.ReadUInt32(); // Universe.
        var options = new KVSerializerOptions();
        if (magic == 0x07564429) // v29: keys are indexes into a string table at the end.
        {
            // The table holds a count followed by NUL-separated UTF-8 strings that run to the end
            // of the file. Only the first count pieces are kept, which drops the empty piece after
            // the last NUL.
            stream.Position = reader.ReadInt64();
            var count = reader.ReadInt32();
            options.StringTable = new StringTable(Encoding.UTF8.GetString(reader.ReadBytes((int)(stream.Length - stream.Position))).Split('\0')[..count]);
            // Returns to the first entry, just after the 8-byte table offset.
            stream.Position = 16;
        }
        else if (magic != 0x07564428)
            return;
        // Any other magic has already returned above, leaving every name dictionary empty.
        var serializer = KVSerializer.Create(KVSerializationFormat.KeyValues1Binary);
        // An id of 0 ends the entries. Each entry is an id, a 32-bit size, then that many bytes.
        for (uint id; (id = reader.ReadUInt32()) != 0;)
        {
            // Skips infoState, lastUpdated, picsToken, sha1, changeNumber and binary sha1.
            var entry = reader.ReadBytes(reader.ReadInt32());
            // Only the KeyValues after an entry's first 60 bytes are parsed, and only for apps
            // found in a library. An entry without common/name_localized leaves the dictionary
            // empty.
            if (apps.Find(a => a.AppId == id) is { } app
                && serializer.Deserialize(new MemoryStream(entry, 60, entry.Length - 60), options)["common"]?["name_localized"] is IEnumerable<KVObject> names)
                app.NameLocalized = names.ToDictionary(n => n.Name, n => (string)n.Value);
        }
    }
}
