/*
 * Mirrors per-user save folders between a source saves root and a second root. Each immediate
 * subfolder that holds the title folder is treated as one xuid, and its tree is copied to the same
 * xuid and title under the second root. PrepareForLaunch and SyncAfterExit both pull changed
 * bridge files back from the second root. Before overwriting, each copies the source file into a
 * single timestamped backup folder per call. Copies keep the source's write time, which
 * PrepareForLaunch relies on when comparing times.
 */
using System.Security.Cryptography;
using System.Xml.Linq;

namespace Fable2PubGames.Launcher;

/// <summary>
/// HeroesFound counts every source bridge file seen; BackupsCreated and BridgeFilesUpdated are
/// incremented together, so they stay equal.
/// </summary>
internal sealed record SaveSyncResult(int HeroesFound, int BridgeFilesUpdated, int BackupsCreated);

internal static class Fable2SaveSync
{
    private const string Fable2TitleId = "4D5307F1";

    /// <summary>
    /// True only when at least one immediate subfolder contains the title folder.
    /// </summary>
    public static bool IsValidSavesRoot(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return false;

        return FindTitleDirectories(path).Any();
    }

    public static SaveSyncResult PrepareForLaunch(string sourceSavesRoot, string pubGamesSavesRoot)
    {
        var heroesFound = 0;
        var filesUpdated = 0;
        var backupsCreated = 0;
        string? backupRoot = null;

        foreach (var sourceTitle in FindTitleDirectories(sourceSavesRoot))
        {
            var xuid = Directory.GetParent(sourceTitle)!.Name;
            var targetTitle = Path.Combine(pubGamesSavesRoot, xuid, Fable2TitleId);

            foreach (var sourceBridge in Directory.EnumerateFiles(sourceTitle, "Fable2PubInfo.xml", SearchOption.AllDirectories))
            {
                heroesFound++;
                var relativePath = Path.GetRelativePath(sourceTitle, sourceBridge);
                var targetBridge = Path.Combine(targetTitle, relativePath);

                // A differing target bridge is pulled back only when it is newer; otherwise the
                // tree copy below overwrites it with the source.
                if (File.Exists(targetBridge) && !FilesMatch(sourceBridge, targetBridge))
                {
                    var targetWriteTime = File.GetLastWriteTimeUtc(targetBridge);
                    var sourceWriteTime = File.GetLastWriteTimeUtc(sourceBridge);

                    if (targetWriteTime > sourceWriteTime)
                    {
                        // Validation throws before any backup or copy, so a bad target leaves this
                        // source file untouched, but earlier xuids and bridges may already be
                        // copied.
                        ValidateBridge(targetBridge);
                        backupRoot ??= CreateBackupRoot(sourceSavesRoot);
                        BackupFile(sourceBridge, sourceSavesRoot, backupRoot);
                        CopyFile(targetBridge, sourceBridge);
                        backupsCreated++;
                        filesUpdated++;
                    }
                }
            }

            // Runs after the bridge pull-back so the updated source bridge is what gets pushed to
            // the target.
            CopyTree(sourceTitle, targetTitle);
        }

        return new SaveSyncResult(heroesFound, filesUpdated, backupsCreated);
    }

    public static SaveSyncResult SyncAfterExit(string sourceSavesRoot, string pubGamesSavesRoot)
    {
        var heroesFound = 0;
        var filesUpdated = 0;
        var backupsCreated = 0;
        string? backupRoot = null;

        foreach (var sourceTitle in FindTitleDirectories(sourceSavesRoot))
        {
            var xuid = Directory.GetParent(sourceTitle)!.Name;
            var targetTitle = Path.Combine(pubGamesSavesRoot, xuid, Fable2TitleId);

            foreach (var sourceBridge in Directory.EnumerateFiles(sourceTitle, "Fable2PubInfo.xml", SearchOption.AllDirectories))
            {
                heroesFound++;
                var relativePath = Path.GetRelativePath(sourceTitle, sourceBridge);
                var targetBridge = Path.Combine(targetTitle, relativePath);

                // Unlike PrepareForLaunch, any differing target wins regardless of write times,
                // and a missing target is left alone.
                if (!File.Exists(targetBridge) || FilesMatch(sourceBridge, targetBridge))
                    continue;

                ValidateBridge(targetBridge);
                backupRoot ??= CreateBackupRoot(sourceSavesRoot);
                BackupFile(sourceBridge, sourceSavesRoot, backupRoot);
                CopyFile(targetBridge, sourceBridge);
                backupsCreated++;
                filesUpdated++;
            }
        }

        return new SaveSyncResult(heroesFound, filesUpdated, backupsCreated);
    }

    private static IEnumerable<string> FindTitleDirectories(string savesRoot)
    {
        return Directory
            .EnumerateDirectories(savesRoot)
            .Select(xuid => Path.Combine(xuid, Fable2TitleId))
            .Where(Directory.Exists);
    }

    private static void CopyTree(string sourceRoot, string targetRoot)
    {
        foreach (var sourceFile in Directory.EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(sourceRoot, sourceFile);
            var targetFile = Path.Combine(targetRoot, relativePath);
            CopyFile(sourceFile, targetFile);
        }
    }

    private static void CopyFile(string source, string target)
    {
        // Creates the target's folder chain first, since File.Copy does not create directories.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(source, target, overwrite: true);
        // Stamping the source's write time on the copy keeps the newer-than test in
        // PrepareForLaunch from treating a copied file as newer than its source.
        File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(source));
    }

    private static bool FilesMatch(string first, string second)
    {
        // Different sizes short-circuit before hashing; equal sizes fall back to comparing SHA-256
        // digests.
        var firstSize = new FileInfo(first).Length;
        var secondSize = new FileInfo(second).Length;

        if (firstSize != secondSize)
            return false;

        using var sha256 = SHA256.Create();
        using var firstStream = File.OpenRead(first);
        using var secondStream = File.OpenRead(second);

        var firstHash = sha256.ComputeHash(firstStream);
        var secondHash = sha256.ComputeHash(secondStream);

        return firstHash.SequenceEqual(secondHash);
    }

    private static void ValidateBridge(string path)
    {
        var document = XDocument.Load(path);
        var root = document.Root;

        // Throws unless the root element has the expected name; XDocument.Load itself throws for
        // malformed XML, and either error aborts the sync.
        if (root?.Name.LocalName != "FablePubCharacter")
            throw new InvalidDataException($"The Pub Games bridge file is invalid: {path}");
    }

    private static string CreateBackupRoot(string savesRoot)
    {
        // Local time to the millisecond, so two syncs in the same second get separate folders.
        var name = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
        // Backups sit at pubgames-sync-backups/<timestamp>/..., so FindTitleDirectories never
        // takes this folder for an xuid.
        var path = Path.Combine(savesRoot, "pubgames-sync-backups", name);
        Directory.CreateDirectory(path);
        return path;
    }

    private static void BackupFile(string source, string savesRoot, string backupRoot)
    {
        // Keeps the path below the saves root, e.g. <xuid>/<title>/sub/file lands at
        // <backupRoot>/<xuid>/<title>/sub/file.
        var relativePath = Path.GetRelativePath(savesRoot, source);
        var target = Path.Combine(backupRoot, relativePath);
        CopyFile(source, target);
    }
}
