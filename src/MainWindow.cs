/*
 * Builds the manager's main window: a tabbed form whose first tab shows the game folder state, the
 * installed add-on version and three actions, followed by pages of release notes and help. Sync
 * reads the current state through Installation and sets the version line, button captions and
 * which of install, play and remove are enabled. It runs at startup, after a folder choice or an
 * install or remove, and every three seconds from a timer. The shared busy flag blocks actions,
 * the timer and window closing while the self-update runs. Action errors go through Fail, which
 * also records a short category for the diagnostics report.
 */
namespace RiffManager;
using System.Diagnostics;
using Microsoft.Win32;
using System.Text.Json;

internal sealed class MainWindow : Form
{
    const string Website = "https://priralor.rocks/";
    /// <summary>
    /// game holds the chosen game folder or null; it is set at startup from Installation.Detect and
    /// replaced by Browse. busy is set only while UpdateTool runs.
    /// </summary>
    string? game; bool busy;
    readonly Color ink = Color.FromArgb(35, 32, 68), paper = Color.FromArgb(246, 243, 236);
    readonly Label versions = new(), message = new();
    readonly Button install = new(), play = new(), remove = new();
    readonly TabControl tabs = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Drives the periodic Sync; it starts once the window is first shown and is stopped by
    /// Preview.
    /// </summary>
    readonly System.Windows.Forms.Timer refresh = new() { Interval = 3000 };
    /// <summary>
    /// Short category of the most recent error, written by Fail and read only by Diagnostics; it
    /// starts as a placeholder meaning none.
    /// </summary>
    string last = "Keiner";

    public MainWindow()
    {
        // The window icon is taken from the running executable's own file.
        Text = "Sturmwrack-Riff | Priralor"; Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!;
        Font = new Font("Segoe UI", 10F); ForeColor = ink; BackColor = paper;
        AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96, 96);
        ClientSize = new(704, 520); MinimumSize = new(390, 310); StartPosition = FormStartPosition.CenterScreen;
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Padding = new(12) };
        panel.RowStyles.Add(new(SizeType.AutoSize)); panel.RowStyles.Add(new(SizeType.Percent, 100));
        var title = new Label { Text = "STURMWRACK-RIFF", Font = new("Segoe UI", 21F, FontStyle.Bold), AutoSize = true, ForeColor = ink, BackColor = Color.FromArgb(169, 229, 200), Padding = new(12, 4, 12, 5), Margin = new(0, 0, 0, 10) };
        panel.Controls.Add(title); panel.Controls.Add(tabs); Controls.Add(panel);

        // Page creates a tab and returns its content panel, so each later Add, Row or Paragraph
        // call appends a row below the previous ones on that tab.
        var start = Page("Spielen"); var news = Page("Neuerungen"); var help = Page("Hilfe und Updates");
        Add(start, versions); versions.AccessibleName = "Installierte und laufende Versionen";
        // These three buttons are fields so Sync can relabel and enable them; install and remove
        // share Change and differ only by its flag.
        Row(start, (install, "&Installieren", () => Change(true)), (play, "&Mit Riff starten", Launch), (remove, "&Deinstallieren", () => Change(false)));
        Row(start, (new Button(), "Spielordner &waehlen", Browse));
        Add(start, message); message.AccessibleName = "Status";
        Paragraph(start, "Der erste Auftrag", "Starte eine Welt und druecke J. Folge der Peilung zum Leuchtturm. Am tuerkisen Kasten liest du mit F den Auftrag.");
        Row(news, (new Button(), "Grafischen Insel&atlas öffnen", ShowAtlas));
        Paragraph(news, "Schusswaffen zu Fuß", "Am Riff liegt die Werftpistole. Auf Glutkessel gibt es die Schlackenflinte und auf der Glasscholle den Gletscherkarabiner. Drückt B an der Waffenkiste und hebt die Waffe auf. Schießen und Nachladen laufen über eure normalen Spieltasten.");
        Paragraph(news, "Die Kesselwache", "Nehmt am Steg von Glutkessel mit F den Auftrag an. K wählt einen Boss und F läutet die Glocke. Besiegt Schlackenzahn und Aschenmuräne. Dann könnt ihr die Königin der Caldera rufen. Ihr erster Sieg bringt eurer Crew 450 Dollar.");
        Paragraph(news, "Drei Inseln für eure Crew", "Am Sturmwrack-Riff findet ihr fünf weitere Fischarten und drei weitere Deckwaffen. Glutkessel und Glasscholle haben jeweils fünf eigene Fische und drei Waffen. Mit J und N peilt ihr die Inseln an. Am Ruder wechselt V die Waffe beim Anleger.");
        Paragraph(news, "Die Garderobe", "Mit P wechselt ihr überall zwischen Hafenrebell, Kesselniete, Frostfunk und eurer normalen Kleidung. Eure Crew sieht das Outfit. Die Auswahl gilt auch beim nächsten Start.");
        Paragraph(news, "Neu im Manager 1.0.0", "Die App findet deine Steam-Installation und bringt Loader und Add-on mit. Die bisherige Riff-Version 1.1.0 kannst du direkt aktualisieren. Beim Entfernen bleiben geaenderte Dateien und andere Plugins erhalten.");
        Paragraph(news, "Neu im Add-on 1.1.1", "Das Spiel meldet seine Version und ob die Riff-Fische bereit sind. Sobald die Insel geladen ist, erscheint das im Reiter Spielen.");
        Paragraph(news, "Die Koop-Erweiterung 1.1", "Laternenbarsch und Wrackaal bringen euren gemeinsamen Auftrag voran. Der erste Verkauf schaltet den Bausatz fuer den Bergungskutter mit Deckharpune frei. Der zweite entzuendet das Leuchtfeuer.");
        Paragraph(help, "Mit Freunden spielen", "Alle installieren dieselbe Add-on-Version und starten mit Riff. Der Host laedt die Welt und laedt die Crew ueber Steam ein. Nutzt eine eigene Welt fuer das Add-on. J oeffnet das Logbuch. G uebernimmt das Ruder. WASD steuert. H feuert die Harpune.");
        Row(help, (new Button(), "Nach &Updates suchen", UpdateTool), (new Button(), "Diagnose &ansehen und kopieren", Diagnostics));
        Row(help, (new Button(), "&Problem melden", () => Open(Website + "requests/?tool=sturmwrack")));
        Paragraph(help, "Wiederherstellung", "Beim Update bleibt die vorherige Manager-Datei neben der EXE als .priralor-old erhalten. Zum Wiederherstellen den Manager schliessen und diese Kopie wieder als SturmwrackManager.exe starten.");
        // The link row goes only on the play and help tabs, and because it is added last it sits
        // below all other content there. Each lambda captures its own loop entry, so each link
        // opens its own address.
        foreach (var tab in new[] { start, help })
        {
            var links = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true };
            foreach (var entry in new (string Text, string Url)[] { ("Priralor-Toolseite", Website + "tools/sturmwrack-riff/"), ("Priralor auf Ko-fi", "https://ko-fi.com/priralor") })
            {
                var link = new LinkLabel { Text = entry.Text, AutoSize = true, Margin = new(0, 8, 18, 8), TabStop = true };
                link.LinkClicked += (_, _) => Open(entry.Url); links.Controls.Add(link);
            }
            tab.Controls.Add(links);
        }
        // The first Sync runs with explain on, so the status label gets its initial text.
        game = Installation.Detect(); Sync();
        // The timer passes explain=false so the refresh does not overwrite a result or error text
        // in the status label, nor open an error box each turn. It also skips its turn while an
        // update is running.
        refresh.Tick += (_, _) => { if (!busy) Sync(false); };
        Shown += (_, _) => refresh.Start();
        // Closing is refused while an update runs; UpdateTool clears busy itself just before
        // calling Close.
        FormClosing += (_, e) => e.Cancel = busy;
        FormClosed += (_, _) => refresh.Dispose();
    }
    /// <summary>
    /// The content panel is docked to the top and sizes itself to its rows, so the page's
    /// AutoScroll shows a scrollbar once the content is taller than the tab.
    /// </summary>
    TableLayoutPanel Page(string text)
    {
        var page = new TabPage(text) { BackColor = paper, AutoScroll = true, Padding = new(8) };
        var content = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, BackColor = paper };
        content.ColumnStyles.Add(new(SizeType.Percent, 100));
        page.Controls.Add(content); tabs.TabPages.Add(page); return content;
    }
    static void Add(TableLayoutPanel panel, Label label) { label.AutoSize = true; label.Dock = DockStyle.Top; label.Margin = new(2, 5, 2, 9); panel.Controls.Add(label); }
    /// <summary>
    /// The title label reuses the form font in bold, so it follows any font set on the form.
    /// </summary>
    void Paragraph(TableLayoutPanel panel, string title, string text) { Add(panel, new() { Text = title, Font = new(Font, FontStyle.Bold) }); Add(panel, new() { Text = text }); }
    /// <summary>
    /// Each tuple gives a button (a field or a new one), a caption whose &amp; marks the keyboard
    /// mnemonic, and the action to run on click.
    /// </summary>
    void Row(TableLayoutPanel panel, params (Button Button, string Text, Action Click)[] entries)
    {
        var row = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = Padding.Empty };
        foreach (var (button, text, click) in entries)
        {
            button.Text = text; button.AutoSize = true; button.AutoSizeMode = AutoSizeMode.GrowAndShrink; button.Padding = new(8, 4, 8, 4);
            button.UseVisualStyleBackColor = true; button.Margin = new(0, 2, 8, 7);
            button.Click += (_, _) => click(); row.Controls.Add(button);
        }
        panel.Controls.Add(row);
    }
    /// <summary>
    /// Rebuilds the version line and button states from disk. If anything throws, all three actions
    /// are disabled rather than left in a stale state, and only an explained run reports the error.
    /// </summary>
    void Sync(bool explain = true)
    {
        try
        {
            // A missing folder leaves installation null, which disables all three actions and
            // selects the folder prompt below.
            var installation = game is null ? null : new Installation(game);
            // "fehlt" stands for no installed version and is compared against below to choose
            // captions and messages.
            string state = installation?.Installed ?? "fehlt";
            versions.Text = installation?.Status() ?? "Manager " + Installation.Tool + "    |    Spielordner fehlt";
            // While the game runs, install, remove and play are all disabled.
            bool locked = Installation.GameOpen();
            // Only an installed version of exactly Installation.Mod that also passes Ready() counts as
            // startable. Any other version is offered as an update.
            bool ready = installation is not null && state == Installation.Mod && installation.Ready();
            // Example: state "fehlt" gives the install caption; an installed version other than
            // Installation.Mod gives the update caption; a ready install gives the check caption.
            install.Text = ready ? "Installation &pruefen" : state == "fehlt" ? "Riff &installieren" : "Riff &aktualisieren";
            install.Enabled = installation is not null && !locked && !busy;
            // Remove needs something to remove: either an install receipt or a legacy install.
            remove.Enabled = installation is not null && !locked && !busy && (installation.ReceiptExists || installation.Legacy);
            play.Enabled = ready && !busy && !locked;
            // The checks run in priority order, so with no folder or a running game those messages
            // win over the version state.
            if (explain) message.Text = installation is null ? "Bitte den Steam-Spielordner auswaehlen." : locked ? "Zum Installieren oder Entfernen bitte das Spiel schliessen." : ready ? "Startbereit. Fuer Koop startet jeder mit derselben Add-on-Version." : state == "fehlt" ? "How to Fish gefunden. Installiere das Riff, um zu starten." : "Vorhandenes Riff gefunden. Aktualisiere es vor dem Start.";
        }
        catch (Exception e) { install.Enabled = play.Enabled = remove.Enabled = false; if (explain) Fail(e); }
    }
    void Browse()
    {
        using var dialog = new FolderBrowserDialog { Description = "Ordner mit How to Fish.exe auswaehlen", UseDescriptionForTitle = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // ResolveGame returns the usable game folder for the choice, or null when the game is not
        // found there.
        string? selected = Installation.ResolveGame(dialog.SelectedPath);
        if (selected is null) { message.Text = "In diesem Ordner wurde How to Fish nicht gefunden."; return; }
        // The data folder is created first because WriteAllText needs it to exist; the saved path
        // lets the folder be found again next time.
        game = selected; Directory.CreateDirectory(Installation.Data);
        File.WriteAllText(Path.Combine(Installation.Data, "game.txt"), game); Sync();
    }
    void Change(bool add)
    {
        // Only removal asks for confirmation; a cancelled dialog, a running update or a missing
        // folder end the call with no change.
        if (busy || game is null || (!add && MessageBox.Show(this, "Riff-Dateien aus dem Spiel entfernen? Der Spielstand bleibt erhalten.", "Riff deinstallieren", MessageBoxButtons.OKCancel) != DialogResult.OK)) return;
        try
        {
            var installation = new Installation(game);
            string outcome;
            if (add) { installation.Install(); outcome = "Installation geprueft. Du kannst mit Riff starten."; }
            else outcome = installation.Remove();
            // Sync runs before the outcome is set because its explained run would otherwise
            // replace the result text with the generic status.
            Sync(); message.Text = outcome;
        }
        catch (Exception e) { Fail(e); }
    }
    void Launch()
    {
        try
        {
            // Steam can only start its own registered folder, so the chosen folder must match it,
            // ignoring case.
            if (!string.Equals(Installation.SteamGame(), game, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Zum Steam-Start bitte den registrierten Steam-Spielordner auswaehlen.");
            // Readiness is checked again because files may have changed since the last Sync.
            if (!new Installation(game!).Ready()) throw new InvalidOperationException("Bitte zuerst Riff installieren.");
            // With a null default the read yields null when the Steam key or value is absent,
            // which the next line treats as not found.
            var steam = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamExe", null) as string;
            if (steam is null || !File.Exists(steam)) throw new InvalidOperationException("Steam wurde nicht gefunden.");
            // UseShellExecute is off so ArgumentList passes each argument to Steam directly and
            // separately.
            Process.Start(new ProcessStartInfo(steam) { UseShellExecute = false, ArgumentList = { "-applaunch", "4001890", "--doorstop-enabled", "true" } });
            message.Text = "Start an Steam uebergeben. Der Spielzustand erscheint nach der Rueckmeldung des Add-ons.";
        }
        catch (Exception e) { Fail(e); }
    }
    void Fail(Exception e)
    {
        // Example: a FileNotFoundException is an IOException and becomes the file category; an
        // InvalidOperationException falls through to the last case, which appends its type name.
        last = e is UnauthorizedAccessException ? "Zugriff verweigert" : e is IOException ? "Datei konnte nicht verarbeitet werden" : e is System.Net.WebException ? "Netzwerkfehler" : "Vorgang fehlgeschlagen (" + e.GetType().Name + ")";
        // The status label lives on the first tab, so a message box is shown only when another tab
        // is in front and the label would not be seen.
        message.Text = e.Message; if (tabs.SelectedIndex != 0) MessageBox.Show(this, e.Message, "Sturmwrack-Riff");
    }
    void Open(string url)
    {
        // Shell execution opens the address with the system's default handler.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) { Fail(e); }
    }
    void ShowAtlas()
    {
        // The stream is declared before the bitmap so it is disposed after it, since a Bitmap made
        // from a stream needs that stream while it is in use.
        using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("atlas")!;
        using var art = new Bitmap(stream);
        using var dialog = new Form { Text = "Inselatlas | Sturmwrack-Riff", StartPosition = FormStartPosition.CenterParent, ClientSize = new(970, 740), MinimumSize = new(390, 310), KeyPreview = true };
        var scroller = new Panel { AutoScroll = true, Dock = DockStyle.Fill };
        var picture = new PictureBox { Image = art, SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Fill, AccessibleName = "Inselatlas" };
        var zoom = new Button { Text = "In &Originalgröße ansehen", Dock = DockStyle.Bottom, AutoSize = true };
        // Toggles between fitting the window (docked Fill with Zoom) and original size (undocked
        // and sized to the bitmap, so the scroller shows scrollbars).
        zoom.Click += (_, _) => { bool fit = picture.Dock == DockStyle.Fill; picture.Dock = fit ? DockStyle.None : DockStyle.Fill; if (fit) picture.Size = art.Size; zoom.Text = fit ? "Auf &Fenstergröße verkleinern" : "In &Originalgröße ansehen"; };
        // KeyPreview lets the form see Escape even when a child control has focus.
        dialog.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) dialog.Close(); };
        // The Fill scroller is added before the bottom button so docking gives the button its
        // strip first and the scroller takes the rest.
        scroller.Controls.Add(picture); dialog.Controls.Add(scroller); dialog.Controls.Add(zoom); dialog.ShowDialog(this);
    }
    void Diagnostics()
    {
        // The report joins the current status line, or the missing folder note, with the last
        // error category from Fail.
        string report = (game is null ? "Manager " + Installation.Tool + " | Spielordner fehlt" : new Installation(game).Status()) + "\r\nLetzter Fehler: " + last;
        using var dialog = new Form { Text = "Diagnose vor dem Kopieren", StartPosition = FormStartPosition.CenterParent, ClientSize = new(570, 235), Font = Font };
        var text = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, Text = report, ScrollBars = ScrollBars.Vertical, AccessibleName = "Diagnosetext" };
        // Copying puts the whole report on the clipboard and closes the dialog in one step.
        var copy = new Button { Text = "In die Zwischenablage &kopieren", Dock = DockStyle.Bottom, AutoSize = true }; copy.Click += (_, _) => { Clipboard.SetText(report); dialog.Close(); };
        dialog.Controls.Add(text); dialog.Controls.Add(copy); dialog.ShowDialog(this);
    }
    async void UpdateTool()
    {
        // Setting busy and disabling the tabs blocks other actions and closing, and makes the
        // timer skip; the finally restores both, checking IsDisposed because the window may
        // already be closed after an applied update.
        if (busy) return; busy = true; tabs.Enabled = false;
        try
        {
            // Prepare runs off the UI thread; it returns a plan with the new version and its
            // staging folder, and signals no newer version by an exception whose message is
            // matched exactly below.
            var plan = await Task.Run(() => Priralor.Updater.Prepare(Website, "sturmwrack", Installation.Tool));
            // On yes the update is applied and busy cleared so FormClosing allows the Close; on no
            // the staged files are deleted.
            if (MessageBox.Show(this, "Geprueftes Update " + plan.Version + " installieren und Manager neu starten?", "Priralor-Update", MessageBoxButtons.YesNo) == DialogResult.Yes)
            { Priralor.Updater.Apply(plan, true); busy = false; Close(); }
            else Directory.Delete(plan.StageDir, true);
        }
        catch (InvalidOperationException e) when (e.Message == "There is no newer version.") { MessageBox.Show(this, "Dein Manager ist aktuell.", "Priralor-Update"); }
        catch (Exception e) { Fail(e); }
        finally { busy = false; if (!IsDisposed) tabs.Enabled = true; }
    }
    /// <summary>
    /// Renders the window hidden at the given percent scale, checks every tab for buttons or links
    /// narrower than their preferred width (2 px tolerance) or not reachable by Tab and throws with
    /// that control's text, then saves an image of the first tab to path.
    /// </summary>
    internal void Preview(int percent, string path)
    {
        ShowInTaskbar = false; Opacity = 0; Show(); refresh.Stop();
        // DoEvents lets the pending layout and painting finish before sizes are measured.
        if (percent != 100) Scale(new SizeF(percent / 100F, percent / 100F)); PerformLayout(); Application.DoEvents();
        for (int i = 0; i < tabs.TabCount; i++) { tabs.SelectedIndex = i; Application.DoEvents();
            foreach (var c in Descendants(tabs.SelectedTab!)) if ((c is Button || c is LinkLabel) && c.Visible && (c.Width < c.GetPreferredSize(Size.Empty).Width - 2 || !c.TabStop)) throw new Exception("Layout: " + c.Text); }
        tabs.SelectedIndex = 0; Application.DoEvents();
        // The bitmap matches the whole window size, borders included, and is captured before the
        // window is hidden again.
        using var bitmap = new Bitmap(Width, Height); DrawToBitmap(bitmap, new(Point.Empty, Size)); bitmap.Save(path); Hide();
    }
    /// <summary>
    /// Yields every control under c depth-first, each child before its own children.
    /// </summary>
    static IEnumerable<Control> Descendants(Control c) { foreach (Control child in c.Controls) { yield return child; foreach (var d in Descendants(child)) yield return d; } }
}
