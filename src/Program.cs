/*
 * Entry point. With arguments, it runs one headless command against a game folder and reports
 * through the exit code and files; without arguments, it opens a single main window.
 */
namespace RiffManager;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        Priralor.Updater.AwaitPrevious();
        ApplicationConfiguration.Initialize();
        if (args.Length != 0)
        {
            try
            {
                if (args[0] == "--test-updater")
                {
                    Priralor.Updater.SelfTest();
                    return 0;
                }
                if (args[0] == "--preview")
                {
                    using var preview = new MainWindow();
                    preview.Preview(int.Parse(args[1]), args[2]);
                    return 0;
                }
                // Exit codes are 0 for success, 2 for an unknown command and 1 for any exception,
                // including a missing argument. Remove and status write their message to the file
                // named by the third argument.
                switch (args[0])
                {
                    case "--install": new Installation(args[1]).Install(); break;
                    case "--remove": File.WriteAllText(args[2], new Installation(args[1]).Remove()); break;
                    case "--status": File.WriteAllText(args[2], new Installation(args[1]).Status()); break;
                    default: return 2;
                }
                return 0;
            }
            catch (Exception error)
            {
                // The error text is written next to the last argument with .error appended, but
                // only when a third argument exists. A failing two-argument --install reports only
                // exit code 1.
                if (args.Length > 2)
                    File.WriteAllText(args[^1] + ".error", error.Message);
                return 1;
            }
        }
        // The using variable holds the session-local mutex until Application.Run returns, so a
        // second start sees first as false.
        using var startup = new Mutex(true, @"Local\PriralorSturmwrackManager", out bool first);
        if (!first)
        {
            MessageBox.Show("Der Riff-Manager ist bereits offen.");
            return 0;
        }
        Application.Run(new MainWindow());
        return 0;
    }
}
