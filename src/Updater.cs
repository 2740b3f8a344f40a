/*
 * Fetches a JSON manifest from a fixed update host and downloads the game client package it names.
 * The download is checked against the manifest's size and SHA-256, extracted into a staging
 * folder, and swapped into place with directory moves. GetLatestAsync produces the ClientManifest
 * that InstallAsync consumes, and InstallAsync relies on ExtractSafely to reject unsafe archive
 * paths and bot modules. A version file in the install root records the installed version, which
 * ReadInstalledVersion reads back only while the executable is also present.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ObleTo;

internal static class Updater
{
    private const string ManifestUrl = "https://updates.example/myaac/latest-client-sin-bot.php";
    /// <summary>
    /// Redirects are not followed, so a 3xx response fails at EnsureSuccessStatusCode. There is no
    /// client-wide timeout: each call limits its time through its own cancellation token.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = System.Threading.Timeout.InfiniteTimeSpan
    };

    /// <summary>
    /// The trailing separator is trimmed so that paths combined from this root are built from a
    /// consistent base.
    /// </summary>
    internal static string InstallRoot => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
    internal static string ClientDirectory => Path.Combine(InstallRoot, "Cliente");
    internal static string GameExecutable => Path.Combine(ClientDirectory, "otclient.exe");
    private static string VersionFile => Path.Combine(InstallRoot, "client-version.json");

    /// <summary>
    /// Returns null if the executable or the version file is missing, or if the JSON cannot be
    /// parsed or has no string "version"; the catch swallows every parse or lookup error.
    /// </summary>
    internal static string? ReadInstalledVersion()
    {
        if (!File.Exists(GameExecutable) || !File.Exists(VersionFile))
            return null;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(VersionFile));
            return document.RootElement.GetProperty("version").GetString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Throws InvalidDataException when a field fails validation. A missing JSON property surfaces
    /// as a KeyNotFoundException from GetProperty.
    /// </summary>
    internal static async Task<ClientManifest> GetLatestAsync()
    {
        // The 20-second limit covers both the headers and the body read.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var response = await Http.GetAsync(ManifestUrl, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        // This cap applies only when the server sends a Content-Length header.
        if (response.Content.Headers.ContentLength is > 65536)
            throw new InvalidDataException("Respuesta de versión demasiado grande.");
        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: timeout.Token);
        var root = document.RootElement;
        var version = root.GetProperty("version").GetString() ?? "";
        var package = root.GetProperty("package").GetString() ?? "";
        var sha256 = root.GetProperty("sha256").GetString() ?? "";
        var size = root.GetProperty("size").GetInt64();
        // For example, "1.2.3" passes, while "1.2" or "v1.2.3" is rejected.
        if (!Regex.IsMatch(version, @"^\d+\.\d+\.\d+$"))
            throw new InvalidDataException("Versión publicada inválida.");
        // The package must be HTTPS on the same host, with a path shaped like
        // "/downloads/galnoza-client-...-sin-bot.zip".
        if (!Uri.TryCreate(package, UriKind.Absolute, out var packageUri) ||
            packageUri.Scheme != Uri.UriSchemeHttps ||
            packageUri.Host != "updates.example" ||
            !packageUri.AbsolutePath.StartsWith("/downloads/galnoza-client-", StringComparison.Ordinal) ||
            !packageUri.AbsolutePath.EndsWith("-sin-bot.zip", StringComparison.Ordinal))
            throw new InvalidDataException("La dirección del cliente sin bot es inválida.");
        // Size must fall between 1,000,000 and 4,000,000,000 bytes, and the hash must be 64 hex
        // characters. The hash is lowercased for storage and comparison.
        if (size is < 1000000 or > 4000000000L || !Regex.IsMatch(sha256, "^[a-fA-F0-9]{64}$"))
            throw new InvalidDataException("La información de descarga está incompleta.");
        return new ClientManifest(version, packageUri, size, sha256.ToLowerInvariant());
    }

    internal static async Task InstallAsync(ClientManifest manifest, IProgress<UpdateProgress> progress,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(InstallRoot);
        // A fresh id gives every run its own temporary names, and FileMode.CreateNew fails if a
        // download file with that name already exists.
        var id = Guid.NewGuid().ToString("N");
        var downloadFile = Path.Combine(InstallRoot, ".cliente-descarga-" + id + ".zip");
        var staging = Path.Combine(InstallRoot, ".cliente-nuevo-" + id);
        var oldClient = Path.Combine(InstallRoot, ".cliente-anterior-" + id);
        // These two flags tell the finally block what to clean up and what to keep.
        var oldMoved = false;
        var installed = false;
        try
        {
            progress.Report(new UpdateProgress("Descargando el cliente sin bot...", 0));
            using (var response = await Http.GetAsync(manifest.Package, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                // A Content-Length that disagrees with the manifest is rejected before any body is
                // read.
                if (response.Content.Headers.ContentLength is long expected && expected != manifest.Size)
                    throw new InvalidDataException("El tamaño de la descarga no coincide con la versión publicada.");
                await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var output = new FileStream(downloadFile, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 1 << 20, true);
                var buffer = new byte[1 << 20];
                long received = 0;
                int bytes;
                while ((bytes = await input.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, bytes), cancellationToken);
                    received += bytes;
                    // For example, 52,428,800 bytes received out of 104,857,600 reports "50 de 100
                    // MB" at 50%. Math.Min holds the percentage at 100 if extra bytes arrive
                    // before the final size check.
                    progress.Report(new UpdateProgress($"Descargando: {received / (1024 * 1024):N0} de {manifest.Size / (1024 * 1024):N0} MB",
                        (int)Math.Min(100, received * 100 / manifest.Size)));
                }
                // This check catches both truncated and oversized bodies.
                if (received != manifest.Size)
                    throw new InvalidDataException("La descarga quedó incompleta.");
            }

            progress.Report(new UpdateProgress("Verificando integridad del paquete..."));
            await using (var file = File.OpenRead(downloadFile))
            {
                // ToHexString returns uppercase hex, which is why the comparison ignores case.
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(file, cancellationToken));
                if (!hash.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("El archivo descargado no pasó la verificación SHA-256.");
            }

            progress.Report(new UpdateProgress("Extrayendo el cliente...", 0));
            // Extraction is synchronous, so it runs on the thread pool to keep the caller free.
            await Task.Run(() => ExtractSafely(downloadFile, staging, progress, cancellationToken), cancellationToken);
            if (!File.Exists(Path.Combine(staging, "otclient.exe")))
                throw new InvalidDataException("El paquete no contiene el ejecutable del cliente.");

            // This is the last cancellation check before the directory swap. The version file is
            // then written with CancellationToken.None, so a finished swap still gets recorded.
            cancellationToken.ThrowIfCancellationRequested();
            progress.Report(new UpdateProgress($"Instalando la versión {manifest.Version}..."));
            if (Directory.Exists(ClientDirectory))
            {
                // The current client is moved aside rather than deleted, so it can be restored if
                // the next move fails.
                Directory.Move(ClientDirectory, oldClient);
                oldMoved = true;
            }
            try
            {
                Directory.Move(staging, ClientDirectory);
                installed = true;
            }
            catch
            {
                // Rollback happens only if the old client was moved and nothing now occupies the
                // client path.
                if (oldMoved && !Directory.Exists(ClientDirectory))
                    Directory.Move(oldClient, ClientDirectory);
                oldMoved = false;
                throw;
            }
            var metadata = JsonSerializer.Serialize(new
            {
                version = manifest.Version,
                sha256 = manifest.Sha256,
                installedUtc = DateTimeOffset.UtcNow
            });
            await File.WriteAllTextAsync(VersionFile, metadata, CancellationToken.None);
            progress.Report(new UpdateProgress("Cliente sin bot listo para jugar.", 100));
        }
        finally
        {
            // The download file is always removed. Staging is removed unless it became the client
            // folder, and the old client is removed only after a successful swap; if the rollback
            // itself fails, the old copy remains under its ".cliente-anterior-" name.
            TryDeleteFile(downloadFile);
            if (!installed)
                TryDeleteDirectory(staging);
            if (installed && oldMoved)
                TryDeleteDirectory(oldClient);
        }
    }

    private static void ExtractSafely(string zipPath, string staging, IProgress<UpdateProgress> progress,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(staging);
        // The trailing separator stops a sibling folder that shares the staging name as a prefix
        // from passing the containment check.
        var stagingPrefix = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
        using var archive = ZipFile.OpenRead(zipPath);
        // Entry count and total uncompressed length, both taken from the archive headers, are
        // checked before anything is written.
        if (archive.Entries.Count > 100000 || archive.Entries.Sum(e => e.Length) > 8_000_000_000L)
            throw new InvalidDataException("El paquete del cliente supera el tamaño permitido.");
        for (var index = 0; index < archive.Entries.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = archive.Entries[index];
            var relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
            // Colons rule out drive-qualified paths, and a leading separator rules out rooted
            // ones. Any path naming a bot module fails the whole package.
            if (relative.Contains(':') || relative.StartsWith(Path.DirectorySeparatorChar) ||
                relative.Contains("game_bot", StringComparison.OrdinalIgnoreCase) ||
                relative.Contains("cavebot", StringComparison.OrdinalIgnoreCase) ||
                relative.Contains("targetbot", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("El paquete contiene una ruta inválida o un módulo de bot.");
            var destination = Path.GetFullPath(Path.Combine(staging, relative));
            // After GetFullPath normalizes ".." segments, anything outside staging is rejected.
            if (!destination.StartsWith(stagingPrefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("El paquete contiene una ruta fuera del directorio del cliente.");
            // An empty Name means the entry's full name ends in a separator, so it is a directory
            // entry.
            if (entry.Name.Length == 0)
            {
                Directory.CreateDirectory(destination);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // ExtractToFile is called without overwrite, so a duplicated entry name throws.
                entry.ExtractToFile(destination);
            }
            // Progress is reported every 64 entries and on the last one. For example, with 1000
            // entries, index 0 reports 1/1000 at 0%, and index 999 reports 1000/1000 at 100%.
            if (index % 64 == 0 || index == archive.Entries.Count - 1)
                progress.Report(new UpdateProgress($"Extrayendo archivos: {index + 1:N0} / {archive.Entries.Count:N0}",
                    (index + 1) * 100 / archive.Entries.Count));
        }
    }

    internal static void LaunchGame()
    {
        if (!File.Exists(GameExecutable))
            throw new FileNotFoundException("Todavía no está instalado el cliente sin bot.");
        // The working directory is the client folder, so relative paths the client opens resolve
        // there.
        Process.Start(new ProcessStartInfo(GameExecutable)
        {
            WorkingDirectory = ClientDirectory,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Cleanup is best-effort, and errors here are swallowed so they never hide the original
    /// exception.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
    }
}
