/*
 * Builds the list of game files to sync and downloads each one into a local game folder.
 * ListGameFilesAsync asks a signed download API for the URL of a JSON manifest and parses it. If
 * that fails or yields nothing, it falls back to a manifest embedded in the assembly; both paths
 * go through ParseManifestJson and SortUnique. Every fetch goes through ResolveDownloadUrlAsync,
 * which signs the path with HMAC-SHA256 and accepts only URLs under the configured CDN base.
 * DownloadFileAsync resumes a ".download" temp file with Range requests, checks size and MD5, then
 * moves it into place, while a per-folder key-to-ETag JSON cache lets LocalMatches judge files
 * that have no catalog MD5.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace GarlaRel
{
    /// <summary>
    /// One manifest entry as ParseManifestJson builds it: Key starts with "game/" and uses forward
    /// slashes, RelativePath is the key minus that prefix with platform separators, Size is
    /// positive, and Md5 and Etag are lowercase or null.
    /// </summary>
    public sealed class GameRemoteFile
    {
        public string? Key { get; set; }
        public string? RelativePath { get; set; }
        public long Size { get; set; }
        public string? Md5 { get; set; }
        public string? Etag { get; set; }
    }

    public static class GameCdnClient
    {
        /// <summary>
        /// Every key is forced to start with this prefix, and RelativePath is made by cutting its
        /// five characters off, so "game/maps/a.bin" becomes "maps/a.bin" with platform separators.
        /// </summary>
        public const string GamePrefix = "game/";
        /// <summary>
        /// Both endpoints can be overridden by environment variables. They are read once, when the
        /// class is first used, so later changes in the same process have no effect.
        /// </summary>
        public static readonly string DownloadUrlApi =
            Environment.GetEnvironmentVariable("GARLAREL_DOWNLOAD_API") ?? "https://gamehub.example/php/launcher-url.php";
        public static readonly string LauncherCdnBase =
            Environment.GetEnvironmentVariable("GARLAREL_CDN_BASE") ?? "https://cdn.launcher.gamehub.example/";
        /// <summary>
        /// Key for the HMAC-SHA256 request signature; the download API must hold the same value or
        /// every URL request fails.
        /// </summary>
        private const string DownloadApiSecret = "YOUR_DOWNLOAD_API_SECRET";
        /// <summary>
        /// Matches exactly 32 hex digits, so an ETag with a dash suffix or any other length is
        /// never taken as an MD5.
        /// </summary>
        private static readonly Regex PlainMd5 = new Regex("^[a-fA-F0-9]{32}$", RegexOptions.Compiled);

        /// <summary>
        /// Sets process-wide ServicePointManager options and is called at the start of every
        /// listing. If assigning the combined protocol set throws, it retries with TLS 1.2 alone
        /// and ignores a failure there too.
        /// </summary>
        public static void ConfigureTls()
        {
            try
            {
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls |
                    SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;
            }
            catch
            {
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
            }

            // Requests with a body are sent at once instead of waiting for an interim 100 response
            // from the server.
            ServicePointManager.Expect100Continue = false;
            // Raises the per-host connection limit to at least 16 without lowering a larger value
            // set elsewhere.
            ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 16);
        }

        public static async Task<List<GameRemoteFile>> ListGameFilesAsync(
            HttpClient client,
            CancellationToken cancellationToken,
            Action<int>? onListedCount = null)
        {
            ConfigureTls();
            // Gathers one message per failed source; they are thrown together only if neither
            // source yields entries.
            var errors = new List<string>();

            try
            {
                // The manifest is fetched through the signed API like any game file, under the key
                // "api/files.json".
                var manifestUrl = await ResolveDownloadUrlAsync(client, "api/files.json", cancellationToken)
                    .ConfigureAwait(false);
                var remote = await ListFromManifestUrlAsync(client, manifestUrl, cancellationToken, onListedCount)
                    .ConfigureAwait(false);
                // An empty remote list records no message and simply falls through to the embedded
                // manifest.
                if (remote.Count > 0)
                    return SortUnique(remote);
            }
            catch (Exception ex)
            {
                errors.Add("files.json: " + ex.Message);
            }

            try
            {
                var embedded = ListFromEmbeddedManifest(onListedCount);
                if (embedded.Count > 0)
                    return SortUnique(embedded);
                errors.Add("embedded: empty");
            }
            catch (Exception ex)
            {
                errors.Add("embedded: " + ex.Message);
            }

            // The message is the localized header followed by one line per failed source.
            throw new InvalidOperationException(
                Localization.Get("game_file_list_exception") + "\n" + string.Join("\n", errors));
        }

        /// <summary>
        /// Keys that differ only in case collapse to the first one in manifest order, so of
        /// "game/A.pak" and then "game/a.pak" only the first survives; the result is sorted by
        /// relative path, ignoring case.
        /// </summary>
        private static List<GameRemoteFile> SortUnique(List<GameRemoteFile> files)
        {
            return files
                .GroupBy(f => f.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(f => f.RelativePath, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static async Task<List<GameRemoteFile>> ListFromManifestUrlAsync(
            HttpClient client,
            string url,
            CancellationToken cancellationToken,
            Action<int>? onListedCount)
        {
            // The URL is already signed by ResolveDownloadUrlAsync, so this is a plain GET with no
            // extra headers.
            using var response = await client.GetAsync(url, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                string body = "";
                try { body = await response.Content.ReadAsStringAsync().ConfigureAwait(false); } catch { }
                // Only the first 120 characters of the error body go into the message, which the
                // caller prefixes with "files.json: ".
                throw new InvalidOperationException(string.Format("HTTP {0} {1}", (int)response.StatusCode, Truncate(body, 120)));
            }

            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var remote = ParseManifestJson(json);
            // The callback receives the count before SortUnique removes duplicates.
            onListedCount?.Invoke(remote.Count);
            return remote;
        }

        private static List<GameRemoteFile> ListFromEmbeddedManifest(Action<int>? onListedCount)
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The resource is matched by name suffix, so the namespace prefix does not matter; if
            // several names match, the order GetManifestResourceNames returns decides.
            var manifestResource = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("files.manifest.json", StringComparison.OrdinalIgnoreCase));
            if (manifestResource == null)
                throw new InvalidOperationException("resource missing");

            using (var stream = assembly.GetManifestResourceStream(manifestResource))
            {
                if (stream == null)
                    throw new InvalidOperationException("resource stream null");
                using (var reader = new StreamReader(stream))
                {
                    var json = reader.ReadToEnd();
                    var remote = ParseManifestJson(json);
                    if (onListedCount != null)
                        onListedCount(remote.Count);
                    return remote;
                }
            }
        }

        /// <summary>
        /// Blank input yields an empty list, while a root that is not an array throws. Entries are
        /// skipped silently when they have no usable key, name a directory, lack a positive size or
        /// leave an empty relative path.
        /// </summary>
        private static List<GameRemoteFile> ParseManifestJson(string json)
        {
            var remote = new List<GameRemoteFile>();
            if (string.IsNullOrWhiteSpace(json))
                return remote;

            using (var doc = JsonDocument.Parse(json))
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Array)
                    throw new InvalidOperationException("manifest root must be array");

                foreach (var entry in doc.RootElement.EnumerateArray())
                {
                    // GetString throws if "key" holds a number or other non-string value; that
                    // exception ends the whole parse and the caller's catch records it for this
                    // source.
                    string? key = entry.TryGetProperty("key", out JsonElement keyEl)
                        ? keyEl.GetString()
                        : null;

                    // "path" is read only when "key" is missing or blank; "/maps/a.bin" becomes
                    // "game/maps/a.bin", and a path already starting with "game/" is kept as it
                    // is.
                    if (string.IsNullOrWhiteSpace(key) && entry.TryGetProperty("path", out JsonElement pathEl))
                    {
                        var path = pathEl.GetString() ?? "";
                        key = path.StartsWith(GamePrefix, StringComparison.OrdinalIgnoreCase)
                            ? path
                            : GamePrefix + path.TrimStart('/');
                    }

                    if (string.IsNullOrWhiteSpace(key))
                        continue;

                    // Backslashes become slashes before the prefix test, so "game\x.bin" is
                    // recognized and "data/x.bin" becomes "game/data/x.bin".
                    key = key.Replace('\\', '/');
                    if (!key.StartsWith(GamePrefix, StringComparison.OrdinalIgnoreCase))
                        key = GamePrefix + key.TrimStart('/');

                    // A trailing slash marks a directory entry, which has nothing to download.
                    if (key.EndsWith("/", StringComparison.Ordinal))
                        continue;

                    long size = 0;
                    if (entry.TryGetProperty("size", out JsonElement sizeEl))
                    {
                        // Size may be a JSON number or a numeric string; a string that does not
                        // parse leaves size at 0, and the check below then drops the entry, so
                        // zero-byte files never enter the list.
                        if (sizeEl.ValueKind == JsonValueKind.Number)
                            size = sizeEl.GetInt64();
                        else
                            long.TryParse(sizeEl.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out size);
                    }
                    if (size <= 0)
                        continue;

                    string? etag = null;
                    if (entry.TryGetProperty("etag", out JsonElement etagEl))
                    {
                        // Surrounding quotes and whitespace are removed and the result is
                        // lowercased, so "\"ABC\"" is stored as "abc".
                        var normalizedEtag = NormalizeEtag(etagEl.GetString() ?? "");
                        if (!string.IsNullOrEmpty(normalizedEtag))
                            etag = normalizedEtag.ToLowerInvariant();
                    }

                    string? md5 = null;
                    if (entry.TryGetProperty("md5", out JsonElement md5El))
                    {
                        // The md5 field is used only if, after the quotes are stripped, it is
                        // exactly 32 hex digits; anything else is ignored.
                        var raw = NormalizeEtag(md5El.GetString() ?? "");
                        if (PlainMd5.IsMatch(raw))
                            md5 = raw.ToLowerInvariant();
                    }
                    // With no valid md5 field, an ETag that is itself 32 hex digits is taken as
                    // the MD5, which turns on hash checks in LocalMatches and DownloadFileAsync.
                    if (md5 == null && !string.IsNullOrEmpty(etag) && PlainMd5.IsMatch(etag))
                        md5 = etag;

                    // "game/maps/a.bin" gives "maps\a.bin" on Windows. A key of "game/" alone was
                    // already dropped by the trailing-slash check.
                    var relative = key.Substring(GamePrefix.Length).Replace('/', Path.DirectorySeparatorChar);
                    if (string.IsNullOrWhiteSpace(relative))
                        continue;

                    remote.Add(new GameRemoteFile
                    {
                        Key = key,
                        RelativePath = relative,
                        Size = size,
                        Md5 = md5,
                        Etag = etag
                    });
                }
            }

            return remote;
        }

        /// <summary>
        /// Turns line breaks into spaces, trims, and cuts to max characters plus an ellipsis,
        /// keeping server error bodies short inside exception messages.
        /// </summary>
        private static string Truncate(string? text, int max)
        {
            if (string.IsNullOrEmpty(text)) return "";
            text = text.Replace("\r", " ").Replace("\n", " ").Trim();
            return text.Length <= max ? text : text.Substring(0, max) + "…";
        }

        public static async Task<string> ResolveDownloadUrlAsync(
            HttpClient client,
            string key,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // The key is normalized to forward slashes without leading slashes. Any ".." substring
            // is rejected, including one inside a name such as "a..b".
            var path = (key ?? "").Replace('\\', '/').TrimStart('/');
            if (string.IsNullOrWhiteSpace(path) || path.Contains(".."))
                throw new InvalidOperationException("Invalid CDN path.");

            // Escaping the path as a query value also turns its slashes into %2F, while the
            // signature below covers the unescaped path.
            var url = DownloadUrlApi + "?path=" + Uri.EscapeDataString(path);
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var nonceBytes = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(nonceBytes);
            // The nonce is 16 random bytes written as 32 lowercase hex digits. The signed string
            // is timestamp, nonce and path joined by newlines, such as
            // "<seconds>\n<nonce>\ngame/maps/a.bin", which the server must rebuild byte for byte.
            var nonce = BitConverter.ToString(nonceBytes).Replace("-", "").ToLowerInvariant();
            var data = timestamp.ToString(CultureInfo.InvariantCulture) + "\n" + nonce + "\n" + path;
            string signature;
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(DownloadApiSecret)))
            {
                var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
                // The signature is the 64-digit lowercase hex HMAC-SHA256 of that string.
                signature = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }

            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // The headers carry the same timestamp and nonce values that went into the
                // signature.
                request.Headers.TryAddWithoutValidation("X-Solnera-Timestamp", timestamp.ToString(CultureInfo.InvariantCulture));
                request.Headers.TryAddWithoutValidation("X-Solnera-Nonce", nonce);
                request.Headers.TryAddWithoutValidation("X-Solnera-Signature", signature);

                using (var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        string body = "";
                        try { body = await response.Content.ReadAsStringAsync().ConfigureAwait(false); } catch { }
                        // If a failed response has a Date header more than 120 seconds away from
                        // the local clock, a "CLOCK_SKEW:" error with the rounded seconds replaces
                        // the status error.
                        if (response.Headers.Date.HasValue)
                        {
                            var skew = Math.Abs((DateTimeOffset.UtcNow - response.Headers.Date.Value).TotalSeconds);
                            if (skew > 120)
                                throw new InvalidOperationException("CLOCK_SKEW:" + Math.Round(skew).ToString(CultureInfo.InvariantCulture));
                        }
                        // Otherwise the message reads "HTTP_STATUS:", the status code, a colon and
                        // up to 200 characters of the body.
                        throw new InvalidOperationException("HTTP_STATUS:" + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) + ":" + Truncate(body, 200));
                    }

                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    using (var doc = JsonDocument.Parse(json))
                    {
                        if (!doc.RootElement.TryGetProperty("url", out JsonElement urlEl))
                            throw new InvalidOperationException("Download API returned no URL.");

                        var signedUrl = urlEl.GetString();
                        // The returned URL must start with the configured CDN base, ignoring case;
                        // a missing, null or blank value is rejected as well.
                        if (string.IsNullOrWhiteSpace(signedUrl) ||
                            !signedUrl.StartsWith(LauncherCdnBase, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException("Download API returned an invalid URL.");
                        }

                        return signedUrl;
                    }
                }
            }
        }

        /// <summary>
        /// Both paths are made absolute, and the file must lie strictly inside the root: a
        /// separator is appended to the root, so the root itself fails, and for root "C:\Games",
        /// "C:\Games2\x" fails too. Case is ignored, and any path resolution error returns false.
        /// </summary>
        public static bool IsSafeLocalPath(string gameRoot, string fullPath)
        {
            try
            {
                var root = Path.GetFullPath(gameRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var rootWithSep = root + Path.DirectorySeparatorChar;
                var full = Path.GetFullPath(fullPath);
                return full.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads with a 1 MiB buffer while letting others write or delete the file, and returns 32
        /// lowercase hex digits to match the manifest format.
        /// </summary>
        public static string ComputeMd5(string filePath)
        {
            using (var md5 = MD5.Create())
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1024 * 1024))
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// A size mismatch rejects the file without hashing. With a catalog MD5, the hash decides,
        /// and a match also records the ETag when an ETag and root are given. Without MD5 and ETag,
        /// or without a root, it returns false, so the file is downloaded again; any I/O error also
        /// returns false.
        /// </summary>
        public static bool LocalMatches(GameRemoteFile remote, string localPath, string? gameRoot = null)
        {
            if (!File.Exists(localPath))
                return false;
            try
            {
                var info = new FileInfo(localPath);
                if (info.Length != remote.Size)
                    return false;

                if (!string.IsNullOrEmpty(remote.Md5))
                {
                    var match = string.Equals(ComputeMd5(localPath), remote.Md5, StringComparison.OrdinalIgnoreCase);
                    if (match && !string.IsNullOrEmpty(remote.Etag) && !string.IsNullOrEmpty(gameRoot))
                        SaveCachedEtag(gameRoot, remote);
                    return match;
                }

                // No MD5 in catalog: size matches, trust ETag-keyed local cache
                if (!string.IsNullOrEmpty(remote.Etag) && !string.IsNullOrEmpty(gameRoot))
                {
                    var cached = ReadCachedEtag(gameRoot, remote.Key);
                    if (string.IsNullOrEmpty(cached))
                    {
                        // A file seen for the first time with the right size is accepted, and its
                        // current ETag is stored as the synced value for later runs.
                        SaveCachedEtag(gameRoot, remote);
                        return true;
                    }
                    // Once an entry exists, a changed remote ETag makes the file count as stale
                    // even if its size still matches.
                    return string.Equals(cached, remote.Etag, StringComparison.OrdinalIgnoreCase);
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Does nothing without a root or ETag, and swallows cache write errors, so a download that
        /// finished is never reported as failed because of the cache.
        /// </summary>
        public static void MarkFileSynced(string gameRoot, GameRemoteFile remote)
        {
            if (string.IsNullOrEmpty(gameRoot) || remote == null || string.IsNullOrEmpty(remote.Etag))
                return;
            try { SaveCachedEtag(gameRoot, remote); } catch { }
        }

        private static string GetLauncherDataDir()
        {
            // The cache lives in a fixed subfolder of the per-user local application data folder,
            // not in the game folder.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SOLNERA MTA");
        }

        /// <summary>
        /// Names one cache file per game folder. The absolute root, with trailing separators
        /// removed and lowercased, is SHA-256 hashed, and the first 8 bytes become 16 hex digits,
        /// so "C:\Game\" and "c:\game" share a file. An empty root or a failed resolution uses
        /// "default". The directory is created as a side effect.
        /// </summary>
        private static string GetEtagCachePath(string gameRoot)
        {
            var dir = GetLauncherDataDir();
            Directory.CreateDirectory(dir);
            var rootKey = "default";
            if (!string.IsNullOrEmpty(gameRoot))
            {
                try
                {
                    var normalized = Path.GetFullPath(gameRoot).TrimEnd('\\', '/').ToLowerInvariant();
                    using (var sha = SHA256.Create())
                    {
                        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(normalized));
                        rootKey = BitConverter.ToString(hash, 0, 8).Replace("-", "").ToLowerInvariant();
                    }
                }
                catch { }
            }
            return Path.Combine(dir, "cdn-etags-" + rootKey + ".json");
        }

        private static string? GetLegacyEtagCachePath(string gameRoot)
        {
            if (string.IsNullOrEmpty(gameRoot))
                return null;
            // Earlier cache location inside the game folder itself; it is now only migrated and
            // deleted.
            return Path.Combine(gameRoot, ".solnera-cdn-etags.json");
        }

        /// <summary>
        /// Copies the in-folder cache to the app data path only when no app data cache exists yet,
        /// then deletes the legacy file in both cases, so an existing new cache wins and the old
        /// entries are dropped. Every failure is ignored.
        /// </summary>
        private static void TryMigrateLegacyEtagCache(string? gameRoot, string appDataPath)
        {
            try
            {
                var legacyPath = GetLegacyEtagCachePath(gameRoot!);
                if (string.IsNullOrEmpty(legacyPath) || !File.Exists(legacyPath))
                    return;
                if (!File.Exists(appDataPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(appDataPath)!);
                    File.Copy(legacyPath, appDataPath, overwrite: false);
                }
                try { File.Delete(legacyPath); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Keys compare ignoring case. A missing file, bad JSON or a non-object root gives an empty
        /// map. A non-string value makes GetString throw, and the catch keeps the entries read
        /// before it.
        /// </summary>
        private static Dictionary<string, string> LoadEtagMap(string path)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path))
                return map;
            try
            {
                var json = File.ReadAllText(path);
                using (var doc = JsonDocument.Parse(json))
                {
                    if (doc.RootElement.ValueKind != JsonValueKind.Object)
                        return map;
                    foreach (var prop in doc.RootElement.EnumerateObject())
                        map[prop.Name] = prop.Value.GetString() ?? "";
                }
            }
            catch { }
            return map;
        }

        private static string? ReadCachedEtag(string gameRoot, string? key)
        {
            try
            {
                if (string.IsNullOrEmpty(key))
                    return null;
                var path = GetEtagCachePath(gameRoot);
                // Migration runs before the read so entries still held only in the legacy file are
                // found; every failure returns null, which LocalMatches treats as no entry.
                TryMigrateLegacyEtagCache(gameRoot, path);
                if (!File.Exists(path))
                    return null;
                var map = LoadEtagMap(path);
                return map.TryGetValue(key, out var etag) ? etag : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Rewrites the whole map on every call: load, set this key, serialize, write. Exceptions
        /// propagate to the catch blocks in LocalMatches and MarkFileSynced.
        /// </summary>
        private static void SaveCachedEtag(string gameRoot, GameRemoteFile remote)
        {
            if (string.IsNullOrEmpty(remote?.Key) || string.IsNullOrEmpty(remote.Etag))
                return;
            var path = GetEtagCachePath(gameRoot);
            TryMigrateLegacyEtagCache(gameRoot, path);
            var map = LoadEtagMap(path);
            map[remote.Key] = remote.Etag!;
            var json = JsonSerializer.Serialize(map);
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(path, json);
            // Deletes the legacy file again in case the delete during migration failed.
            TryDeleteLegacyEtagCache(gameRoot);
        }

        private static void TryDeleteLegacyEtagCache(string gameRoot)
        {
            try
            {
                var legacyPath = GetLegacyEtagCachePath(gameRoot);
                if (!string.IsNullOrEmpty(legacyPath) && File.Exists(legacyPath))
                    File.Delete(legacyPath);
            }
            catch { }
        }

        /// <summary>
        /// Uses the same temp name as DownloadFileAsync. Returns 0 when the file is absent,
        /// unreadable or longer than the catalog size, the case DownloadFileAsync would discard.
        /// </summary>
        public static long GetPartialDownloadBytes(string gameRoot, GameRemoteFile file)
        {
            try
            {
                var tempPath = Path.Combine(gameRoot, file.RelativePath) + ".download";
                if (!File.Exists(tempPath))
                    return 0L;
                var length = new FileInfo(tempPath).Length;
                if (length < 0)
                    return 0L;
                if (file.Size > 0 && length > file.Size)
                    return 0L;
                return length;
            }
            catch { return 0L; }
        }

        /// <summary>
        /// Every attempt resolves a fresh signed URL. Between attempts it waits 500 ms times the
        /// attempt number, which is 500 and then 1000 for the default of 3. Cancellation is
        /// rethrown at once and never retried. With maxAttempts at 0 or below, the loop never runs
        /// and an IOException with no inner exception is thrown.
        /// </summary>
        public static async Task DownloadFileAsync(
            HttpClient client,
            GameRemoteFile file,
            string gameRoot,
            CancellationToken cancellationToken,
            Action<long, long>? onBytes = null,
            int maxAttempts = 3)
        {
            var localPath = Path.Combine(gameRoot, file.RelativePath);
            // Relative paths that resolve outside the root, for example through "..", are refused
            // before any directory is created.
            if (!IsSafeLocalPath(gameRoot, localPath))
                throw new InvalidOperationException("Unsafe path: " + file.RelativePath);

            var dir = Path.GetDirectoryName(localPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            var tempPath = localPath + ".download";
            Exception? lastError = null;

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    long existing = 0;
                    if (File.Exists(tempPath))
                    {
                        existing = new FileInfo(tempPath).Length;
                        // A temp file longer than the catalog size cannot be a prefix of the right
                        // file, and one of full size with the wrong MD5 is not the right file, so
                        // either is discarded and the download restarts.
                        if (file.Size > 0 && (existing > file.Size || (existing == file.Size &&
                            !string.IsNullOrEmpty(file.Md5) &&
                            !string.Equals(ComputeMd5(tempPath), file.Md5, StringComparison.OrdinalIgnoreCase))))
                        {
                            CleanupTemp(tempPath);
                            existing = 0;
                        }
                        else if (file.Size > 0 && existing == file.Size)
                        {
                            // A temp file of exactly catalog size that passed the MD5 check, or
                            // had no MD5 to check, is finalized without any network request.
                            FinalizeDownloadedFile(file, localPath, tempPath);
                            MarkFileSynced(gameRoot, file);
                            onBytes?.Invoke(file.Size, file.Size);
                            return;
                        }
                    }

                    var downloadUrl = await ResolveDownloadUrlAsync(client, file.Key!, cancellationToken).ConfigureAwait(false);
                    using (var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl))
                    {
                        // Asks for the rest of the file with an open-ended range starting at the
                        // bytes already on disk.
                        if (existing > 0)
                            request.Headers.Range = new RangeHeaderValue(existing, null);

                        using (var response = await client.SendAsync(
                            request,
                            HttpCompletionOption.ResponseHeadersRead,
                            cancellationToken).ConfigureAwait(false))
                        {
                            // Only a 206 reply to a ranged request counts as a resume. If the
                            // server ignores the range and sends 200 with the whole file, the temp
                            // is deleted and written from the start.
                            bool isPartial = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                            if (!isPartial && existing > 0)
                            {
                                CleanupTemp(tempPath);
                                existing = 0;
                            }

                            // Statuses outside 2xx throw here, and the outer catch retries them.
                            if (response.StatusCode != HttpStatusCode.OK &&
                                response.StatusCode != HttpStatusCode.PartialContent)
                            {
                                response.EnsureSuccessStatusCode();
                            }

                            long total = file.Size;
                            var contentLength = response.Content.Headers.ContentLength;
                            if (contentLength.HasValue)
                                total = isPartial ? existing + contentLength.Value : contentLength.Value;
                            if (total <= 0)
                                total = file.Size;

                            // Append is used only for a confirmed resume; Create truncates any
                            // leftover bytes.
                            var mode = isPartial ? FileMode.Append : FileMode.Create;
                            using (var remote = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            using (var local = new FileStream(tempPath, mode, FileAccess.Write, FileShare.None, 81920, true))
                            {
                                var buffer = new byte[81920];
                                long written = existing;
                                // The first callback reports the bytes already on disk, so
                                // progress does not restart from zero on a resume.
                                onBytes?.Invoke(written, total > 0 ? total : file.Size);
                                int read;
                                while ((read = await remote.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                                {
                                    cancellationToken.ThrowIfCancellationRequested();
                                    await local.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                                    written += read;
                                    onBytes?.Invoke(written, total > 0 ? total : file.Size);
                                }
                            }
                        }
                    }

                    // Checked after the streams close, so the length reflects every write. A short
                    // temp, as after a dropped connection, is kept and the next attempt resumes
                    // from it. An MD5 mismatch deletes the temp, so the next attempt starts over.
                    var info = new FileInfo(tempPath);
                    if (file.Size > 0 && info.Length != file.Size)
                    {
                        throw new IOException(string.Format(
                            "Size mismatch for {0}: got {1}, expected {2}",
                            file.RelativePath, info.Length, file.Size));
                    }

                    if (!string.IsNullOrEmpty(file.Md5))
                    {
                        var hash = ComputeMd5(tempPath);
                        if (!string.Equals(hash, file.Md5, StringComparison.OrdinalIgnoreCase))
                        {
                            CleanupTemp(tempPath);
                            throw new IOException("MD5 mismatch for " + file.RelativePath);
                        }
                    }

                    FinalizeDownloadedFile(file, localPath, tempPath);
                    MarkFileSynced(gameRoot, file);
                    return;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    if (attempt >= maxAttempts)
                        break;
                    try
                    {
                        // The delay is cancellable, and cancellation during it leaves the loop at
                        // once instead of retrying.
                        await Task.Delay(500 * attempt, cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { throw; }
                }
            }

            throw new IOException(
                string.Format("Failed to download {0} after {1} attempts: {2}", file.RelativePath, maxAttempts, lastError?.Message),
                lastError);
        }

        /// <summary>
        /// Replaces the destination with the temp file. If the old file cannot be deleted, it is
        /// renamed to ".old" and deleting that is tried. If the rename throws, the exception
        /// propagates and the temp file is left for a later resume or check.
        /// </summary>
        private static void FinalizeDownloadedFile(GameRemoteFile file, string localPath, string tempPath)
        {
            if (File.Exists(localPath))
            {
                try
                {
                    File.Delete(localPath);
                }
                catch
                {
                    var archiveOld = localPath + ".old";
                    try { if (File.Exists(archiveOld)) File.Delete(archiveOld); } catch { }
                    File.Move(localPath, archiveOld);
                    try { File.Delete(archiveOld); } catch { }
                }
            }
            File.Move(tempPath, localPath);
        }

        /// <summary>
        /// Best effort: a temp file that cannot be deleted is left in place, and a later attempt
        /// overwrites or re-checks it.
        /// </summary>
        private static void CleanupTemp(string tempPath)
        {
            try
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            catch { }
        }

        /// <summary>
        /// Strips whitespace and surrounding double quotes, so " \"abc\" " becomes "abc". A weak
        /// "W/" prefix is kept, so such an ETag never passes PlainMd5.
        /// </summary>
        private static string NormalizeEtag(string etag)
        {
            if (string.IsNullOrWhiteSpace(etag)) return "";
            return etag.Trim().Trim('"').Trim();
        }
    }
}
