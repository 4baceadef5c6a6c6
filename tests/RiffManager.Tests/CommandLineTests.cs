/*
 * Each test runs the built manager as its own process through Game.Run, with a HOME of its own and
 * a newly made game folder, then checks the exit code and the files left behind. Modes that report
 * take an output path as their last argument. Success exits 0. A failure such as an invalid game
 * folder exits 1 and writes its message to that path plus ".error". An unknown mode exits 2.
 */
namespace RiffManager.Tests;

/// <summary>
/// The command-line modes, through the built program.
/// </summary>
public class CommandLineTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets fresh home and game folders.
    /// </summary>
    readonly string home = Game.Temporary(), game = Game.Make(Game.Temporary());
    string Text(string name) => File.ReadAllText(Path.Combine(game, name));

    [Fact]
    public void Install_writes_loader_addon_disabled_doorstop_and_receipt()
    {
        Assert.Equal(0, Game.Run(home, "--install", game));
        Assert.True(File.Exists(Path.Combine(game, "winhttp.dll")));
        Assert.True(File.Exists(Path.Combine(game, Installation.Plugin)));
        Assert.Contains("enabled = false", Text("doorstop_config.ini"));
        Assert.Contains(Installation.Plugin, Text(".priralor-riff.json"));
        Assert.False(File.Exists(Path.Combine(game, "changelog.txt")));
    }

    [Fact]
    public void Status_reports_addon_and_loader_versions()
    {
        Game.Run(home, "--install", game);
        string status = Path.Combine(home, "status.txt");
        Assert.Equal(0, Game.Run(home, "--status", game, status));
        Assert.Contains("Add-on installiert: 1.3.0", File.ReadAllText(status));
        Assert.Contains("Loader installiert: 5.4.23.5", File.ReadAllText(status));
    }

    [Fact]
    public void Remove_keeps_a_changed_licence_and_names_it()
    {
        Game.Run(home, "--install", game);
        // Changing the licence after the install makes Remove keep it and name it in the result
        // file, while the add-on's own assembly is still deleted.
        File.AppendAllText(Path.Combine(game, "BepInEx/plugins/Sturmwrack/MoreFishAPI-LICENSE.txt"), "changed");
        string result = Path.Combine(home, "remove.txt");
        Assert.Equal(0, Game.Run(home, "--remove", game, result));
        Assert.Equal("Erhalten wegen Aenderungen oder anderer Plugins: MoreFishAPI-LICENSE.txt", File.ReadAllText(result));
        Assert.False(File.Exists(Path.Combine(game, Installation.Plugin)));
        // A second removal, with only the kept licence left over, still exits 0 and reports just
        // "Riff entfernt.".
        Assert.Equal(0, Game.Run(home, "--remove", game, result));
        Assert.Equal("Riff entfernt.", File.ReadAllText(result));
    }

    [Fact]
    public void Unknown_mode_exits_2() => Assert.Equal(2, Game.Run(home, "--repair", game));

    [Fact]
    public void Error_is_written_beside_the_last_argument()
    {
        string output = Path.Combine(home, "out.txt");
        // home holds no game, so the install exits 1 and the message goes to the output path with
        // ".error" appended, not to the path itself.
        Assert.Equal(1, Game.Run(home, "--install", home, output));
        Assert.Equal("Spielordner ungueltig.", File.ReadAllText(output + ".error"));
    }

    [Fact]
    public void Preview_checks_the_layout_and_saves_the_picture()
    {
        string picture = Path.Combine(home, "out.png");
        // In preview mode the first argument after the mode is a number, here 150, and the second
        // is the picture's path; only a non-empty file is checked.
        Assert.Equal(0, Game.Run(home, "--preview", "150", picture));
        Assert.True(new FileInfo(picture).Length > 0);
    }

    [Fact]
    public void Test_updater_mode_passes_on_the_built_manager() => Assert.Equal(0, Game.Run(home, "--test-updater"));
}
