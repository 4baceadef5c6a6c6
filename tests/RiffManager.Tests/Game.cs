using System.Diagnostics;
using Microsoft.Win32;

// A running game anywhere blocks installs, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RiffManager.Tests;

/// <summary>
/// Made-up game folders, the registered Steam, and the built manager run as a user runs it.
/// </summary>
static class Game
{
    internal static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));

    internal static string Temporary() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "riff-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Lays out How to Fish in folder: a copy of sleep as the executable, so that it runs as a
    /// process named How to Fish, and the game's assembly.
    /// </summary>
    internal static string Make(string folder)
    {
        Directory.CreateDirectory(Path.Combine(folder, "How to Fish_Data", "Managed"));
        File.Copy("/bin/sleep", Path.Combine(folder, Installation.Game));
        File.WriteAllText(Path.Combine(folder, "How to Fish_Data", "Managed", "Assembly-CSharp.dll"), "");
        return Path.GetFullPath(folder);
    }

    /// <summary>
    /// A Steam library holding the game, registered as Steam's under HOME, with the Steam stand-in
    /// as SteamExe.
    /// </summary>
    internal static string Steam(string library)
    {
        string game = Make(Path.Combine(library, "steamapps", "common", "How to Fish"));
        File.WriteAllText(Path.Combine(library, "steamapps", "appmanifest_4001890.acf"),
            "\"AppState\"\n{\n\t\"installdir\"\t\t\"How to Fish\"\n\t\"buildid\"\t\t\"77\"\n}\n");
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam");
        key.SetValue("SteamPath", library);
        key.SetValue("SteamExe", Path.Combine(Stubs, "steam"));
        key.Flush();
        return game;
    }

    internal static void Saved(string? game)
    {
        string marker = Path.Combine(Installation.Data, "game.txt");
        Directory.CreateDirectory(Installation.Data);
        if (game is null) File.Delete(marker); else File.WriteAllText(marker, game);
    }

    /// <summary>
    /// Runs the built manager with a HOME of its own and returns its exit code.
    /// </summary>
    internal static int Run(string home, params string[] args)
    {
        var start = new ProcessStartInfo(typeof(Installation).Assembly.Location,
            string.Join(" ", args.Select(arg => "\"" + arg + "\""))) { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = home;
        using var process = Process.Start(start);
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>
    /// Ends every running game and waits, bounded, until none is listed, since a game that Steam
    /// started is left for the system to reap.
    /// </summary>
    internal static void CloseAll()
    {
        foreach (var game in Process.GetProcessesByName("How to Fish"))
            using (game) try { game.Kill(); } catch (InvalidOperationException) { }
        Until(() => !Installation.GameOpen());
    }

    /// <summary>
    /// Lets windows and processes work until condition holds, at most ten seconds.
    /// </summary>
    internal static void Until(Func<bool> condition)
    {
        for (int wait = 0; wait < 100 && !condition(); wait++) { Application.DoEvents(); Thread.Sleep(100); }
    }
}
