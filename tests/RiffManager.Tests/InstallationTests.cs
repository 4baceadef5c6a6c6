/*
 * These tests call Installation directly inside the test process, each on a newly made game
 * folder. They check that Install and Remove refuse to touch, or keep, whatever they did not write
 * or whatever changed since. Refusals come as InvalidOperationException with German messages,
 * which the tests compare word for word. After a refusal the tests check that nothing new was
 * written, such as winhttp.dll, or that the foreign file is unchanged.
 */
namespace RiffManager.Tests;

/// <summary>
/// The rules that Install and Remove rest on: what belongs to others stays untouched.
/// </summary>
public class InstallationTests
{
    readonly string game = Game.Make(Game.Temporary());
    string At(string key) => Path.Combine(game, key);
    /// <summary>
    /// Read from the stubs folder on each use; the same bytes are placed as another plugin's copy
    /// of the API.
    /// </summary>
    static byte[] Api => File.ReadAllBytes(Path.Combine(Game.Stubs, "MoreFishAPI.dll"));

    [Fact]
    public void ResolveGame_takes_the_game_or_its_parent_folder_only()
    {
        Assert.Equal(game, Installation.ResolveGame(game));
        string parent = Game.Temporary();
        string inside = Game.Make(Path.Combine(parent, "How to Fish"));
        // A folder holding a "How to Fish" game folder resolves to that inner folder; an empty
        // folder resolves to null.
        Assert.Equal(inside, Installation.ResolveGame(parent));
        Assert.Null(Installation.ResolveGame(Game.Temporary()));
    }

    [Fact]
    public void Install_keeps_a_file_changed_since_the_install()
    {
        new Installation(game).Install();
        File.WriteAllText(At(Installation.Plugin), "changed");
        // The second install sees that the plugin no longer matches what the first one wrote, so
        // it throws and leaves the changed content in place.
        var error = Assert.Throws<InvalidOperationException>(new Installation(game).Install);
        Assert.Equal("Geaenderte Datei bleibt erhalten: Sturmwrack.dll", error.Message);
        Assert.Equal("changed", File.ReadAllText(At(Installation.Plugin)));
    }

    [Fact]
    public void Install_aborts_on_a_second_addon_assembly()
    {
        Directory.CreateDirectory(At("BepInEx/plugins/Old"));
        // A copy of the add-on's assembly in another plugin folder stops the install before any
        // file is written, which the absent winhttp.dll then shows.
        File.Copy(Path.Combine(Game.Stubs, "Sturmwrack.dll"), At("BepInEx/plugins/Old/Sturmwrack.dll"));
        var error = Assert.Throws<InvalidOperationException>(new Installation(game).Install);
        Assert.Equal("Zweite Riff-Installation im Pluginordner gefunden.", error.Message);
        Assert.False(File.Exists(At("winhttp.dll")));
    }

    [Fact]
    public void Install_takes_over_an_identical_foreign_api_without_writing_it_twice()
    {
        Directory.CreateDirectory(At("BepInEx/plugins/Shared"));
        File.WriteAllBytes(At("BepInEx/plugins/Shared/MoreFishAPI.dll"), Api);
        var installation = new Installation(game);
        installation.Install();
        // Because an identical MoreFishAPI.dll already sits in another plugin folder, no copy is
        // written under Sturmwrack, yet Ready still accepts the installation.
        Assert.False(File.Exists(At("BepInEx/plugins/Sturmwrack/MoreFishAPI.dll")));
        Assert.True(installation.Ready());
    }

    [Fact]
    public void Install_refuses_a_foreign_loader_that_differs()
    {
        File.WriteAllText(At("winhttp.dll"), "another loader");
        var error = Assert.Throws<InvalidOperationException>(new Installation(game).Install);
        Assert.Equal("Vorhandener Loader ist nicht mit BepInEx 5.4.23.5 identisch.", error.Message);
        Assert.Equal("another loader", File.ReadAllText(At("winhttp.dll")));
    }

    [Fact]
    public void Remove_keeps_loader_api_and_licence_beside_another_plugin()
    {
        var installation = new Installation(game);
        installation.Install();
        // Another plugin present means the loader and the shared API stay in use, so Remove keeps
        // them and the licence, names the licence in its result and still deletes the receipt.
        File.WriteAllText(At("BepInEx/plugins/Other.dll"), "another plugin");
        string result = installation.Remove();
        Assert.False(File.Exists(At(Installation.Plugin)));
        foreach (string kept in new[] { "winhttp.dll", "BepInEx/core/BepInEx.dll", "BepInEx/plugins/Sturmwrack/MoreFishAPI.dll", "BepInEx/plugins/Sturmwrack/MoreFishAPI-LICENSE.txt" })
            Assert.True(File.Exists(At(kept)), kept);
        Assert.Contains("MoreFishAPI-LICENSE.txt", result);
        Assert.False(installation.ReceiptExists);
    }
}
