/*
 * Runs HermesGsdIntegration.ConfigureProject on fresh temporary folders. A first run must write a
 * context file and a skill file, and a second run must report no change and keep text the user
 * appended. A .hermes.md with other content must cause an exception and stay untouched.
 */
using Lorrino.Services;

namespace Lorrino.Tests;

public class HermesGsdTests
{
    /// <summary>
    /// A Guid in the folder name keeps runs apart; these folders are not deleted afterwards.
    /// </summary>
    private static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lorrino-hermes-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void SetupWritesContextAndSkillAndRerunKeepsUserText()
    {
        var root = NewFolder();

        Assert.Equal(new HermesSetupResult(true, true), HermesGsdIntegration.ConfigureProject(root));
        var context = Path.Combine(root, ".hermes.md");
        Assert.Contains("GSD Core", File.ReadAllText(context));
        Assert.Contains("name: gsd-core-workflow", File.ReadAllText(Path.Combine(root, ".hermes", "skills", "gsd-core-workflow", "SKILL.md")));

        File.AppendAllText(context, "Moje vlastní poznámka.\n");
        // The appended note makes the rerun meaningful: it must neither count as a change nor be
        // overwritten.
        var again = HermesGsdIntegration.ConfigureProject(root);

        Assert.False(again.Changed);
        Assert.EndsWith("Moje vlastní poznámka.\n", File.ReadAllText(context));
    }

    [Fact]
    public void ForeignFileIsNotOverwritten()
    {
        var root = NewFolder();
        File.WriteAllText(Path.Combine(root, ".hermes.md"), "Cizí obsah");

        Assert.Throws<InvalidOperationException>(() => HermesGsdIntegration.ConfigureProject(root));
        Assert.Equal("Cizí obsah", File.ReadAllText(Path.Combine(root, ".hermes.md")));
    }
}
