/*
 * Checks whether the running launcher executable differs from its copy on the CDN, downloads the
 * new copy beside it and hands over to it. NeedsUpdateAsync compares the local size and, when the
 * server supplies one, the MD5 against FetchRemoteInfoAsync. DownloadAndApplyAsync writes a
 * ".update.exe" file next to the current exe, verifies it, starts it with "--apply-update <pid>
 * <path>" and ends the current process. In that new process, TryRunUpdateHelper waits for the old
 * process to exit, copies itself over the old path and launches that copy. CleanupUpdateHelper
 * later deletes the leftover helper file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

namespace GarlaRel
{
    /// <summary>
    /// Self-update launcher: download Luxury Launcher.exe from CDN, replace self via helper copy.
    /// </summary>
    public static class LauncherSelfUpdater
    {
        /// <summary>
        /// When false, NeedsUpdateAsync always reports no update; DownloadAndApplyAsync does not
        /// read this flag.
        /// </summary>
        private static readonly bool SelfUpdateEnabled = true;

        public const string LauncherObjectKey = "Luxury Launcher.exe";

        /// <summary>
        /// Matches a bare string of 32 hex digits, used to tell an MD5-shaped ETag from ETags in
        /// any other form.
        /// </summary>
        private static readonly Regex PlainMd5 = new Regex("^[a-fA-F0-9]{32}$", RegexOptions.Compiled);

        public static string GetCurrentExePath()
        {
            try
            {
                // The entry assembly location is tried first. If it is empty or not on disk, the
                // process main module file name is used, and null is returned if that also throws.
                var path = Assembly.GetEntryAssembly()?.Location;
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    return path;
            }
            catch { }

            try
            {
                return Process.GetCurrentProcess().MainModule?.FileName;
            }
            catch
            {
                return null;
            }
        }

        public static async Task<bool> NeedsUpdateAsync(CancellationToken cancellationToken = default)
        {
            if (!SelfUpdateEnabled)
                return false;

            var exePath = GetCurrentExePath();
            if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
                return false;

            RemoteInfo remote;
            try
            {
                // Any failure to resolve or reach the CDN counts as no update, so the launcher
                // carries on with its current build.
                remote = await FetchRemoteInfoAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                return false;
            }

            // A size of zero means the server sent no Content-Length, and without a size no
            // comparison is attempted.
            if (remote == null || remote.Size <= 0)
                return false;

            long localSize;
            try
            {
                localSize = new FileInfo(exePath).Length;
            }
            catch
            {
                return false;
            }

            // A size difference decides at once. The MD5 is hashed only when the sizes agree, for
            // example both 4194304 bytes.
            if (localSize != remote.Size)
                return true;

            if (!string.IsNullOrEmpty(remote.Md5))
            {
                try
                {
                    var localMd5 = GameCdnClient.ComputeMd5(exePath);
                    return !string.Equals(localMd5, remote.Md5, StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    // A failure to hash the local file also reports no update.
                    return false;
                }
            }

            // Equal sizes with no remote MD5 count as up to date.
            return false;
        }

        public static async Task<RemoteInfo> FetchRemoteInfoAsync(CancellationToken cancellationToken = default)
        {
            GameCdnClient.ConfigureTls();
            using (var handler = CreateHandler())
            using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) })
            {
                client.DefaultRequestHeaders.UserAgent.ParseAdd("Luxury-Launcher/1.0");
                // The object key is turned into a URL first, then a HEAD request reads the size
                // and hash headers without fetching the body.
                var launcherUrl = await GameCdnClient.ResolveDownloadUrlAsync(
                    client, LauncherObjectKey, cancellationToken).ConfigureAwait(false);

                using (var request = new HttpRequestMessage(HttpMethod.Head, launcherUrl))
                using (var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                        return ParseRemoteInfo(response);

                    // If HEAD is not successful, a GET completed at headers only gives the same
                    // headers without reading the body.
                    using (var getRequest = new HttpRequestMessage(HttpMethod.Get, launcherUrl))
                    using (var getResponse = await client.SendAsync(
                        getRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                    {
                        getResponse.EnsureSuccessStatusCode();
                        return ParseRemoteInfo(getResponse);
                    }
                }
            }
        }

        private static RemoteInfo ParseRemoteInfo(HttpResponseMessage response)
        {
            // A missing Content-Length yields 0, which callers treat as an unknown size.
            var size = response.Content?.Headers?.ContentLength ?? 0;

            string md5 = null;
            if (response.Headers.ETag != null)
            {
                // Surrounding quotes are stripped, and only a plain 32-hex tag is taken as the MD5
                // and lower-cased.
                var tag = response.Headers.ETag.Tag?.Trim('"');
                if (!string.IsNullOrEmpty(tag) && PlainMd5.IsMatch(tag))
                    md5 = tag.ToLowerInvariant();
            }

            // Fallback to Content-MD5, with its bytes turned into lower-case hex: bytes 0xAB, 0x01
            // give "AB-01", then "ab01".
            if (md5 == null && response.Content?.Headers?.ContentMD5 != null)
                md5 = BitConverter.ToString(response.Content.Headers.ContentMD5)
                    .Replace("-", "")
                    .ToLowerInvariant();

            return new RemoteInfo
            {
                Size = size,
                Md5 = md5
            };
        }

        public sealed class RemoteInfo
        {
            public long Size { get; set; }
            public string Md5 { get; set; }
        }

        public static async Task DownloadAndApplyAsync(
            IProgress<Tuple<long, long>> progress = null,
            CancellationToken cancellationToken = default)
        {
            var currentExe = GetCurrentExePath();
            if (string.IsNullOrEmpty(currentExe))
                throw new InvalidOperationException("Cannot resolve launcher path.");

            var dir = Path.GetDirectoryName(currentExe) ?? string.Empty;
            // For C:\Apps\Launcher.exe the helper path is C:\Apps\Launcher.update.exe.
            var newExe = Path.Combine(dir, Path.GetFileNameWithoutExtension(currentExe) + ".update.exe");

            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            GameCdnClient.ConfigureTls();

            // Remote info is optional here. If it cannot be fetched, the download still runs, but
            // the size and MD5 checks after it are skipped.
            RemoteInfo remote = null;
            try
            {
                remote = await FetchRemoteInfoAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // still attempt download from CDN index
            }

            using (var handler = CreateHandler())
            using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(15) })
            {
                client.DefaultRequestHeaders.UserAgent.ParseAdd("Luxury-Launcher/1.0");
                var downloadUrl = await GameCdnClient.ResolveDownloadUrlAsync(
                    client, LauncherObjectKey, cancellationToken).ConfigureAwait(false);

                using (var response = await client.GetAsync(
                    downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();

                    // The expected length prefers this response's Content-Length, then the size
                    // fetched earlier, and otherwise 0.
                    var expected = response.Content.Headers.ContentLength ?? (remote?.Size ?? 0);

                    using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var target = new FileStream(
                        newExe, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                    {
                        var buffer = new byte[81920];
                        long written = 0;
                        int read;
                        progress?.Report(Tuple.Create(written, expected));

                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            await target.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                            written += read;
                            // When the expected length is unknown, the reported total equals the
                            // bytes written, so each report reads as complete.
                            progress?.Report(Tuple.Create(written, expected > 0 ? expected : written));
                        }
                    }
                }
            }

            // These checks run after the file stream is disposed, so FileInfo sees the final
            // length.
            var newInfo = new FileInfo(newExe);
            if (!newInfo.Exists || newInfo.Length <= 0)
                throw new InvalidOperationException("Downloaded launcher is empty.");

            // On a size or MD5 mismatch the downloaded file is deleted before throwing, so it
            // cannot be launched as the helper.
            if (remote != null && remote.Size > 0 && newInfo.Length != remote.Size)
            {
                try { File.Delete(newExe); } catch { }
                throw new InvalidOperationException(
                    string.Format("Size mismatch after download ({0} != {1}).", newInfo.Length, remote.Size));
            }

            if (remote != null && !string.IsNullOrEmpty(remote.Md5))
            {
                var md5 = GameCdnClient.ComputeMd5(newExe);
                if (!string.Equals(md5, remote.Md5, StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(newExe); } catch { }
                    throw new InvalidOperationException("MD5 mismatch after download.");
                }
            }

            ScheduleReplaceAndRestart(currentExe, newExe);
        }

        private static void ScheduleReplaceAndRestart(string currentExe, string newExe)
        {
            int pid = Process.GetCurrentProcess().Id;
            // The helper receives this process id, so it can wait for the exit, and the quoted
            // path of the exe it must overwrite, with inner quotes backslash-escaped.
            var args = $"--apply-update {pid} \"{currentExe.Replace("\"", "\\\"")}\"";
            var psi = new ProcessStartInfo
            {
                FileName = newExe,
                Arguments = args,
                WorkingDirectory = Path.GetDirectoryName(currentExe),
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // The helper is started before this process ends. Kill then stops this process at
            // once, with Environment.Exit(0) used if Kill throws.
            Process.Start(psi);

            try
            {
                Process.GetCurrentProcess().Kill();
            }
            catch
            {
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Non-WPF helper process: replaces old exe after current process exits, then starts new launcher.
        /// </summary>
        public static bool TryRunUpdateHelper(string[] args)
        {
            // Returns false for ordinary arguments so normal start-up goes on; an unparsable pid
            // returns true without copying anything.
            if (args == null || args.Length < 3 || args[0] != "--apply-update")
                return false;

            if (!int.TryParse(args[1], out int parentPid))
                return true;

            var newExe = GetCurrentExePath();
            var oldExe = args[2];

            try
            {
                // Waits up to 30 seconds for the old launcher to exit. If it is already gone,
                // GetProcessById throws and the wait is skipped.
                var parent = Process.GetProcessById(parentPid);
                parent.WaitForExit(30000);
            }
            catch { }

            // Up to 60 attempts 500 ms apart, about 30 seconds in all, give a still-locked old exe
            // time to be released.
            for (var attempt = 0; attempt < 60; attempt++)
            {
                try
                {
                    // The copy overwrites the old path with this helper's own file, and that copy
                    // is started in place. True is returned only after both steps succeed.
                    File.Copy(newExe, oldExe, true);
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = oldExe,
                        WorkingDirectory = Path.GetDirectoryName(oldExe),
                        UseShellExecute = false,
                        CreateNoWindow = true
                    });
                    return true;
                }
                catch
                {
                    Thread.Sleep(500);
                }
            }

            // The old exe could not be replaced: this process, the new build, goes on as the launcher.
            return false;
        }

        /// <summary>
        /// Deletes the ".update.exe" helper and a file named as the exe path plus ".new" beside the
        /// exe. Errors are ignored, for example while the helper is still running.
        /// </summary>
        public static void CleanupUpdateHelper()
        {
            try
            {
                var exe = GetCurrentExePath();
                var dir = Path.GetDirectoryName(exe) ?? string.Empty;
                var helper = Path.Combine(dir, Path.GetFileNameWithoutExtension(exe) + ".update.exe");
                if (File.Exists(helper))
                    File.Delete(helper);

                var legacy = exe + ".new";
                if (File.Exists(legacy))
                    File.Delete(legacy);
            }
            catch { }
        }

        private static HttpClientHandler CreateHandler()
        {
            // Each client gets a fresh handler that follows redirects and decompresses gzip and
            // deflate responses.
            return new HttpClientHandler
            {
                AllowAutoRedirect = true,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };
        }
    }
}
