/*
 * Covers EvidenceService storing copies of a file under a project's planning folder, listing them
 * as EvidenceItemViewModel rows, and removing one again. A second test checks that files outside
 * that area are never deleted and that a missing folder lists nothing. Each test instance works in
 * its own temporary folder, deleted in Dispose.
 */
using Lorrino.Services;
using Lorrino.ViewModels;

namespace Lorrino.Tests;

public class EvidenceServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lorrino-ev-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void AddListAndRemoveEvidence()
    {
        var planning = Path.Combine(_dir, "project", ".planning");
        Directory.CreateDirectory(planning);
        var shot = Path.Combine(_dir, "shot.png");
        // 2048 bytes are exactly 2 KB, which is why the size text below is expected to read "2.0
        // KB".
        File.WriteAllBytes(shot, new byte[2048]);
        var service = new EvidenceService();

        service.AddFile(planning, 3, shot);
        // Adding the same source twice must not overwrite the first copy: the second is expected
        // as "shot (1).png", and the original stays where it was.
        service.AddFile(planning, 3, shot);

        var items = service.List(planning).Select(i => new EvidenceItemViewModel(i)).ToList();
        // Sorting the names keeps the check independent of the order in which List returns the
        // items.
        Assert.Equal(["shot (1).png", "shot.png"], items.Select(i => i.FileName).Order());
        Assert.True(File.Exists(shot));
        var item = items[0];
        Assert.Equal("Phase 3", item.Phase);
        Assert.Equal("Screenshot", item.Kind);
        Assert.Equal("2.0 KB", item.SizeText);
        Assert.Equal("🖼️", item.Icon);

        Assert.True(service.Remove(item.Path));
        Assert.Single(service.List(planning));
    }

    [Fact]
    public void RemoveRefusesFilesOutsideEvidenceAndMissingFolderListsNothing()
    {
        var outside = Path.Combine(_dir, "notes.md");
        File.WriteAllText(outside, "x");
        var service = new EvidenceService();

        Assert.False(service.Remove(outside));
        Assert.True(File.Exists(outside));
        Assert.Empty(service.List(Path.Combine(_dir, "none", ".planning")));
    }
}
