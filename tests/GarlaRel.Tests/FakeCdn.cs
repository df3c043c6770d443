/*
 * Provides three test helpers: an in-memory handler that plays both the signed-URL API and the
 * CDN, a loopback HTTP server that exposes that handler to code building its own HttpClient, and a
 * runner that executes a delegate in a throwaway AppDomain. LoopbackCdn points the two GARLAREL_
 * environment variables at itself and clears them on Dispose, so code reading them has to start in
 * a FreshDomain while the server lives. Every request, in process or over the network, ends in
 * FakeCdnHandler.SendAsync and is recorded there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GarlaRel.Tests;

/// <summary>Answers the signed-URL API and the CDN from in-memory files, and records every request.</summary>
internal sealed class FakeCdnHandler : HttpMessageHandler
{
    /// <summary>
    /// A request to this address plus "?path=" is answered with a JSON url under _cdnBase.
    /// </summary>
    private readonly string _api;
    private readonly string _cdnBase;

    public FakeCdnHandler(string api = null, string cdnBase = null)
    {
        // Defaults to GameCdnClient's own addresses, so URLs from an in-process client match
        // without any settings.
        _api = api ?? GameCdnClient.DownloadUrlApi;
        _cdnBase = cdnBase ?? GameCdnClient.LauncherCdnBase;
    }

    /// <summary>
    /// Keys are unescaped object keys relative to the CDN base, such as "game/data/f.bin".
    /// </summary>
    public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>();
    public List<HttpRequestMessage> Requests { get; } = new List<HttpRequestMessage>();
    /// <summary>
    /// When set, it answers every API request in place of the default answer; tests use it to
    /// return error statuses or odd bodies.
    /// </summary>
    public Func<HttpRequestMessage, HttpResponseMessage> ApiAnswer { get; set; }
    /// <summary>
    /// When false, Range headers are ignored and the whole file comes back with 200, as from a
    /// server that cannot resume.
    /// </summary>
    public bool HonourRange { get; set; } = true;

    /// <summary>
    /// With disposeHandler false, the handler, with its Files and Requests, stays usable after the
    /// client is disposed, and LoopbackCdn can share it.
    /// </summary>
    public HttpClient Client() => new HttpClient(this, disposeHandler: false);

    public static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        lock (Requests)
            Requests.Add(request);
        var url = request.RequestUri.AbsoluteUri;
        if (url.StartsWith(_api + "?path=", StringComparison.Ordinal))
        {
            if (ApiAnswer != null)
                return Task.FromResult(ApiAnswer(request));
            // The path is unescaped and then escaped again under the CDN base. For example,
            // "game%2Fdata%2Fa%20b.txt" becomes the base plus "game/data/a%20b.txt", with slashes
            // restored and the space kept escaped.
            var path = Uri.UnescapeDataString(url.Substring(_api.Length + "?path=".Length));
            return Task.FromResult(Json(HttpStatusCode.OK, "{\"url\":\"" + _cdnBase + Uri.EscapeUriString(path) + "\"}"));
        }

        // Any other URL is looked up under an empty key, and a miss gets a 404 with a JSON error
        // body.
        var key = url.StartsWith(_cdnBase, StringComparison.Ordinal) ? Uri.UnescapeDataString(url.Substring(_cdnBase.Length)) : "";
        if (!Files.TryGetValue(key, out var data))
            return Task.FromResult(Json(HttpStatusCode.NotFound, "{\"error\":\"not found\"}"));

        // Only the first range's start is used and its end is ignored. So "bytes=4-" sends from
        // byte 4 to the end with 206, while a start of 0 or no Range sends the whole file with
        // 200.
        var from = HonourRange ? (int)(request.Headers.Range?.Ranges.First().From ?? 0) : 0;
        var response = new HttpResponseMessage(from > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK)
        {
            Content = new ByteArrayContent(data, from, data.Length - from)
        };
        // The ETag is the quoted MD5 of the whole file, whichever part is sent.
        response.Headers.ETag = new EntityTagHeaderValue("\"" + Md5Hex(data) + "\"");
        return Task.FromResult(response);
    }

    /// <summary>
    /// Lowercase hex without dashes, the form the manifest tests expect for Md5.
    /// </summary>
    public static string Md5Hex(byte[] data)
    {
        using var md5 = MD5.Create();
        return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }
}

/// <summary>
/// Serves a FakeCdnHandler over HTTP on 127.0.0.1 and points the two address settings at it, for
/// code that makes its own HttpClient. The settings are read once per AppDomain, so that code runs
/// through <see cref="FreshDomain"/>.
/// </summary>
internal sealed class LoopbackCdn : IDisposable
{
    private readonly HttpListener _listener = new HttpListener();

    public LoopbackCdn()
    {
        // Port 0 lets the system choose a free port, which is read and then released so
        // HttpListener can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        // The API sits under php/ and the CDN under cdn/ of one prefix, so the handler's prefix
        // checks match the URLs built from these variables.
        Environment.SetEnvironmentVariable("GARLAREL_DOWNLOAD_API", prefix + "php/launcher-url.php");
        Environment.SetEnvironmentVariable("GARLAREL_CDN_BASE", prefix + "cdn/");
        Cdn = new FakeCdnHandler(prefix + "php/launcher-url.php", prefix + "cdn/");
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        // Runs in the background until Dispose closes the listener.
        Task.Run(ServeAsync);
    }

    public FakeCdnHandler Cdn { get; }

    private async Task ServeAsync()
    {
        using var invoker = new HttpMessageInvoker(Cdn, disposeHandler: false);
        // Handles one request at a time. Only the method, URL and Range header are copied into the
        // HttpRequestMessage, so other headers never reach the handler.
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener makes the pending wait throw, which ends the loop quietly.
            try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch { return; }
            var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url);
            var range = context.Request.Headers["Range"];
            if (range != null)
                request.Headers.Range = RangeHeaderValue.Parse(range);
            using var response = await invoker.SendAsync(request, CancellationToken.None).ConfigureAwait(false);
            var body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            context.Response.StatusCode = (int)response.StatusCode;
            if (response.Headers.ETag != null)
                context.Response.AddHeader("ETag", response.Headers.ETag.ToString());
            context.Response.ContentLength64 = body.Length;
            // A HEAD answer carries the full body's Content-Length but no bytes.
            if (context.Request.HttpMethod != "HEAD")
                context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Close();
        // Cleared so that later fresh domains no longer see this server's address.
        Environment.SetEnvironmentVariable("GARLAREL_DOWNLOAD_API", null);
        Environment.SetEnvironmentVariable("GARLAREL_CDN_BASE", null);
    }
}

/// <summary>
/// Runs a static method in a new AppDomain, where GameCdnClient and Localization read their settings
/// anew. It loads the program from the test's output folder, not from a shadow copy.
/// </summary>
internal static class FreshDomain
{
    /// <summary>
    /// Copies the current domain's setup, so the new domain probes the same base directory, and
    /// turns shadow copying off so assemblies load in place. The body and its result cross the
    /// domain boundary, so both must be marshalable, for example a delegate to a static method and
    /// a string, bool or array result.
    /// </summary>
    public static object Run(Func<object> body)
    {
        var setup = AppDomain.CurrentDomain.SetupInformation;
        setup.ShadowCopyFiles = "false";
        var domain = AppDomain.CreateDomain("fresh", null, setup);
        try
        {
            domain.SetData("body", body);
            // DoCallBack runs InvokeBody inside the new domain, and the body and the result travel
            // through that domain's data slots.
            domain.DoCallBack(InvokeBody);
            return domain.GetData("result");
        }
        finally
        {
            // Unloading in finally also discards the static state the body created, such as
            // Localization's chosen table.
            AppDomain.Unload(domain);
        }
    }

    private static void InvokeBody()
    {
        var domain = AppDomain.CurrentDomain;
        domain.SetData("result", ((Func<object>)domain.GetData("body"))());
    }
}
