/*
 * Tests Fable2SaveSync on two random temporary trees, source and target, each laid out as
 * root/E0000001/4D5307F1/... by Write. Write also backdates each file by the given minutes, so a
 * test decides which copy of a bridge file counts as newer. Backups lists every file that the sync
 * left under the source's pubgames-sync-backups folder, or none if that folder is missing.
 */
using Xunit;

namespace Fable2PubGames.Launcher.Tests;

public class Fable2SaveSyncTests
{
    /// <summary>
    /// string.Format(Hero, "old") gives "&lt;FablePubCharacter&gt;old&lt;/FablePubCharacter&gt;", a
    /// well-formed bridge body.
    /// </summary>
    private const string Hero = "<FablePubCharacter>{0}</FablePubCharacter>";

    private readonly string source = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly string target = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    /// <summary>
    /// Where hero1's save.dat ends up once the source is mirrored into the target.
    /// </summary>
    private string TargetSave => Path.Combine(target, "E0000001", "4D5307F1", "hero1", "save.dat");

    private static string Write(string root, string relativePath, string content, int minutesAgo)
    {
        var path = Path.Combine(root, "E0000001", "4D5307F1", relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-minutesAgo));
        return path;
    }

    private string[] Backups() =>
        Directory.Exists(Path.Combine(source, "pubgames-sync-backups"))
            ? Directory.GetFiles(Path.Combine(source, "pubgames-sync-backups"), "*", SearchOption.AllDirectories)
            : new string[0];

    [Fact]
    public void ValidSavesRootNeedsASubfolderHoldingTheTitleFolder()
    {
        // A profile folder without 4D5307F1 fails the check, as does an empty path; one profile
        // that holds it is enough, even beside the failing one.
        Directory.CreateDirectory(Path.Combine(source, "E0000001", "other"));
        Assert.False(Fable2SaveSync.IsValidSavesRoot(source));
        Assert.False(Fable2SaveSync.IsValidSavesRoot(""));

        Directory.CreateDirectory(Path.Combine(source, "E0000002", "4D5307F1"));
        Assert.True(Fable2SaveSync.IsValidSavesRoot(source));
    }

    [Fact]
    public void PrepareForLaunchMirrorsTheSavesAndPullsBackNewerBridges()
    {
        // The hero1 bridge is newer in the target (10 against 60 minutes), so it is pulled back
        // and the old source copy is backed up. The hero2 bridge is newer in the source, so it
        // overwrites the target. save.dat is mirrored and extra.txt, found only in the target,
        // survives, which gives SaveSyncResult(2, 1, 1).
        var pulledBack = Write(source, "hero1/Fable2PubInfo.xml", string.Format(Hero, "old"), 60);
        Write(target, "hero1/Fable2PubInfo.xml", string.Format(Hero, "played"), 10);
        Write(source, "hero2/Fable2PubInfo.xml", string.Format(Hero, "edited"), 10);
        var overwritten = Write(target, "hero2/Fable2PubInfo.xml", string.Format(Hero, "stale"), 60);
        Write(source, "hero1/save.dat", "save", 60);
        var targetOnly = Write(target, "extra.txt", "kept", 60);

        var result = Fable2SaveSync.PrepareForLaunch(source, target);

        Assert.Equal(new SaveSyncResult(2, 1, 1), result);
        Assert.Equal(string.Format(Hero, "played"), File.ReadAllText(pulledBack));
        Assert.Equal(string.Format(Hero, "edited"), File.ReadAllText(overwritten));
        Assert.Equal("save", File.ReadAllText(TargetSave));
        Assert.True(File.Exists(targetOnly));
        Assert.Equal(string.Format(Hero, "old"), File.ReadAllText(Assert.Single(Backups())));
    }

    [Fact]
    public void PrepareForLaunchRejectsAnInvalidNewerBridgeBeforeTouchingAnything()
    {
        var sourceBridge = Write(source, "hero1/Fable2PubInfo.xml", string.Format(Hero, "old"), 60);
        // The newer target bridge isn't a FablePubCharacter document, so the call throws before
        // any change: the source bridge keeps its text, no backup exists and save.dat is not
        // mirrored.
        Write(target, "hero1/Fable2PubInfo.xml", "<Other />", 10);
        Write(source, "hero1/save.dat", "save", 60);

        Assert.Throws<InvalidDataException>(() => Fable2SaveSync.PrepareForLaunch(source, target));

        Assert.Equal(string.Format(Hero, "old"), File.ReadAllText(sourceBridge));
        Assert.Empty(Backups());
        Assert.False(File.Exists(TargetSave));
    }

    [Fact]
    public void SyncAfterExitTakesBackEveryDifferingBridgeAndCopiesNothingToTheTarget()
    {
        // The source bridge is newer here, yet the differing target bridge is still taken back,
        // and save.dat is never copied to the target.
        var sourceBridge = Write(source, "hero1/Fable2PubInfo.xml", string.Format(Hero, "old"), 10);
        Write(target, "hero1/Fable2PubInfo.xml", string.Format(Hero, "played"), 60);
        Write(source, "hero1/save.dat", "save", 60);

        var result = Fable2SaveSync.SyncAfterExit(source, target);

        Assert.Equal(new SaveSyncResult(1, 1, 1), result);
        Assert.Equal(string.Format(Hero, "played"), File.ReadAllText(sourceBridge));
        Assert.Equal(string.Format(Hero, "old"), File.ReadAllText(Assert.Single(Backups())));
        Assert.False(File.Exists(TargetSave));
    }
}
