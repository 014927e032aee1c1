using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using BranoMex.Models;
using BranoMex.Services;

namespace BranoMex.Tests;

/// <summary>
/// Environment variables are process-wide, so tests that change them share a collection and never
/// run in parallel.
/// </summary>
[Collection("Environment")]
public sealed class UpdateServiceTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("branomex-update-").FullName;
    private readonly string? _oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly Dictionary<string, byte[]> _files = new();
    private readonly HttpListener _listener = new();
    private readonly string _base;

    public UpdateServiceTests()
    {
        // LocalApplicationData, and with it the staging folder, follows XDG_DATA_HOME on Linux.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        // Binding to port 0 lets the OS pick a free port; it is released right away so
        // HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _base = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(_base);
        _listener.Start();
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Once Dispose closes the listener, the pending GetContextAsync throws, which ends the
            // serving loop.
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            if (_files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
            {
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Close();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldData);
        Directory.Delete(_data, true);
    }

    /// <summary>
    /// Bumps the build number, e.g. 1.4.2 becomes 1.4.3.
    /// </summary>
    private static string Newer()
    {
        var v = Version.Parse(AppVersion.Current);
        return $"{v.Major}.{v.Minor}.{v.Build + 1}";
    }

    private void Manifest(string json) => _files["/manifest.json"] = Encoding.UTF8.GetBytes(json);

    private UpdateService.UpdateInfo Package(byte[] bytes, string sha256)
    {
        _files["/pkg.zip"] = bytes;
        return new UpdateService.UpdateInfo(Version.Parse(Newer()), bytes.Length, "", _base + "pkg.zip", sha256);
    }

    private sealed class Percents : List<int>, IProgress<int>
    {
        public void Report(int value) => Add(value);
    }

    [Fact]
    public async Task CheckAsyncGivesANewerVersionAndNullForTheSameOrABrokenManifest()
    {
        var service = new UpdateService(_base + "manifest.json");
        Manifest($$"""{"version":"{{Newer()}}","sizeBytes":2048,"notes":"n","url":"{{_base}}pkg.zip","sha256":"AB"}""");
        var info = await service.CheckAsync(default);
        Assert.Equal(new UpdateService.UpdateInfo(Version.Parse(Newer()), 2048, "n", _base + "pkg.zip", "AB"), info);

        // Same version with a trailing .0 must not count as newer.
        Manifest($$"""{"version":"{{AppVersion.Current}}.0","sizeBytes":1,"url":"{{_base}}pkg.zip","sha256":"AB"}""");
        Assert.Null(await service.CheckAsync(default));
        // Truncated JSON must yield null rather than throw.
        Manifest("{\"version\":");
        Assert.Null(await service.CheckAsync(default));
    }

    [Fact]
    public async Task DownloadAsyncReturnsTheServedBytesAndReports100()
    {
        // Large enough that progress is reported more than once before the final 100.
        var bytes = RandomNumberGenerator.GetBytes(200_000);
        var percents = new Percents();
        var path = await new UpdateService(_base).DownloadAsync(Package(bytes, Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()), percents, default);
        Assert.NotNull(path);
        Assert.Equal(bytes, File.ReadAllBytes(path));
        Assert.Equal(100, percents[^1]);
    }

    [Fact]
    public async Task DownloadAsyncWithAnotherHashReturnsNullAndLeavesNoFile()
    {
        var bytes = RandomNumberGenerator.GetBytes(1000);
        // A hash of different bytes, so the mismatch is in content, not letter case.
        var info = Package(bytes, Convert.ToHexString(SHA256.HashData(new byte[] { 1 })));
        Assert.Null(await new UpdateService(_base).DownloadAsync(info, new Percents(), default));
        // The staging folder must still exist here, since GetFiles throws for a missing directory.
        Assert.Empty(Directory.GetFiles(Path.Combine(_data, "BranoMex", "update")));
    }
}
