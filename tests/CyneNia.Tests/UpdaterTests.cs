/*
 * Tests Updater against a local HTTP portal served by the nested Portal class on a free loopback
 * port. StandIn fills the portal's file map for one version, and tests then change or remove
 * entries to steer CheckAsync and DownloadAsync into each case. CheckAsync returns an info object
 * whose version, package URL, hash and notes the tests compare with the portal's files.
 * DownloadAsync writes into Updater.WorkDir and reports progress to a Recorder. The portal records
 * each requested path, so tests can also check which files were fetched.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using CyneNia.Core;
using Xunit;

namespace CyneNia.Tests;

/// <summary>
/// Updater against a stand-in portal served on 127.0.0.1 (the same files stubs/serve.sh publishes).
/// One class on purpose: DownloadAsync empties Updater.WorkDir, so these tests must not run in parallel.
/// </summary>
public class UpdaterTests
{
    // ---------- check and download, end to end ----------

    [Fact]
    public async Task Check_and_download_from_the_stand_in_portal()
    {
        string latest = NewerThanCurrent();
        using var portal = StandIn(latest);
        // Swaps in an installer with CRLF line ends so the download's conversion to LF can be
        // checked.
        portal.Files[portal.Folder + "/instalar.sh"] = Encoding.UTF8.GetBytes("#!/bin/bash\r\necho instalado\r\n");

        // A trailing slash on the setting is allowed.
        var info = await Updater.CheckAsync(portal.BaseUrl + "/");

        Assert.True(info!.IsNewer);
        Assert.Equal(latest, info.Latest);
        Assert.Equal(Updater.CurrentVersion, info.Current);
        // The package URL is the base URL, the platform folder and the package name. The trailing
        // slash given above does not produce a double slash.
        Assert.Equal($"{portal.BaseUrl}/{portal.Folder}/{Updater.PackageNameFor(latest)}", info.PackageUrl);
        // The hash comes from the SHA256SUMS line whose name matches this package, not from the
        // other-arch line listed first.
        Assert.Equal(portal.PackageHash, info.Sha256);
        // novidades.txt holds a BOM, two spaces and a newline around the text, so the notes come
        // back trimmed of all three.
        Assert.Equal("Notas de teste.", info.Notes);

        var progress = new Recorder();
        string path = await Updater.DownloadAsync(info, progress, CancellationToken.None);

        Assert.Equal(Path.Combine(Updater.WorkDir, info.PackageName), path);
        Assert.Equal(portal.Package, File.ReadAllBytes(path));
        Assert.True(progress.Seen.Count >= 2);                 // reports along the way, then the final one
        // The package is 300 * 1024 = 307200 bytes, so the final report must be (307200, 307200).
        Assert.Equal((portal.Package.LongLength, portal.Package.LongLength), progress.Seen[^1]);
        // The portal's installer is kept beside the package, with LF line ends for bash.
        Assert.Equal("#!/bin/bash\necho instalado\n", File.ReadAllText(Path.Combine(Updater.WorkDir, "instalar.sh")));
    }

    // ---------- the rules ----------

    [Fact]
    public void Versions_compare_by_number_and_anything_unreadable_is_not_newer()
    {
        Assert.True(Updater.IsNewer("1.10.0", "1.9.0"));        // by number, not by text
        Assert.True(Updater.IsNewer("v1.5", "1.4.9"));
        Assert.False(Updater.IsNewer("1.4", "1.4.0.0"));        // missing parts count as 0
        Assert.False(Updater.IsNewer("1.4.0-beta", "1.4.0"));   // suffixes are dropped
        Assert.False(Updater.IsNewer("1.3.9", "1.4.0"));
        Assert.False(Updater.IsNewer("versão nova", "1.0.0"));
    }

    [Fact]
    public async Task The_same_version_asks_nothing_more_and_a_portal_without_one_or_not_answering_throws()
    {
        using (var portal = StandIn(Updater.CurrentVersion))
        {
            var info = await Updater.CheckAsync(portal.BaseUrl);
            Assert.False(info!.IsNewer);
            // When the version is not newer, versao.txt is the only request: no package, sums or
            // notes are fetched.
            Assert.Equal([portal.Folder + "/versao.txt"], portal.Requests);

            portal.Files[portal.Folder + "/versao.txt"] = Encoding.UTF8.GetBytes("versão nova");
            // An unreadable version in versao.txt makes CheckAsync throw, instead of reporting
            // that no update exists.
            await Assert.ThrowsAsync<InvalidDataException>(() => Updater.CheckAsync(portal.BaseUrl));
        }
        // A port that was just found free has no listener, so the connection fails with
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => Updater.CheckAsync($"http://127.0.0.1:{FreePort()}"));
    }

    [Fact]
    public async Task A_hash_mismatch_or_no_published_hash_stops_the_download_and_keeps_nothing()
    {
        using var portal = StandIn(NewerThanCurrent());
        // This is the digest of different bytes, so SHA256SUMS names the right package but gives
        // it a wrong hash.
        string wrong = Convert.ToHexString(SHA256.HashData("outro pacote"u8.ToArray())).ToLowerInvariant();
        portal.Files[portal.Folder + "/SHA256SUMS"] =
            Encoding.UTF8.GetBytes($"{wrong}  {Updater.PackageNameFor(portal.Version)}\n");

        var info = await Updater.CheckAsync(portal.BaseUrl);
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => Updater.DownloadAsync(info!, null, CancellationToken.None));
        Assert.Contains("não confere", ex.Message);
        // After the mismatch, no package file is left in WorkDir.
        Assert.False(File.Exists(Path.Combine(Updater.WorkDir, info!.PackageName)));

        portal.Files.TryRemove(portal.Folder + "/SHA256SUMS", out _);
        info = await Updater.CheckAsync(portal.BaseUrl);
        // Without SHA256SUMS, CheckAsync still succeeds with a null Sha256; the refusal only comes
        // from DownloadAsync.
        Assert.Null(info!.Sha256);
        ex = await Assert.ThrowsAsync<InvalidDataException>(() => Updater.DownloadAsync(info, null, CancellationToken.None));
        Assert.Contains("SHA256SUMS", ex.Message);
        // Neither failed download requested instalar.sh.
        Assert.DoesNotContain(portal.Requests, r => r.EndsWith("instalar.sh"));
    }

    [Fact]
    public async Task Cancel_stops_the_download()
    {
        using var portal = StandIn(NewerThanCurrent());
        var info = await Updater.CheckAsync(portal.BaseUrl);
        using var cts = new CancellationTokenSource();
        // The token is cancelled before the call. ThrowsAnyAsync also accepts derived types such
        // as TaskCanceledException.
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Updater.DownloadAsync(info!, null, cts.Token));
    }

    // ---------- helpers ----------

    /// <summary>A version the running assembly is older than (under the test host the current version is not the app's).</summary>
    private static string NewerThanCurrent()
    {
        Assert.True(Updater.TryParse(Updater.CurrentVersion, out var v));
        // Example: a current version of 2.3.1 gives "3.0.0", which is newer by its major number.
        return $"{v!.Major + 1}.0.0";
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port. The probe is stopped at once so the number can be
        // given to another listener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>The stand-in portal's files for one version: versao.txt, the package (over 256 KB, so
    /// progress is reported on the way), SHA256SUMS for both arches, novidades.txt and instalar.sh.</summary>
    private static Portal StandIn(string version)
    {
        var portal = new Portal(version);
        string f = portal.Folder;
        var other = Encoding.UTF8.GetBytes("outro pacote");
        portal.Files[f + "/versao.txt"] = Encoding.UTF8.GetBytes(version + "\n");
        portal.Files[f + "/" + Updater.PackageNameFor(version)] = portal.Package;
        portal.Files[f + "/SHA256SUMS"] = Encoding.UTF8.GetBytes(
            "# Stand-in SHA256SUMS\n" +
            $"{Convert.ToHexString(SHA256.HashData(other)).ToLowerInvariant()}  CyneNia-linux-other-{version}.tar.gz\n" +
            $"{portal.PackageHash}  {Updater.PackageNameFor(version)}\n");
        // The BOM and leading spaces check that the notes are trimmed.
        portal.Files[f + "/novidades.txt"] = Encoding.UTF8.GetBytes("\uFEFF  Notas de teste.\n");
        portal.Files[f + "/instalar.sh"] = Encoding.UTF8.GetBytes("#!/bin/bash\necho instalado\n");
        return portal;
    }

    /// <summary>A loopback HTTP server (HttpListener on 127.0.0.1) answering from <see cref="Files"/>,
    /// 404 for anything else; it records the paths asked for.</summary>
    private sealed class Portal : IDisposable
    {
        private readonly HttpListener _listener = new();
        public readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte[]> Files = new();
        private readonly List<string> _requests = [];
        public string Version { get; }
        public string BaseUrl { get; }
        public string Folder => Updater.Platform;
        /// <summary>
        /// 300 KB is over the 256 KB size at which DownloadAsync reports progress part-way through.
        /// </summary>
        public byte[] Package { get; } = new byte[300 * 1024];
        public string PackageHash => Convert.ToHexString(SHA256.HashData(Package)).ToLowerInvariant();
        /// <summary>
        /// Returns a copy taken under the lock, because Serve adds paths from another thread.
        /// </summary>
        public List<string> Requests { get { lock (_requests) return [.. _requests]; } }

        public Portal(string version)
        {
            Version = version;
            // The fixed seed gives the same package bytes, and so the same hash, on every run.
            new Random(7).NextBytes(Package);
            // HttpListener prefixes must end in "/". Request paths after "/portal/" become keys of
            // Files, such as Folder + "/versao.txt".
            BaseUrl = $"http://127.0.0.1:{FreePort()}/portal";
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            // Serve runs in the background until Dispose closes the listener.
            _ = Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }                      // stopped
                try
                {
                    string path = ctx.Request.Url!.AbsolutePath["/portal/".Length..];
                    lock (_requests) _requests.Add(path);
                    if (Files.TryGetValue(path, out var body))
                    {
                        // The length is set before the body is written, so the response carries
                        // the full size.
                        ctx.Response.ContentLength64 = body.Length;
                        await ctx.Response.OutputStream.WriteAsync(body);
                    }
                    else ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                }
                catch { ctx.Response.Abort(); }        // the client went away (cancel)
            }
        }

        public void Dispose() => _listener.Close();
    }

    private sealed class Recorder : IProgress<(long done, long total)>
    {
        /// <summary>
        /// Holds every report in arrival order, so Seen[^1] is the last one.
        /// </summary>
        public readonly List<(long, long)> Seen = [];
        public void Report((long done, long total) value) => Seen.Add(value);
    }
}
