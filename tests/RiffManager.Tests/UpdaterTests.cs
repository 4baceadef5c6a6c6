/*
 * Each test lays out an updates folder under a temporary site, with a "sturmwrack" manifest and a
 * copy of the built manager as the offered file. It then calls Updater.Prepare with the site's
 * file URI and a current version of 1.2.0. The tests check that an equal version is refused, that
 * Apply stages, self-tests and swaps in a newer one, and that a hash mismatch removes its stage
 * folder.
 */
using System.Net;
using Priralor;

namespace RiffManager.Tests;

/// <summary>
/// Prepare and Apply against a stand-in update site in a temporary folder.
/// </summary>
public class UpdaterTests
{
    readonly string site = Game.Temporary();
    static readonly string Self = typeof(Updater).Assembly.Location;
    /// <summary>
    /// Prepare creates stage folders beside the manager under this prefix, so an empty result means
    /// a refused update left none behind.
    /// </summary>
    static string[] Stages => Directory.GetDirectories(Path.GetDirectoryName(Self), ".priralor-stage-*");

    /// <summary>
    /// Offers version with the built manager as its file, under the given hash or its own.
    /// </summary>
    Updater.Plan Offer(string version, string? hash = null)
    {
        Directory.CreateDirectory(Path.Combine(site, "updates"));
        File.Copy(Self, Path.Combine(site, "updates", "manager.exe"));
        File.WriteAllText(Path.Combine(site, "updates", "sturmwrack.json"), "{\"version\": \"" + version + "\", \"file\": \"manager.exe\", \"sha256\": \""
            + (hash ?? Installation.Hash(File.ReadAllBytes(Self))) + "\"}");
        // WebClient reads file URIs as well, so the temporary folder serves as the site without a
        // server.
        return Updater.Prepare(new Uri(site + "/").AbsoluteUri, "sturmwrack", "1.2.0");
    }

    [Fact]
    public void Prepare_says_when_there_is_no_newer_version() =>
        Assert.Equal("There is no newer version.", Assert.Throws<InvalidOperationException>(() => Offer("1.2.0")).Message);

    [Fact]
    public void A_newer_version_is_staged_checked_and_swapped_in_keeping_the_old_file()
    {
        var plan = Offer("1.2.1");
        Assert.Equal("1.2.1", plan.Version);
        Assert.True(File.Exists(plan.File));
        Updater.Apply(plan, false);
        Assert.True(File.Exists(Self));
        Assert.True(File.Exists(Self + ".priralor-old"));
        Assert.False(Directory.Exists(plan.StageDir));
        // Removes the previous build that Apply kept, so no .priralor-old file stays beside the
        // test assembly.
        File.Delete(Self + ".priralor-old");
    }

    [Fact]
    public void A_file_whose_hash_differs_is_refused_and_its_stage_deleted()
    {
        Assert.Throws<InvalidDataException>(() => Offer("1.2.1", new string('0', 64)));
        Assert.Empty(Stages);
    }

    [Fact]
    public void A_site_that_cannot_be_reached_raises_WebException() =>
        Assert.Throws<WebException>(() => Updater.Prepare(new Uri(site + "/missing/").AbsoluteUri, "sturmwrack", "1.2.0"));
}
