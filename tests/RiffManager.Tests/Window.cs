namespace RiffManager.Tests;

/// <summary>
/// The main window, shown under Xvfb and driven through its buttons as a user drives it.
/// </summary>
sealed class Window : IDisposable
{
    readonly MainWindow window = new();

    internal Window() { window.Show(); Application.DoEvents(); }

    internal string Status => Find<Label>(window, label => label.AccessibleName == "Status").Text;

    internal bool Enabled(string text) => Find<Button>(window, button => button.Text == text).Enabled;

    internal Window Select(string tab)
    {
        Find<TabControl>(window, tabs => true).SelectedTab = Find<TabPage>(window, page => page.Text == tab);
        Application.DoEvents();
        return this;
    }

    /// <summary>
    /// Shows the button's tab and clicks the button. A dialog that the click opens, at once or
    /// later, is handed to answer once it shows; answer must close it.
    /// </summary>
    internal Window Click(string text, Action<Form>? answer = null)
    {
        if (answer is not null) Answer(answer);
        var button = Find<Button>(window, button => button.Text == text);
        Control page = button.Parent;
        while (page is not TabPage) page = page.Parent;
        Select(page.Text);
        button.PerformClick();
        Application.DoEvents();
        return this;
    }

    /// <summary>
    /// Hands the next dialog that shows to answer, which must close it, until disposed.
    /// </summary>
    internal IDisposable Answer(Action<Form> answer)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 300 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(form => form != window && form.Visible);
            if (dialog is null) return;
            timer.Dispose();
            answer(dialog);
        };
        timer.Start();
        return timer;
    }

    /// <summary>
    /// An answer that presses the dialog's button with this text.
    /// </summary>
    internal static Action<Form> Press(string text) => dialog => Find<Button>(dialog, button => button.Text == text).PerformClick();

    internal static T Find<T>(Control root, Func<T, bool> match) where T : Control =>
        Descendants(root).OfType<T>().First(match);

    static IEnumerable<Control> Descendants(Control control) =>
        control.Controls.Cast<Control>().SelectMany(child => Descendants(child).Prepend(child));

    public void Dispose() => window.Dispose();
}
