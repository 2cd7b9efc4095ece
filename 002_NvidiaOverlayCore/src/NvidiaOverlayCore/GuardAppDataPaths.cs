/*
 * Returns the per-user data folder, "InstantReplayGuard" under LocalApplicationData or under a
 * supplied base path, and creates it if needed. If the legacy "NvidiaOverlayApiStarter" folder
 * exists, it is moved into place first. If the move is not possible, it is merged file by file,
 * with existing files in the current folder left as they are, and then deleted on a best-effort
 * basis.
 */
using System;
using System.IO;

namespace NvidiaOverlayCore;

public static class GuardAppDataPaths
{
    public const string CurrentFolderName = "InstantReplayGuard";
    public const string LegacyFolderName = "NvidiaOverlayApiStarter";

    /// <summary>
    /// A null or whitespace argument uses the system LocalApplicationData folder; any other value
    /// is used as the base path as given.
    /// </summary>
    public static string GetRootPath(string? localApplicationDataPath = null)
    {
        var basePath = string.IsNullOrWhiteSpace(localApplicationDataPath)
            ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            : localApplicationDataPath;
        var currentRoot = Path.Combine(basePath, CurrentFolderName);
        var legacyRoot = Path.Combine(basePath, LegacyFolderName);

        // This check runs on every call, so a legacy folder that survived a failed delete is
        // merged again later.
        if (Directory.Exists(legacyRoot))
        {
            TryMigrateLegacyRoot(legacyRoot, currentRoot);
        }

        Directory.CreateDirectory(currentRoot);
        return currentRoot;
    }

    private static void TryMigrateLegacyRoot(string legacyRoot, string currentRoot)
    {
        // A move is tried only when the current folder is absent; if it throws, the code falls
        // through to the copy-based merge.
        if (!Directory.Exists(currentRoot))
        {
            try
            {
                Directory.Move(legacyRoot, currentRoot);
                return;
            }
            catch
            {
            }
        }

        Directory.CreateDirectory(currentRoot);
        // Exceptions from the merge are not caught, so they reach the caller of GetRootPath.
        MergeDirectory(legacyRoot, currentRoot);

        try
        {
            // If the delete fails it is ignored; the legacy folder stays, and copying is repeated
            // on later calls, where already-present files are skipped.
            Directory.Delete(legacyRoot, recursive: true);
        }
        catch
        {
        }
    }

    private static void MergeDirectory(string sourceRoot, string destinationRoot)
    {
        // Directories are created first so that empty legacy subfolders also appear in the
        // destination.
        foreach (var directory in Directory.EnumerateDirectories(sourceRoot, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceRoot, directory);
            Directory.CreateDirectory(Path.Combine(destinationRoot, relative));
        }

        foreach (var file in Directory.EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceRoot, file);
            var destinationPath = Path.Combine(destinationRoot, relative);
            var destinationDirectory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrWhiteSpace(destinationDirectory))
            {
                Directory.CreateDirectory(destinationDirectory);
            }

            // Files that already exist in the current folder are kept, so for example a newer
            // settings file there is never replaced by its legacy copy.
            if (!File.Exists(destinationPath))
            {
                File.Copy(file, destinationPath, overwrite: false);
            }
        }
    }
}
