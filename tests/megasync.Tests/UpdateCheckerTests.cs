/*
 * Checks `UpdateChecker` against a local HttpListener whose status code and body are chosen by the
 * request path. It covers parsing a valid document, returning null on every failure tried, and how
 * Normalize compares versions. The constructor starts the listener and a background serve loop;
 * Dispose closes the listener, which ends that loop.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using megasync.Shared;
using Xunit;

namespace megasync.Tests;

public sealed class UpdateCheckerTests : IDisposable
{
    private readonly HttpListener _server = new();
    /// <summary>
    /// The free port is chosen before the listener binds it in the constructor.
    /// </summary>
    private readonly string _baseUrl = $"http://localhost:{Loopback.FreePort()}/";

    public UpdateCheckerTests()
    {
        _server.Prefixes.Add(_baseUrl);
        _server.Start();
        _ = ServeAsync();
    }

    public void Dispose() => _server.Close();

    private const string ValidDocument = "{\"version\": \"1.2.0\", \"downloadUrl\": \"https://downloads.test/setup.exe\"}";

    // /status/N answers N with a valid document; /doc/TEXT answers 200 with TEXT.
    private async Task ServeAsync()
    {
        while (_server.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _server.GetContextAsync();
            }
            catch
            {
                // Closing the listener makes GetContextAsync throw, and returning here ends the
                // serve loop.
                return;
            }
            // Splitting at most three ways leaves the rest of the path intact, so "/status/500"
            // gives "", "status" and "500".
            var parts = context.Request.Url.AbsolutePath.Split('/', 3);
            context.Response.StatusCode = parts[1] == "status" ? int.Parse(parts[2]) : 200;
            // Status paths always send the valid document, so those cases fail only through the
            // status code; doc paths unescape their text back to the original JSON.
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(parts[1] == "status" ? ValidDocument : Uri.UnescapeDataString(parts[2])));
            context.Response.Close();
        }
    }

    /// <summary>
    /// Escaping keeps quotes, braces and spaces of the JSON intact inside one path segment.
    /// </summary>
    private string Document(string json) => _baseUrl + "doc/" + Uri.EscapeDataString(json);

    [Fact]
    public async Task CheckAsync_ReturnsTheServedVersionAndDownloadUrl()
    {
        var info = await UpdateChecker.CheckAsync(Document(ValidDocument), CancellationToken.None);

        Assert.Equal((new Version(1, 2, 0), "https://downloads.test/setup.exe"), (info.Version, info.DownloadUrl));
    }

    [Fact]
    public async Task CheckAsync_GivesNullOnErrorStatusOrBadDocument()
    {
        // Each case must give null: a server error, not found, a non-JSON body, a missing
        // downloadUrl, an unparseable version, and a port nobody listens on.
        foreach (var url in new[]
        {
            _baseUrl + "status/500",
            _baseUrl + "status/404",
            Document("not json"),
            Document("{\"version\": \"1.2.0\"}"),
            Document("{\"version\": \"soon\", \"downloadUrl\": \"https://downloads.test/setup.exe\"}"),
            $"http://localhost:{Loopback.FreePort()}/nobody-listens"
        })
        {
            Assert.Null(await UpdateChecker.CheckAsync(url, CancellationToken.None));
        }
    }

    [Fact]
    public void Normalize_ComparesOnThreeParts()
    {
        Assert.Equal(new Version(1, 2, 0), UpdateChecker.Normalize(new Version(1, 2)));
        Assert.Equal(UpdateChecker.Normalize(new Version(1, 2, 0, 7)), UpdateChecker.Normalize(new Version(1, 2)));
        // Parts compare as numbers, so 1.10 is newer than 1.9.5.
        Assert.True(UpdateChecker.Normalize(new Version(1, 10)) > UpdateChecker.Normalize(new Version(1, 9, 5)));
        Assert.Equal("1.2.0", UpdateChecker.Normalize(new Version(1, 2)).ToString(3));
    }
}
