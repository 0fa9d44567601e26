/*
 * Tests for UpdateService run against an in-memory HTTP handler that serves a JSON release list
 * and a zip package, so no network is used. Each test gets its own TempRoot directory for settings
 * and downloads. The tests cover three paths: checking, where the newest stable release that is
 * not ignored is offered; a download whose SHA256 matches, which is then installed and marked
 * ready to restart; and a mismatched hash, which is refused.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using AstroHybrid.App.Services;

namespace AstroHybrid.Tests;

public class UpdateTests
{
    /// <summary>Answers the release list and the package download in place of the network.</summary>
    private sealed class ReleaseServer : HttpMessageHandler
    {
        public string Releases = "[]";
        public byte[] Package = Array.Empty<byte>();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Any path ending in "/releases" gets the JSON list, and every other request gets the
            // package bytes. The asset URL only needs to not end that way.
            HttpContent content = request.RequestUri.AbsolutePath.EndsWith("/releases")
                ? new StringContent(Releases) : new ByteArrayContent(Package);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
        }
    }

    /// <summary>
    /// Builds one release JSON object by concatenation. For example, tag "v9.1.0" yields asset
    /// "AstroHybrid-v9.1.0.zip". The size is always 1000, whatever the real package length.
    /// </summary>
    private static string Release(string tag, bool prerelease) =>
        "{\"tag_name\":\"" + tag + "\",\"name\":\"Release " + tag + "\",\"body\":\"notes\",\"prerelease\":" + (prerelease ? "true" : "false") +
        ",\"published_at\":\"2026-12-01T10:00:00Z\",\"assets\":[{\"name\":\"AstroHybrid-" + tag + ".zip\",\"size\":1000," +
        "\"browser_download_url\":\"https://downloads.example/AstroHybrid-" + tag + ".zip\"}]}";

    private static byte[] LauncherPackage()
    {
        using var stream = new MemoryStream();
        // leaveOpen is true so disposing the archive can write the zip directory into the
        // still-open stream. ToArray runs after this block, so the bytes form a complete archive.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            using (var writer = new StreamWriter(zip.CreateEntry("AstroHybrid-v9/AstroHybrid.exe").Open())) writer.Write("launcher");
            using (var writer = new StreamWriter(zip.CreateEntry("AstroHybrid-v9/Build/RunHybrid/kyty_gpu.dll").Open())) writer.Write("renderer");
        }
        return stream.ToArray();
    }

    [Fact]
    public async Task A_newer_release_is_downloaded_verified_and_made_ready_to_restart()
    {
        using var root = new TempRoot();
        var server = new ReleaseServer
        {
            Releases = "[" + Release("v99.0.0", true) + "," + Release("v9.1.0", false) + "," + Release("v0.1.0", false) + "]",
            Package = LauncherPackage(),
        };
        var service = new UpdateService(root.Path, new SettingsManager(root.Path), new HttpClient(server));

        var state = await service.CheckForUpdatesAsync(true);

        Assert.Null(state.ErrorMessage);
        Assert.True(state.UpdateAvailable);
        Assert.Equal("9.1.0", state.LatestUpdate.Version);
        Assert.Equal("Release v9.1.0", state.LatestUpdate.ReleaseName);
        // A fresh SettingsManager reads from disk, proving the check saved LastUpdateCheck.
        Assert.NotNull(new SettingsManager(root.Path).Load().LastUpdateCheck);

        // The release JSON carries no digest, so the test supplies the package's real hash for
        // verification to pass.
        state.LatestUpdate.Sha256 = Convert.ToHexString(SHA256.HashData(server.Package));
        UpdateState last = null;
        // Subscribing before the download makes last hold the state after install.
        service.StateChanged += changed => last = changed;
        Assert.True(await service.DownloadUpdateAsync(state.LatestUpdate));
        Assert.True(await service.InstallUpdateAsync(state.LatestUpdate));
        Assert.True(last.IsReadyToRestart);
        Assert.False(last.IsBusy);
        Assert.True(service.HasPendingUpdate);
    }

    [Fact]
    public async Task Older_prerelease_and_ignored_releases_are_not_offered()
    {
        using var root = new TempRoot();
        var server = new ReleaseServer { Releases = "[" + Release("v99.0.0", true) + "," + Release("v0.1.0", false) + "]" };
        var settings = new SettingsManager(root.Path);
        var service = new UpdateService(root.Path, settings, new HttpClient(server));

        var state = await service.CheckForUpdatesAsync(true);
        Assert.False(state.UpdateAvailable);
        Assert.Null(state.LatestUpdate);

        // Swaps the list on the same server, so the second check sees only the ignored version.
        server.Releases = "[" + Release("v9.1.0", false) + "]";
        service.IgnoreVersion("9.1.0");
        state = await service.CheckForUpdatesAsync(true);
        Assert.False(state.UpdateAvailable);
        Assert.Equal("9.1.0", state.IgnoredUpdate.Version);
        Assert.Equal("9.1.0", state.IgnoredVersion);
    }

    [Fact]
    public async Task A_download_whose_hash_differs_is_refused()
    {
        using var root = new TempRoot();
        var server = new ReleaseServer { Releases = "[" + Release("v9.1.0", false) + "]", Package = LauncherPackage() };
        var service = new UpdateService(root.Path, new SettingsManager(root.Path), new HttpClient(server));
        var update = (await service.CheckForUpdatesAsync(true)).LatestUpdate;
        update.Sha256 = new string('0', 64);
        UpdateState last = null;
        service.StateChanged += changed => last = changed;

        Assert.False(await service.DownloadUpdateAsync(update));
        Assert.Contains("SHA256", last.ErrorMessage);
        // A refused download must clear IsBusy so the state is not left stuck.
        Assert.False(last.IsBusy);
    }
}
