/*
 * These tests register Steam under the current user with Game.Steam, including a library folder
 * and an app manifest. They check how Installation finds the game through Steam and how it prefers
 * a valid saved folder. They also check that Play hands the launch to the Steam executable from
 * the stubs folder, and how Status reads a running game. Games started here are real processes
 * named How to Fish. Dispose therefore ends all of them and clears the saved folder after each
 * test.
 */
using System.Diagnostics;

namespace RiffManager.Tests;

/// <summary>
/// Finding the game through Steam, starting it through Steam, and a running game.
/// </summary>
public class SteamTests : IDisposable
{
    readonly string library = Game.Temporary();

    /// <summary>
    /// Runs after every test, because a game left running makes later installs throw and a saved
    /// folder would take precedence over Steam in Detect.
    /// </summary>
    public void Dispose() { Game.CloseAll(); Game.Saved(null); }

    [Fact]
    public void SteamGame_finds_the_game_in_Steam_or_a_second_library()
    {
        Assert.Equal(Game.Steam(library), Installation.SteamGame());
        string second = Game.Temporary();
        string game = Game.Make(Path.Combine(second, "steamapps", "common", "Fish"));
        // The manifest moves to the second library and names installdir "Fish". libraryfolders.vdf
        // in the registered library lists both paths, so SteamGame has to follow it to the second
        // one.
        File.Move(Path.Combine(library, "steamapps", "appmanifest_4001890.acf"), Path.Combine(second, "steamapps", "appmanifest_4001890.acf"));
        File.WriteAllText(Path.Combine(second, "steamapps", "appmanifest_4001890.acf"), "\"installdir\" \"Fish\"");
        File.WriteAllText(Path.Combine(library, "steamapps", "libraryfolders.vdf"), "\"0\" { \"path\" \"" + library + "\" }\n\"1\" { \"path\" \"" + second + "\" }");
        Assert.Equal(game, Installation.SteamGame());
    }

    [Fact]
    public void Detect_prefers_a_valid_saved_folder_and_falls_back_to_Steam()
    {
        string steam = Game.Steam(library), saved = Game.Make(Game.Temporary());
        Game.Saved(saved);
        Assert.Equal(saved, Installation.Detect());
        // A saved folder that holds no game is passed over, and Detect falls back to the Steam
        // folder.
        Game.Saved(Game.Temporary());
        Assert.Equal(steam, Installation.Detect());
    }

    static string Click(string text)
    {
        using var window = new Window();
        return window.Click(text).Status;
    }

    [Fact]
    public void Play_hands_the_launch_to_Steam_only_for_its_own_folder()
    {
        new Installation(Game.Steam(library)).Install();
        string log = Path.Combine(library, "steam.log");
        string other = Game.Make(Game.Temporary());
        new Installation(other).Install();
        Game.Saved(other);
        // The saved folder is not the one registered with Steam, so the click only sets the status
        // and the Steam executable writes no log.
        Assert.Equal("Zum Steam-Start bitte den registrierten Steam-Spielordner auswaehlen.", Click("&Mit Riff starten"));
        Assert.False(File.Exists(log));
        Game.Saved(null);
        Click("&Mit Riff starten");
        // Waits, at most ten seconds, for a game process before reading the arguments that the
        // Steam executable logged.
        Game.Until(Installation.GameOpen);
        Assert.Equal("-applaunch 4001890 --doorstop-enabled true\n", File.ReadAllText(log));
        Assert.True(Installation.GameOpen());
    }

    [Fact]
    public void A_running_game_blocks_changes_and_shows_its_runtime_marker()
    {
        string game = Game.Make(Game.Temporary());
        var installation = new Installation(game);
        installation.Install();
        // The game's executable is a copy of sleep, so the argument 60 keeps it running for a
        // minute.
        using var running = Process.Start(new ProcessStartInfo(Path.Combine(game, Installation.Game), "60") { UseShellExecute = false });
        Assert.Equal("Bitte How to Fish zuerst schliessen.", Assert.Throws<InvalidOperationException>(installation.Install).Message);
        Assert.Contains("Laufend: unbekannt", installation.Status());
        // Without a marker, Status calls the running version unknown. The marker is named by
        // process id and starts with the process's start time in UTC ticks. Three lines follow:
        // the running add-on version, the game version and the game state, which Status shows.
        string marker = Path.Combine(Installation.Data, "runtime", running.Id + ".txt");
        Directory.CreateDirectory(Path.GetDirectoryName(marker));
        string ticks = running.StartTime.ToUniversalTime().Ticks.ToString();
        File.WriteAllLines(marker, new[] { ticks, "1.3.0", "1.0.4", "Riff geladen" });
        Assert.Contains("Laufend: 1.3.0\r\nSpiel: 1.0.4", installation.Status());
        Assert.Contains("Spielzustand: Riff geladen", installation.Status());
        // A running 1.2.0 against the installed 1.3.0 makes Status ask for a restart.
        File.WriteAllLines(marker, new[] { ticks, "1.2.0", "1.0.4", "Fische bereit" });
        Assert.Contains("Laufend: 1.2.0 (Neustart erforderlich)", installation.Status());
        File.Delete(marker);
    }
}
