using System.Diagnostics;
using System.Net;
using System.Text.Json;
using RiffManager;

namespace Priralor;

/// <summary>
/// Checked self-update. Prepare downloads and checks a newer manager into a stage folder beside
/// the running one, Apply swaps it in and keeps the previous file as .priralor-old, and the
/// restarted manager waits in AwaitPrevious until the old process has exited.
/// </summary>
internal static class Updater
{
    /// <summary>
    /// A checked update: the offered version, its stage folder and the staged manager file.
    /// </summary>
    internal sealed record Plan(string Version, string StageDir, string File);

    /// <summary>
    /// Set for a manager that Apply restarts: the id of the process it replaces.
    /// </summary>
    const string Previous = "PRIRALOR_PREVIOUS";

    /// <summary>
    /// The running manager file, which Apply replaces.
    /// </summary>
    static string Self => typeof(Updater).Assembly.Location;

    /// <summary>
    /// Reads updates/&lt;product&gt;.json from the site (PRIRALOR_WEBSITE, when set, takes the
    /// place of website). A network failure is the WebException of WebClient. The offered file
    /// is staged, its SHA-256 checked and its own --test-updater run; a failed check deletes the
    /// stage folder and throws.
    /// </summary>
    internal static Plan Prepare(string website, string product, string version)
    {
        var updates = new Uri(new Uri(Environment.GetEnvironmentVariable("PRIRALOR_WEBSITE") ?? website), "updates/");
        using var client = new WebClient();
        var manifest = JsonSerializer.Deserialize<Dictionary<string, string>>(client.DownloadString(new Uri(updates, product + ".json")))
            ?? throw new InvalidDataException("The update manifest is empty.");
        if (Version.Parse(manifest["version"]) <= Version.Parse(version))
            throw new InvalidOperationException("There is no newer version.");
        string stage = Path.Combine(Path.GetDirectoryName(Self), ".priralor-stage-" + Guid.NewGuid().ToString("N"));
        try
        {
            string file = Path.Combine(Directory.CreateDirectory(stage).FullName, Path.GetFileName(manifest["file"]));
            client.DownloadFile(new Uri(updates, manifest["file"]), file);
            if (Installation.Hash(File.ReadAllBytes(file)) != manifest["sha256"])
                throw new InvalidDataException("The update's SHA-256 does not match the manifest.");
            using (var check = Process.Start(new ProcessStartInfo(file, "--test-updater") { UseShellExecute = false }))
            {
                check.WaitForExit();
                if (check.ExitCode != 0)
                    throw new InvalidOperationException("The staged update failed its self-test.");
            }
            return new Plan(manifest["version"], stage, file);
        }
        catch
        {
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            throw;
        }
    }

    /// <summary>
    /// What a staged build must manage before it is installed: find and hash its own file, and
    /// write and delete a file beside it.
    /// </summary>
    internal static void SelfTest()
    {
        Installation.Hash(File.ReadAllBytes(Self));
        string probe = Self + ".priralor-test";
        File.WriteAllText(probe, "test");
        File.Delete(probe);
    }

    /// <summary>
    /// Keeps the running file as .priralor-old, moves the staged one into its place and, with
    /// restart, starts it with this process's id so that it waits until this one has exited.
    /// </summary>
    internal static void Apply(Plan plan, bool restart)
    {
        string self = Self;
        File.Move(self, self + ".priralor-old", true);
        File.Move(plan.File, self);
        Directory.Delete(plan.StageDir, true);
        if (!restart) return;
        var start = new ProcessStartInfo(self) { UseShellExecute = false };
        start.EnvironmentVariables[Previous] = Process.GetCurrentProcess().Id.ToString();
        Process.Start(start);
    }

    /// <summary>
    /// In a manager that Apply started, waits at most 30 seconds for the previous process to exit;
    /// otherwise returns at once.
    /// </summary>
    internal static void AwaitPrevious()
    {
        if (!int.TryParse(Environment.GetEnvironmentVariable(Previous), out int id)) return;
        // Cleared so that what this manager starts, such as a staged update's self-test, waits for nothing.
        Environment.SetEnvironmentVariable(Previous, null);
        try { using var previous = Process.GetProcessById(id); previous.WaitForExit(30000); }
        catch (ArgumentException) { }
    }
}
