/*
 * Installs, checks and removes a mod package in a game folder. The loader files come from an
 * embedded zip that is checked against a fixed SHA-256, and the plugin files come from further
 * embedded resources. Each file is addressed by a relative key that FileAt turns into a path.
 * Ownership is kept in a JSON receipt in the game folder that maps keys to the SHA-256 hex of the
 * content written, so Install replaces and Remove deletes an existing file only when its hash
 * still matches that record, apart from a legacy plugin. Install and Remove call BeforeChange
 * first, while Ready and Status only read.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RiffManager;

internal sealed class Installation
{
    internal const string Mod = "1.3.0";
    internal const string Tool = "1.2.0";
    internal const string Game = "How to Fish.exe";
    internal const string Plugin = "BepInEx/plugins/Sturmwrack/Sturmwrack.dll";
    private const string Api = "BepInEx/plugins/Sturmwrack/MoreFishAPI.dll";
    private const string License = "BepInEx/plugins/Sturmwrack/MoreFishAPI-LICENSE.txt";
    private const string OldHash = "B4B3BD6E7B07CAC94968C75C85D458AC2CFC3576FA951C4BB38FD90888C571FB";
    private const string Ini = "doorstop_config.ini";
    /// <summary>
    /// Per-user folder that holds the saved game path (game.txt) and the per-process runtime marker
    /// files that Status reads.
    /// </summary>
    internal static readonly string Data = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Priralor", "Sturmwrack");

    internal readonly string Root;
    /// <summary>
    /// Root is normalised to a full path so BeforeChange can compare it with what ResolveGame
    /// returns and FileAt can compare ancestors against it.
    /// </summary>
    internal Installation(string root) { Root = Path.GetFullPath(root); }

    /// <summary>
    /// Accepts the given folder or its fixed-name subfolder, and only if both the game executable
    /// and the managed game assembly exist there. It returns the full path of the first match, or
    /// null when neither matches or when the input is null or empty.
    /// </summary>
    internal static string ResolveGame(string path)
    {
        if (string.IsNullOrEmpty(path))
            return null;
        foreach (string candidate in new[] { path, Path.Combine(path, "How to Fish") })
        {
            if (File.Exists(Path.Combine(candidate, Game))
                && File.Exists(Path.Combine(candidate, "How to Fish_Data", "Managed", "Assembly-CSharp.dll")))
                return Path.GetFullPath(candidate);
        }
        return null;
    }

    internal static string Detect()
    {
        // A saved path wins when it still resolves; otherwise the Steam lookup runs.
        string marker = Path.Combine(Data, "game.txt");
        if (File.Exists(marker))
        {
            string game = ResolveGame(File.ReadAllText(marker));
            if (game != null)
                return game;
        }
        return SteamGame();
    }

    internal static string SteamGame()
    {
        // Null when the user registry has no Steam path, and then no library is searched.
        string steam = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;
        if (steam == null)
            return null;
        var roots = new List<string> { steam };
        string library = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        // Each quoted path value in the library list becomes an extra root, after doubled
        // backslashes are collapsed to single ones; the Steam folder itself stays first.
        if (File.Exists(library))
            foreach (Match match in Regex.Matches(File.ReadAllText(library), "\"path\"\\s+\"([^\"]+)\""))
                roots.Add(match.Groups[1].Value.Replace(@"\\", @"\"));
        foreach (string raw in roots)
        {
            string manifest = Path.Combine(raw, "steamapps", "appmanifest_4001890.acf");
            if (!File.Exists(manifest))
                continue;
            // If the manifest has no installdir entry, the group value is empty, so ResolveGame
            // tries the common folder itself and its fixed-name subfolder.
            string installDir = Regex.Match(File.ReadAllText(manifest), "\"installdir\"\\s+\"([^\"]+)\"").Groups[1].Value;
            string game = ResolveGame(Path.Combine(raw, "steamapps", "common", installDir));
            if (game != null)
                return game;
        }
        return null;
    }

    private static byte[] Resource(string name)
    {
        using var stream = typeof(Installation).Assembly.GetManifestResourceStream(name);
        using var result = new MemoryStream();
        stream.CopyTo(result);
        return result.ToArray();
    }

    internal static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    private static readonly Lazy<Dictionary<string, byte[]>> Package = new(BuildPackage);

    /// <summary>
    /// Built once, on first use of Package, and shared by every instance. Keys are forward-slash
    /// relative paths compared case-insensitively, and this dictionary defines which keys FileAt
    /// and Receipt accept.
    /// </summary>
    private static Dictionary<string, byte[]> BuildPackage()
    {
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        byte[] loader = Resource("loader");
        // The embedded zip must hash to this fixed value; otherwise building fails and every
        // operation that touches Package throws.
        if (Hash(loader) != "F27BC510DFE2BA072245899D224FF05E86DC87B64D79FAB005466F2631134013")
            throw new InvalidDataException("Loader-Pruefsumme ungueltig.");
        using (var archive = new ZipArchive(new MemoryStream(loader), ZipArchiveMode.Read))
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string key = entry.FullName.Replace('\\', '/');
                // Because && binds tighter than ||, an entry is kept only if it lies under
                // BepInEx/core/ or is one of the three root loader files, and it is not a
                // directory entry (empty Name).
                if (!key.StartsWith("BepInEx/core/") && key != "winhttp.dll" && key != Ini && key != ".doorstop_version"
                    || entry.Name.Length == 0)
                    continue;
                using var stream = entry.Open();
                using var result = new MemoryStream();
                stream.CopyTo(result);
                files[key] = result.ToArray();
            }
        // In the packaged config, each line that is exactly "enabled = true", with an optional
        // trailing carriage return, becomes "enabled = false"; the regex has a one-second timeout.
        files[Ini] = Encoding.UTF8.GetBytes(Regex.Replace(
            Encoding.UTF8.GetString(files[Ini]), "(?m)^enabled = true(?=\\r?$)", "enabled = false",
            RegexOptions.None, TimeSpan.FromSeconds(1)));
        // The three mod files are added last, and these keys are the ones IsMod recognises.
        files[Plugin] = Resource("riff");
        files[Api] = Resource("fish");
        files[License] = Resource("license");
        return files;
    }

    /// <summary>
    /// Version of the plugin on disk; "fehlt" when the file is absent and "unbekannt" when it is
    /// not a readable assembly.
    /// </summary>
    internal string Installed => VersionOf(FileAt(Plugin));
    /// <summary>
    /// Returns three version components by default and four when full is set.
    /// </summary>
    internal static string VersionOf(string path, bool full = false)
    {
        if (!File.Exists(path))
            return "fehlt";
        try { return AssemblyName.GetAssemblyName(path).Version.ToString(full ? 4 : 3); }
        catch { return "unbekannt"; }
    }
    internal bool ReceiptExists => File.Exists(FileAt(RECEIPT));
    /// <summary>
    /// True when the plugin on disk hashes to OldHash; Install and Remove then treat the mod files
    /// as owned even without receipt entries.
    /// </summary>
    internal bool Legacy => HashAt(Plugin) == OldHash;

    /// <summary>
    /// Writes to a uniquely named temporary file beside the target and then moves it over the
    /// target, so a failure while writing leaves the target as it was. The finally block deletes
    /// the temporary file if the move did not happen.
    /// </summary>
    private static void Atomic(string file, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        string temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllBytes(temporary, bytes); File.Move(temporary, file, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private static bool IsMod(string key) => key == Plugin || key == Api || key == License;

    /// <summary>
    /// Turns a package key or the receipt key into a full path under Root, and throws for any other
    /// key. It then walks from that path up to Root and throws if any existing component on the way
    /// is a reparse point, such as a symbolic link or junction. Root itself is not checked.
    /// </summary>
    private string FileAt(string key)
    {
        if (!Package.Value.ContainsKey(key) && key != RECEIPT)
            throw new InvalidDataException("Unbekannter Dateieintrag.");
        string path = Path.GetFullPath(Path.Combine(Root, key));
        for (string current = path; current != null
            && !string.Equals(current, Root, StringComparison.OrdinalIgnoreCase);
            current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current))
                && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Verknuepfter Installationspfad. Vorgang abgebrochen.");
        return path;
    }

    /// <summary>
    /// An empty string means the file is absent; Install and Remove use this to tell missing files
    /// from changed ones.
    /// </summary>
    private string HashAt(string key) => File.Exists(FileAt(key)) ? Hash(File.ReadAllBytes(FileAt(key))) : "";

    private const string RECEIPT = ".priralor-riff.json";

    /// <summary>
    /// A missing receipt gives an empty map. A present one must deserialize to a non-null map whose
    /// keys are all package keys and whose values are all 64 uppercase hex characters, as Hash
    /// produces; otherwise it throws.
    /// </summary>
    private Dictionary<string, string> Receipt()
    {
        if (!ReceiptExists)
            return new Dictionary<string, string>();
        var receipt = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FileAt(RECEIPT)))
            ?? throw new InvalidDataException("Installationsliste unlesbar.");
        foreach (var item in receipt)
            if (!Package.Value.ContainsKey(item.Key) || !Regex.IsMatch(item.Value, "^[A-F0-9]{64}$"))
                throw new InvalidDataException("Installationsliste ungueltig.");
        return receipt;
    }

    private void Save(Dictionary<string, string> receipt) =>
        Atomic(FileAt(RECEIPT), JsonSerializer.SerializeToUtf8Bytes(receipt));

    /// <summary>
    /// Matches processes by the game's name, from any folder, and disposes every Process handle
    /// whether or not the check succeeds.
    /// </summary>
    internal static bool GameOpen()
    {
        Process[] games = Process.GetProcessesByName("How to Fish");
        try { return games.Any(); }
        finally { foreach (Process game in games) game.Dispose(); }
    }

    private void BeforeChange()
    {
        // Root must itself be the game folder. If only its fixed-name subfolder qualifies,
        // ResolveGame returns a different path and the change is refused.
        if (ResolveGame(Root) != Root)
            throw new InvalidOperationException("Spielordner ungueltig.");
        if (GameOpen())
            throw new InvalidOperationException("Bitte How to Fish zuerst schliessen.");
    }

    internal void Install()
    {
        BeforeChange();
        var receipt = Receipt();
        bool legacy = Legacy;
        var package = Package.Value;
        string plugins = Path.Combine(Root, "BepInEx", "plugins");
        var options = new EnumerationOptions { RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = false };
        // Set when one MoreFishAPI assembly elsewhere under plugins matches the packaged one; the
        // packaged copy is then not written.
        bool foreignApi = false;
        if (Directory.Exists(plugins))
            foreach (string path in Directory.EnumerateFiles(plugins, "*.dll", options))
            {
                // The scan skips reparse points and, because IgnoreInaccessible is false, fails on
                // folders it cannot read. The mod's own two paths are skipped, and files that are
                // not managed assemblies are ignored.
                string key = Path.GetRelativePath(Root, path).Replace('\\', '/');
                if (key.Equals(Api, StringComparison.OrdinalIgnoreCase) || key.Equals(Plugin, StringComparison.OrdinalIgnoreCase))
                    continue;
                string name;
                try { name = AssemblyName.GetAssemblyName(path).Name; }
                catch (BadImageFormatException) { continue; }
                // A second assembly with the plugin's name anywhere else under plugins aborts the
                // install.
                if (name == "Sturmwrack")
                    throw new InvalidOperationException("Zweite Riff-Installation im Pluginordner gefunden.");
                if (name == "MoreFishAPI")
                {
                    // A foreign copy is tolerated only once, only while the packaged API path is
                    // absent, and only with identical bytes.
                    if (foreignApi || File.Exists(FileAt(Api)) || Hash(File.ReadAllBytes(path)) != Hash(package[Api]))
                        throw new InvalidOperationException("Mehrere oder abweichende MoreFishAPI-Versionen gefunden.");
                    foreignApi = true;
                }
            }
        // A loader that exists but is not in the receipt belongs to another install, so it must
        // match the packaged winhttp.dll and BepInEx.dll byte for byte.
        bool foreignLoader = File.Exists(FileAt("winhttp.dll")) && !receipt.ContainsKey("winhttp.dll");
        if (foreignLoader && (HashAt("winhttp.dll") != Hash(package["winhttp.dll"])
                          || HashAt("BepInEx/core/BepInEx.dll") != Hash(package["BepInEx/core/BepInEx.dll"])))
            throw new InvalidOperationException("Vorhandener Loader ist nicht mit BepInEx 5.4.23.5 identisch.");
        // Such a loader's config must also exist and point target_assembly at the BepInEx
        // preloader; that config is then left as it is.
        if (foreignLoader && (!File.Exists(FileAt(Ini)) || !Regex.IsMatch(File.ReadAllText(FileAt(Ini)),
                          @"(?im)^\s*target_assembly\s*=\s*BepInEx[\\/]core[\\/]BepInEx\.Preloader\.dll\s*$")))
            throw new InvalidOperationException("Abweichende gemeinsame Startkonfiguration gefunden.");
        var writes = new Dictionary<string, byte[]>();
        // updated starts as the old receipt and gains only files created where none existed.
        // receipt collects the hashes of every file the install will own after the writes.
        var updated = new Dictionary<string, string>(receipt);
        foreach (var file in package)
        {
            string key = file.Key;
            if (foreignApi && key == Api)
                continue;
            string current = HashAt(key), wanted = Hash(file.Value);
            if (current == wanted)
            {
                // An identical file stays recorded if it already was, and a mod file is claimed on
                // a legacy install. An identical file the receipt never had stays unclaimed, so
                // Remove will not delete it.
                if (receipt.ContainsKey(key) || legacy && IsMod(key)) receipt[key] = current;
            }
            else if (!foreignLoader || key != Ini)
            {
                // An existing file with other content is replaced only when the receipt holds its
                // current hash, or when it is the legacy plugin. For example, a loader DLL edited
                // after install throws here, before anything is written.
                if (current != "" && (!receipt.TryGetValue(key, out string expected) || current != expected)
                    && !(legacy && key == Plugin))
                    throw new InvalidOperationException("Geaenderte Datei bleibt erhalten: " + Path.GetFileName(key));
                writes[key] = file.Value;
                receipt[key] = wanted;
                if (current == "") updated[key] = wanted;
            }
        }
        // Saving updated before writing means newly created files are already listed if a write
        // fails midway. Replaced files keep their old hash, which still matches if their write
        // never happened.
        Save(updated);
        foreach (var item in writes)
            Atomic(FileAt(item.Key), item.Value);
        // The final receipt records the new hashes once all writes have succeeded.
        Save(receipt);
    }

    internal string Remove()
    {
        BeforeChange();
        var owned = Receipt();
        // Without a receipt, a legacy install is claimed from the files themselves: the plugin
        // always, and the API and license only if they match the packaged bytes.
        if (!ReceiptExists && Legacy)
            foreach (string key in new[] { Plugin, Api, License })
                if (key == Plugin || HashAt(key) == Hash(Package.Value[key]))
                    owned[key] = HashAt(key);
        // Foreign content means an owned non-mod file was changed, or some DLL under plugins is
        // either not owned or no longer matches its recorded hash.
        bool foreignContent = owned.Any(pair => !IsMod(pair.Key) && File.Exists(FileAt(pair.Key)) && HashAt(pair.Key) != pair.Value)
                     || (Directory.Exists(Path.Combine(Root, "BepInEx", "plugins"))
                         && Directory.EnumerateFiles(Path.Combine(Root, "BepInEx", "plugins"), "*.dll",
                             new EnumerationOptions { RecurseSubdirectories = true,
                                                      AttributesToSkip = FileAttributes.ReparsePoint })
                            .Any(path => !owned.TryGetValue(Path.GetRelativePath(Root, path).Replace('\\', '/'), out string recorded)
                                         || Hash(File.ReadAllBytes(path)) != recorded));
        var skipped = new List<string>();
        // Mod files are handled first, because true sorts before false. Changed files are always
        // kept. When foreign content is present, loader files, the API and the license are kept
        // too, and only the plugin itself can be deleted.
        foreach (var ownedFile in owned.OrderByDescending(pair => IsMod(pair.Key)))
        {
            string file = FileAt(ownedFile.Key);
            if (!File.Exists(file)) continue;
            if (HashAt(ownedFile.Key) != ownedFile.Value
                || foreignContent && (!IsMod(ownedFile.Key) || ownedFile.Key == Api || ownedFile.Key == License))
                skipped.Add(Path.GetFileName(ownedFile.Key));
            else
                File.Delete(file);
        }
        // The receipt is deleted even when files were kept, so a later Install treats those files
        // as unowned.
        if (ReceiptExists) File.Delete(FileAt(RECEIPT));
        return skipped.Count == 0 ? "Riff entfernt." : "Erhalten wegen Aenderungen oder anderer Plugins: " + string.Join(", ", skipped);
    }

    /// <summary>
    /// Requires the plugin, winhttp.dll, BepInEx.dll and the preloader to match the package, the
    /// config to exist, and exactly one MoreFishAPI.dll under plugins with the packaged bytes. A
    /// passing plugin check proves the plugins folder exists before it is enumerated.
    /// </summary>
    internal bool Ready()
    {
        foreach (string key in new[] { Plugin, "winhttp.dll", "BepInEx/core/BepInEx.dll", "BepInEx/core/BepInEx.Preloader.dll" })
            if (HashAt(key) != Hash(Package.Value[key]))
                return false;
        if (!File.Exists(FileAt(Ini)))
            return false;
        var apis = Directory.EnumerateFiles(Path.Combine(Root, "BepInEx", "plugins"), "MoreFishAPI.dll",
            new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint });
        return apis.Count(path => Hash(File.ReadAllBytes(path)) == Hash(Package.Value[Api])) == 1;
    }

    internal string Status()
    {
        string installed = Installed, running = "Spiel geschlossen", game = "unbekannt", state = "unbekannt";
        foreach (Process process in Process.GetProcessesByName("How to Fish"))
            using (process)
                try
                {
                    // Only a process whose executable is this Root's game file counts. Reading
                    // MainModule can throw, which leaves the running version unknown.
                    if (!string.Equals(process.MainModule.FileName, Path.Combine(Root, Game), StringComparison.OrdinalIgnoreCase))
                        continue;
                    running = "unbekannt";
                    string marker = Path.Combine(Data, "runtime", process.Id + ".txt");
                    if (File.Exists(marker))
                    {
                        string[] lines = File.ReadAllLines(marker);
                        // The marker must have four lines: the process start time in UTC ticks,
                        // the mod version, the game version and one of two known state texts. The
                        // ticks rule out a stale file left by an earlier process with the same id.
                        if (lines.Length == 4 && long.TryParse(lines[0], out long token)
                            && token == process.StartTime.ToUniversalTime().Ticks
                            && Version.TryParse(lines[1], out _) && Version.TryParse(lines[2], out _)
                            && (lines[3] == "Fische bereit" || lines[3] == "Riff geladen"))
                        {
                            running = lines[1]; game = lines[2]; state = lines[3];
                            // For example, running 1.2.0 against an installed 1.3.0 shows "1.2.0
                            // (Neustart erforderlich)".
                            if (running != installed) running += " (Neustart erforderlich)";
                        }
                    }
                }
                catch { running = "unbekannt"; }
        string steamBuild = "unbekannt";
        // Walks from Root up through its parents and uses the first app manifest found; in the
        // layout steamapps/common/<game>, that is two levels up. A manifest without a numeric
        // buildid ends the search with the build unknown.
        for (var folder = new DirectoryInfo(Root); folder != null; folder = folder.Parent)
        {
            string manifest = Path.Combine(folder.FullName, "appmanifest_4001890.acf");
            if (File.Exists(manifest))
            {
                var build = Regex.Match(File.ReadAllText(manifest), "\"buildid\"\\s+\"([0-9]+)\"");
                if (!build.Success) break;
                steamBuild = build.Groups[1].Value;
                break;
            }
        }
        return "Manager " + Tool + "    |    Add-on installiert: " + installed + "    |    Laufend: " + running + "\r\n"
            + "Spiel: " + game + "    |    Steam-Build: " + steamBuild
            + "    |    Loader installiert: "
            + VersionOf(FileAt("BepInEx/core/BepInEx.dll"), true) + "\r\n"
            + "Spielzustand: " + state;
    }
}
