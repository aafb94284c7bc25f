/*
 * Checks the JSON stores in the data folder that TestSetup redirects. The freelance profile is
 * written on first load, saved as given, reset to defaults, falls back to defaults on a corrupt
 * file and can be exported. The Codeur profile store writes nothing until it is saved and throws
 * on a corrupt file. The pending-project store round-trips a list and gives an empty one on a
 * missing or corrupt file. The stores share one folder, so tests run in sequence and each one
 * deletes its file first to control the starting state.
 */
using CodeurProjectWatcher.Core.Configuration;
using CodeurProjectWatcher.Core.Models;

namespace CodeurProjectWatcher.Core.Tests;

public class StoreTests
{
    [Fact]
    public async Task FreelanceProfileIsSeededSavedResetAndExported()
    {
        var path = Path.Combine(TestSetup.DataFolder, "freelance-profile.json");
        // With no file, loading must create one from the defaults.
        File.Delete(path);

        var seeded = await FreelanceProfileService.LoadAsync();

        Assert.True(File.Exists(path));
        Assert.Contains(seeded.Skills, skill => skill.Keywords.Contains("c#"));
        Assert.Contains(seeded.IncompatibleTechnologies, technology => technology.BlockingWhenRequired);
        // The three scoring weights must add up to 1 within three decimals.
        Assert.Equal(1.0, seeded.ScoringPolicy.TechnicalWeight + seeded.ScoringPolicy.CommercialWeight + seeded.ScoringPolicy.RemoteWeight, 3);

        seeded.MinimumTechnicalScore = 60;
        // Removing a skill checks that the saved list is kept as is and not merged back with the
        // defaults.
        seeded.Skills.RemoveAt(0);
        await FreelanceProfileService.SaveAsync(seeded);
        var saved = await FreelanceProfileService.LoadAsync();
        Assert.Equal(60, saved.MinimumTechnicalScore);
        Assert.Equal(seeded.Skills.Count, saved.Skills.Count);

        // Reset returns the default threshold of 45 and also persists it, as the next load shows.
        var reset = await FreelanceProfileService.ResetToDefaultAsync();
        Assert.Equal(45, reset.MinimumTechnicalScore);
        Assert.Equal(45, (await FreelanceProfileService.LoadAsync()).MinimumTechnicalScore);

        // A corrupt file gives the default but stays on disk for inspection.
        await File.WriteAllTextAsync(path, "{ pas du json");
        Assert.Equal(45, (await FreelanceProfileService.LoadAsync()).MinimumTechnicalScore);
        Assert.Equal("{ pas du json", await File.ReadAllTextAsync(path));

        // The export subfolder does not exist in the fresh data folder, so exporting must create
        // it.
        var exportPath = Path.Combine(TestSetup.DataFolder, "export", "freelance-profile.default.json");
        await FreelanceProfileService.ExportDefaultProfileAsync(saved, exportPath);
        Assert.Contains("\"MinimumTechnicalScore\": 60", await File.ReadAllTextAsync(exportPath));
        await Assert.ThrowsAsync<ArgumentException>(() => FreelanceProfileService.ExportDefaultProfileAsync(saved, " "));
    }

    [Fact]
    public async Task CodeurProfileKeepsTheMailboxSyncPoint()
    {
        var path = Path.Combine(TestSetup.DataFolder, "codeur-profile.json");
        File.Delete(path);

        // Unlike the freelance profile, loading with no file gives defaults without writing
        // anything.
        var profile = await ProfileService.LoadAsync();
        Assert.False(File.Exists(path));
        Assert.Equal(10, profile.ExistingProjectsToLoad);

        profile.Email = "freelance@example.org";
        // The mailbox UIDs are unsigned, which is why the checks below use 7u and 42u.
        profile.InboxUidValidity = 7;
        profile.LastProcessedUid = 42;
        await ProfileService.SaveAsync(profile);

        var loaded = await ProfileService.LoadAsync();
        Assert.Equal("freelance@example.org", loaded.Email);
        Assert.Equal(7u, loaded.InboxUidValidity);
        Assert.Equal(42u, loaded.LastProcessedUid);

        await File.WriteAllTextAsync(path, "corrompu");
        // A corrupt Codeur profile throws instead of falling back. The file is then deleted so
        // later loads start clean.
        await Assert.ThrowsAnyAsync<System.Text.Json.JsonException>(ProfileService.LoadAsync);
        File.Delete(path);
    }

    [Fact]
    public async Task PendingProjectsSurviveARestart()
    {
        var path = Path.Combine(TestSetup.DataFolder, "pending-projects.json");

        // The second project sets a nested AuthenticatedInfo value, to check that nested objects
        // round-trip too.
        PendingProjectStore.Save(
        [
            new CodeurProject { Title = "A", Url = "https://www.codeur.com/projects/1", ForceAnalysis = true, PublishedAt = new DateTime(2024, 3, 3) },
            new CodeurProject { Title = "B", AuthenticatedInfo = { HasApplied = true } }
        ]);

        var loaded = PendingProjectStore.Load();
        Assert.Equal(["A", "B"], loaded.Select(project => project.Title));
        Assert.True(loaded[0].ForceAnalysis);
        Assert.Equal(new DateTime(2024, 3, 3), loaded[0].PublishedAt);
        Assert.True(loaded[1].AuthenticatedInfo.HasApplied);
        // Saving must leave no temporary file beside the store.
        Assert.False(File.Exists(path + ".tmp"));

        await File.WriteAllTextAsync(path, "[ corrompu");
        // Both a corrupt file and a missing file load as an empty list.
        Assert.Empty(PendingProjectStore.Load());
        File.Delete(path);
        Assert.Empty(PendingProjectStore.Load());
    }
}
