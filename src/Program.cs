/*
 * Runs one launcher session from start to end. In update-helper mode it does only that work and
 * exits; otherwise it removes a leftover helper, migrates the old registry key and replaces itself
 * if a different build is served. It then asks for a drive, stores the game folder in the
 * registry, lists the game files and downloads only those that differ locally. Every step blocks
 * on the STA thread, and any exception ends with exit code 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;

namespace GarlaRel;

internal static class Program
{
    private const string GameFolderName = "GarlaRel";

    [STAThread]
    internal static int Main(string[] args)
    {
        // Must come before everything else, because in helper mode no other step may run.
        if (LauncherSelfUpdater.TryRunUpdateHelper(args)) return 0;
        LauncherSelfUpdater.CleanupUpdateHelper();
        LauncherRegistry.MigrateOldKey();

        try
        {
            // Main is synchronous, so async calls are awaited with GetAwaiter().GetResult(). This
            // rethrows the original exception rather than an AggregateException, so the catch
            // prints its own message.
            if (LauncherSelfUpdater.NeedsUpdateAsync().GetAwaiter().GetResult())
            {
                Console.WriteLine("A new launcher build is available; the launcher updates itself.");
                LauncherSelfUpdater.DownloadAndApplyAsync().GetAwaiter().GetResult();
            }

            string gamePath;
            using (var key = LauncherRegistry.Open())
                gamePath = key?.GetValue("gamePath") as string;

            string gameRoot;
            // The stored gamePath, which may be null, lets the dialog preselect its drive.
            // Cancelling exits with 0 and leaves the registry unchanged.
            using (var dialog = new DriveSelectionDialog(gamePath))
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                    return 0;
                // For example, the drive "D:\" gives "D:\GarlaRel".
                gameRoot = Path.Combine(dialog.SelectedDrive, GameFolderName);
            }

            // Saved before any download, so the next start preselects this drive even if the
            // downloads fail.
            using (var key = LauncherRegistry.Create())
                key.SetValue("gamePath", gameRoot);

            using var client = new HttpClient();
            var files = GameCdnClient.ListGameFilesAsync(client, CancellationToken.None).GetAwaiter().GetResult();
            Console.WriteLine("Listed {0} game files.", files.Count);

            var outdated = files
                .Where(f => !GameCdnClient.LocalMatches(f, Path.Combine(gameRoot, f.RelativePath), gameRoot))
                .ToList();
            // Bytes already held in a partial temp file are subtracted because those downloads
            // resume. For example, a 10-byte file with 4 bytes held counts as 6.
            var bytesToFetch = outdated.Sum(f => f.Size - GameCdnClient.GetPartialDownloadBytes(gameRoot, f));
            Console.WriteLine("{0} up to date; {1} files ({2} bytes) to fetch into {3}.",
                files.Count - outdated.Count, outdated.Count, bytesToFetch, gameRoot);

            // Files download one after another over one HttpClient. An exception stops the loop,
            // and files already fetched stay in place.
            foreach (var file in outdated)
            {
                GameCdnClient.DownloadFileAsync(client, file, gameRoot, CancellationToken.None).GetAwaiter().GetResult();
                Console.WriteLine("Downloaded {0} ({1} bytes).", file.RelativePath, file.Size);
            }
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Error: " + ex.Message);
            return 1;
        }
    }
}
