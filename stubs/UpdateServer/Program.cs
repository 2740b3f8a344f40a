// Stand-in for the launcher's update host, which can't be reached here. It listens on 127.0.0.1
// as an HTTP proxy, takes each CONNECT tunnel as the host itself over TLS (certificate in
// stubs/certs) and publishes one package, given by its arguments, the way the launcher expects.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace UpdateServer;

internal static class Program
{
    private static async Task Main(string[] args)
    {
        var host = new UpdateHost(args[0], args[1], args.Length > 2 ? int.Parse(args[2]) : 3128);
        Console.WriteLine($"Servidor de actualizaciones (sustituto) en 127.0.0.1:{host.Port}, versión {host.Version}");
        await host.RunAsync();
    }
}

internal sealed class UpdateHost
{
    private const string ManifestPath = "/myaac/latest-client-sin-bot.php";
    private readonly TcpListener _listener;
    private readonly X509Certificate2 _certificate = X509Certificate2.CreateFromPemFile(
        Path.Combine(AppContext.BaseDirectory, "cert.pem"), Path.Combine(AppContext.BaseDirectory, "key.pem"));

    internal UpdateHost(string packagePath, string version, int port)
    {
        PackagePath = packagePath;
        Version = version;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
    }

    internal string PackagePath { get; set; }
    internal string Version { get; set; }
    internal int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    private string PackageAddressPath => $"/downloads/galnoza-client-{Version}-sin-bot.zip";

    internal async Task RunAsync()
    {
        while (true)
        {
            var client = await _listener.AcceptTcpClientAsync();
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        try
        {
            var network = client.GetStream();
            await ReadHeadAsync(network);
            await network.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
            await using var tls = new SslStream(network);
            await tls.AuthenticateAsServerAsync(_certificate);
            var path = (await ReadHeadAsync(tls)).Split(' ')[1];
            var status = path == ManifestPath ? await SendManifestAsync(tls)
                : path == PackageAddressPath ? await SendPackageAsync(tls)
                : await SendAsync(tls, "404 Not Found", 0);
            Console.WriteLine($"GET {path} -> {status}");
        }
        catch (Exception error)
        {
            Console.WriteLine($"Conexión fallida: {error.Message}");
        }
    }

    /// <summary>Reads a request head up to its blank line and returns the request line.</summary>
    private static async Task<string> ReadHeadAsync(Stream stream)
    {
        var head = new StringBuilder();
        var one = new byte[1];
        // Byte by byte, so nothing past the head (the TLS handshake after CONNECT) is consumed.
        while (head.Length < 4 || head.ToString(head.Length - 4, 4) != "\r\n\r\n")
        {
            if (await stream.ReadAsync(one) == 0)
                throw new EndOfStreamException("La conexión se cerró antes de la petición.");
            head.Append((char)one[0]);
        }
        var text = head.ToString();
        return text[..text.IndexOf('\r')];
    }

    private async Task<string> SendManifestAsync(Stream stream)
    {
        await using var file = File.OpenRead(PackagePath);
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version = Version,
            package = "https://updates.example" + PackageAddressPath,
            sha256 = Convert.ToHexString(await SHA256.HashDataAsync(file)),
            size = file.Length
        });
        var status = await SendAsync(stream, "200 OK", manifest.Length, "application/json");
        await stream.WriteAsync(manifest);
        return status;
    }

    private async Task<string> SendPackageAsync(Stream stream)
    {
        await using var file = File.OpenRead(PackagePath);
        var status = await SendAsync(stream, "200 OK", file.Length, "application/zip");
        await file.CopyToAsync(stream);
        return status;
    }

    private static async Task<string> SendAsync(Stream stream, string status, long length,
        string type = "text/plain")
    {
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status}\r\nContent-Type: {type}\r\nContent-Length: {length}\r\nConnection: close\r\n\r\n"));
        return status;
    }
}
