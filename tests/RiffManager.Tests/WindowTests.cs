/*
 * The tests open the real main window inside this process through the Window driver, press its
 * buttons by their text and answer dialogs as they appear. The constructor saves the test's game
 * folder as the chosen one so that the window finds it. Dispose clears that folder along with
 * PRIRALOR_WEBSITE, which one test points at an empty folder so that the update check fails.
 */
using System.Diagnostics;
using System.Reflection;

namespace RiffManager.Tests;

/// <summary>
/// The window's jobs, through its buttons and dialogs.
/// </summary>
public class WindowTests : IDisposable
{
    readonly string game = Game.Make(Game.Temporary());

    public WindowTests() => Game.Saved(game);

    public void Dispose() { Game.Saved(null); Environment.SetEnvironmentVariable("PRIRALOR_WEBSITE", null); }

    [Fact]
    public void Install_and_remove_buttons_change_the_game_and_say_so()
    {
        using var window = new Window();
        Assert.Equal("How to Fish gefunden. Installiere das Riff, um zu starten.", window.Status);
        window.Click("Riff &installieren");
        Assert.Equal("Installation geprueft. Du kannst mit Riff starten.", window.Status);
        Assert.True(new Installation(game).Ready());
        // Uninstalling asks for confirmation, answered by pressing OK in that dialog.
        window.Click("&Deinstallieren", Window.Press("OK"));
        Assert.Equal("Riff entfernt.", window.Status);
        Assert.False(File.Exists(Path.Combine(game, Installation.Plugin)));
    }

    [Fact]
    public void The_timed_refresh_disables_the_buttons_on_a_failure_without_an_error_box()
    {
        new Installation(game).Install();
        using var window = new Window().Select("Hilfe und Updates");
        // The add-on's folder moves away and a link takes its place, which every check refuses.
        Directory.Move(Path.Combine(game, "BepInEx"), Path.Combine(game, "BepInEx.moved"));
        Process.Start("ln", "-s BepInEx.moved \"" + Path.Combine(game, "BepInEx") + "\"")!.WaitForExit();
        bool shown = false;
        using (window.Answer(dialog => { shown = true; dialog.Close(); }))
        {
            // The refresh runs on the window's timer, so the test waits up to ten seconds for the
            // button to be disabled while the answer above records any dialog that shows.
            Game.Until(() => !window.Enabled("Installation &pruefen"));
            Application.DoEvents();
        }
        Assert.False(window.Enabled("Installation &pruefen"));
        Assert.False(shown);
    }

    [Fact]
    public void Atlas_opens_zooms_to_full_size_and_closes_on_Escape()
    {
        string? zoomed = null;
        new Window().Click("Grafischen Insel&atlas öffnen", dialog =>
        {
            // The atlas dialog's first button zooms; after one click it offers to shrink back and
            // the picture measures 1400 by 1000.
            var zoom = Window.Find<Button>(dialog, button => true);
            zoom.PerformClick();
            zoomed = zoom.Text + Window.Find<PictureBox>(dialog, picture => true).Size;
            // Escape as the dialog sees it with KeyPreview on: X sends no keys to a window in-process.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(dialog, new object[] { new KeyEventArgs(Keys.Escape) });
            // If Escape did not close the dialog, it is closed here so the test does not hang, and
            // the assertion then fails on "still open".
            if (dialog.Visible) { zoomed = "still open"; dialog.Close(); }
        }).Dispose();
        Assert.Equal("Auf &Fenstergröße verkleinern{Width=1400, Height=1000}", zoomed);
    }

    [Fact]
    public void A_failed_update_check_shows_in_the_diagnostics_that_are_copied()
    {
        Environment.SetEnvironmentVariable("PRIRALOR_WEBSITE", new Uri(Game.Temporary() + "/").AbsoluteUri);
        using var window = new Window();
        string before = window.Status;
        window.Click("Nach &Updates suchen", Window.Press("OK"));
        // The update check finishes after the click returns, so the test waits for the status to
        // change before copying the diagnostics.
        Game.Until(() => window.Status != before);
        window.Click("Diagnose &ansehen und kopieren", Window.Press("In die Zwischenablage &kopieren"));
        // The unreachable manifest in the empty site folder is reported as the last error,
        // "Netzwerkfehler".
        Assert.EndsWith("Letzter Fehler: Netzwerkfehler", Clipboard.GetText());
    }
}
