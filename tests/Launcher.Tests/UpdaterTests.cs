/*
 * Integration tests that drive Updater against an UpdateHost running in the test process, reached
 * through a loopback proxy set as HttpClient's default. A test publishes a release by setting the
 * host's version and package path, then calls GetLatestAsync or InstallAsync and checks the
 * install folder. Packages are fresh zips holding the test's otclient.exe and a million random
 * bytes. xUnit makes a new instance per test, so Dispose clears the client folder, the version
 * file and that test's packages after each one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using UpdateServer;
using Xunit;

// The tests share the install folder beside the test binaries.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObleTo.Tests;

public sealed class UpdaterTests : IDisposable
{
    // Updater's HttpClient takes its proxy on its first request, so one stand-in serves every test.
    private static readonly UpdateHost Host = StartHost();
    private static readonly string VersionFile = Path.Combine(Updater.InstallRoot, "client-version.json");
    private readonly DirectoryInfo _packages = Directory.CreateTempSubdirectory("paquetes-");

    private static UpdateHost StartHost()
    {
        // The empty path and version are replaced by PublishAsync before any request, and port 0
        // takes a free port, which Port then reports.
        var host = new UpdateHost("", "", 0);
        // Every HttpClient on the default proxy now sends its CONNECT tunnels to this host,
        // whatever server name they ask for.
        HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{host.Port}");
        _ = host.RunAsync();
        return host;
    }

    public void Dispose()
    {
        if (Directory.Exists(Updater.ClientDirectory))
            Directory.Delete(Updater.ClientDirectory, true);
        File.Delete(VersionFile);
        _packages.Delete(true);
    }

    [Fact]
    public void ReadInstalledVersion_needs_the_executable_and_a_well_formed_version_file()
    {
        // Walks the rules in order: no version file gives null, and a version file without the
        // executable still gives null. Both together give the version. Truncated JSON gives null
        // rather than throwing, and a deleted file gives null again.
        Assert.Null(Updater.ReadInstalledVersion());
        File.WriteAllText(VersionFile, """{"version":"1.2.3"}""");
        Assert.Null(Updater.ReadInstalledVersion());
        Directory.CreateDirectory(Updater.ClientDirectory);
        File.WriteAllText(Updater.GameExecutable, "");
        Assert.Equal("1.2.3", Updater.ReadInstalledVersion());
        File.WriteAllText(VersionFile, "{\"version\":");
        Assert.Null(Updater.ReadInstalledVersion());
        File.Delete(VersionFile);
        Assert.Null(Updater.ReadInstalledVersion());
    }

    [Fact]
    public async Task GetLatestAsync_returns_what_the_host_publishes()
    {
        var package = MakePackage();
        // The host sends the hash in uppercase hex, so expecting lowercase here makes the test
        // require GetLatestAsync to lowercase it.
        var expected = new ClientManifest("1.2.3", new Uri("https://updates.example/downloads/galnoza-client-1.2.3-sin-bot.zip"),
            new FileInfo(package).Length, Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(package))));
        Assert.Equal(expected, await PublishAsync("1.2.3", package));
    }

    [Fact]
    public async Task GetLatestAsync_refuses_a_malformed_version_and_a_too_small_package()
    {
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => PublishAsync("1.0", MakePackage()));
        Assert.Equal("Versión publicada inválida.", error.Message);
        var small = Path.Combine(_packages.FullName, "pequeño.zip");
        // 999,999 bytes with a well-formed version must still be refused as too small.
        File.WriteAllBytes(small, new byte[999_999]);
        error = await Assert.ThrowsAsync<InvalidDataException>(() => PublishAsync("1.0.0", small));
        Assert.Equal("La información de descarga está incompleta.", error.Message);
    }

    [Fact]
    public async Task InstallAsync_installs_and_then_replaces_the_client()
    {
        var progress = await InstallAsync("1.0.0", MakePackage());
        Assert.True(File.Exists(Updater.GameExecutable));
        Assert.Equal("1.0.0", Updater.ReadInstalledVersion());
        Assert.Equal(100, progress[^1].Percent);
        Assert.Empty(Directory.GetFileSystemEntries(Updater.InstallRoot, ".cliente-*"));

        // The second package has nuevo.bin instead of datos.bin, so the file list shows that the
        // old folder was replaced rather than merged.
        await InstallAsync("1.0.1", MakePackage(filler: "nuevo.bin"));
        Assert.Equal("1.0.1", Updater.ReadInstalledVersion());
        // Sorted, so the check does not depend on enumeration order.
        Assert.Equal(["nuevo.bin", "otclient.exe"], Directory.GetFiles(Updater.ClientDirectory).Select(Path.GetFileName).Order());
        Assert.Empty(Directory.GetFileSystemEntries(Updater.InstallRoot, ".cliente-*"));
    }

    [Fact]
    public async Task InstallAsync_refuses_bad_packages_and_keeps_the_installed_client()
    {
        await InstallAsync("1.0.0", MakePackage());
        // A valid 1.0.1 manifest, altered below by with-expressions so that its size or hash no
        // longer matches the file the host serves.
        var published = await PublishAsync("1.0.1", MakePackage());
        // Refused in turn: an entry under modules/game_bot, a path leaving the client folder, a
        // package without otclient.exe, a size one byte too large, and a mismatching hash.
        var refused = new Func<Task>[]
        {
            () => InstallAsync("1.0.1", MakePackage(filler: "modules/game_bot/bot.lua")),
            () => InstallAsync("1.0.1", MakePackage(filler: "../fuera.bin")),
            () => InstallAsync("1.0.1", MakePackage(withClient: false)),
            () => Updater.InstallAsync(published with { Size = published.Size + 1 }, new Recorder(), CancellationToken.None),
            () => Updater.InstallAsync(published with { Sha256 = new string('0', 64) }, new Recorder(), CancellationToken.None)
        };
        foreach (var install in refused)
        {
            await Assert.ThrowsAsync<InvalidDataException>(install);
            Assert.Equal("1.0.0", Updater.ReadInstalledVersion());
            Assert.Empty(Directory.GetFileSystemEntries(Updater.InstallRoot, ".cliente-*"));
        }
        // Nothing from the ../fuera.bin entry may have been written into the install root.
        Assert.False(File.Exists(Path.Combine(Updater.InstallRoot, "fuera.bin")));
    }

    [Fact]
    public void LaunchGame_without_a_client_throws_FileNotFoundException() =>
        Assert.Throws<FileNotFoundException>(Updater.LaunchGame);

    [Fact]
    public async Task LaunchGame_starts_the_installed_client_in_its_folder()
    {
        await InstallAsync("1.0.0", MakePackage());
        Updater.LaunchGame();
        var started = Path.Combine(Updater.ClientDirectory, "started.txt");
        // Polls every 100 ms, at most 100 times (about ten seconds), for started.txt, which the
        // test expects the launched client to write in the client folder.
        for (var wait = 0; wait < 100 && !File.Exists(started); wait++)
            await Task.Delay(100);
        Assert.True(File.Exists(started));
    }

    /// <summary>The stand-in client, which keeps its run bit in the zip, and 1,000,000 random bytes.</summary>
    private string MakePackage(bool withClient = true, string filler = "datos.bin")
    {
        var path = Path.Combine(_packages.FullName, Guid.NewGuid().ToString("N") + ".zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        if (withClient)
            zip.CreateEntryFromFile(Path.Combine(AppContext.BaseDirectory, "otclient.exe"), "otclient.exe");
        // Uncompressed, so every package holds the full 1,000,000 random bytes, more than the
        // 999,999-byte package that is refused as too small.
        using (var stream = zip.CreateEntry(filler, CompressionLevel.NoCompression).Open())
            stream.Write(RandomNumberGenerator.GetBytes(1_000_000));
        return path;
    }

    private static Task<ClientManifest> PublishAsync(string version, string package)
    {
        // The host's settings are shared by all tests, which the assembly attribute runs one at a
        // time.
        Host.Version = version;
        Host.PackagePath = package;
        return Updater.GetLatestAsync();
    }

    private static async Task<List<UpdateProgress>> InstallAsync(string version, string package)
    {
        var progress = new Recorder();
        await Updater.InstallAsync(await PublishAsync(version, package), progress, CancellationToken.None);
        return progress;
    }

    /// <summary>Keeps reports in order; Progress&lt;T&gt; would post them to the thread pool.</summary>
    private sealed class Recorder : List<UpdateProgress>, IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value) => Add(value);
    }
}
