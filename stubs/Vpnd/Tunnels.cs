// Stand-in for the gateway end of the proxy (Lite) client's tunnels, written from the client's callers (VpnProxySite,
// ProxyVpnDevice): TLS on 127.0.0.1 at each gateway host:port of the controller's sites (<controller data>/gateways.json),
// with a server certificate of the controller's CA. Control packets are [250, subtype, lenHi, lenLo, payload]; the gateway
// sends READY, the site's routes and a PING, answers PING with PONG, and carries the control channel (JSON-RPC 2.0, answered
// by Gateway.cs) in subtype 7 packets [compression (0 | 2 = zlib), data], fragmented (subtype 8) when longer than a packet.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Debug;

namespace Vpnd;

public class Tunnels
{
    private const byte Ctrl = 250, Ready = 0, Ping = 2, Pong = 3, Routes = 5, JsonRpc = 7, Fragment = 8;
    private const int MaxPayload = 65535, MaxFragmentData = MaxPayload - 6;
    private readonly List<(Gateway Gateway, SslStream Stream)> _open = new();
    private readonly X509Certificate2 _certificate;
    private int _nextId;

    public Tunnels(string controllerData)
    {
        using (var ca = X509Certificate2.CreateFromPemFile(Path.Combine(controllerData, "ca.pem"), Path.Combine(controllerData, "ca.key")))
        {
            _certificate = Issue(ca);
        }

        using var gateways = JsonDocument.Parse(File.ReadAllText(Path.Combine(controllerData, "gateways.json")));
        foreach (var gateway in gateways.RootElement.EnumerateArray())
        {
            var host = gateway.GetProperty("host").GetString()!;
            var colon = host.LastIndexOf(':');
            if (colon < 0) continue;
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(host[(colon + 1)..]));
            listener.Start();
            Log.Info($"gateway '{gateway.GetProperty("gateway")}' of '{gateway.GetProperty("siteName")}' accepts tunnels on {host}");
            var site = gateway.Clone();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => ServeAsync(client, site));
                }
            });
        }
    }

    private static X509Certificate2 Issue(X509Certificate2 ca)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=gateway stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), RandomNumberGenerator.GetBytes(8));
        return X509CertificateLoader.LoadPkcs12(certificate.CopyWithPrivateKey(key).Export(X509ContentType.Pkcs12), null);
    }

    private async Task ServeAsync(TcpClient client, JsonElement site)
    {
        var gateway = new Gateway
        {
            SiteName = site.GetProperty("siteName").GetString(), SiteId = site.GetProperty("siteId").GetString(),
            ShortName = site.GetProperty("shortName").GetString(),
            GatewayId = site.GetProperty("gateway").GetString(), Host = site.GetProperty("host").GetString()
        };
        using var stream = new SslStream(client.GetStream());
        var entry = (gateway, stream);
        try
        {
            await stream.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = _certificate, ClientCertificateRequired = true, RemoteCertificateValidationCallback = (_, _, _, _) => true
            });
            Log.Info($"[{gateway.SiteName}] tunnel opened, client certificate '{stream.RemoteCertificate?.Subject}'");
            lock (_open) _open.Add(entry);
            Write(stream, Ready, []);
            Write(stream, Routes, RoutesPayload(site.GetProperty("routes")));
            Write(stream, Ping, []);
            var head = new byte[4];
            while (true)
            {
                await stream.ReadExactlyAsync(head);
                var payload = new byte[head[2] << 8 | head[3]];
                await stream.ReadExactlyAsync(payload);
                if (head[0] != Ctrl)
                {
                    Log.Warn($"[{gateway.SiteName}] packet type {head[0]} is not routed by this stand-in");
                    continue;
                }

                switch (head[1])
                {
                    case Ping:
                        Write(stream, Pong, payload);
                        break;
                    case Pong:
                        Log.Info($"[{gateway.SiteName}] PONG");
                        break;
                    case JsonRpc when payload.Length > 0:
                        JsonObject reply;
                        lock (gateway) reply = gateway.Handle(JsonDocument.Parse(Unpack(payload)).RootElement);
                        if (reply != null) Send(stream, reply);
                        break;
                    default:
                        Log.Debug($"[{gateway.SiteName}] control packet subtype {head[1]} ignored");
                        break;
                }
            }
        }
        catch (Exception e) when (e is IOException or EndOfStreamException or ObjectDisposedException or System.Security.Authentication.AuthenticationException or JsonException or InvalidDataException)
        {
            Log.Info($"[{gateway.SiteName}] tunnel closed: {e.Message}");
        }
        finally
        {
            lock (_open) _open.Remove(entry);
            client.Dispose();
        }
    }

    /// <summary>A stdin command for a site with an open tunnel (`drop <site>` closes it); false when no tunnel serves the site.</summary>
    public bool Command(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length < 2) return false;
        var siteEnd = Gateway.SiteEnd(words, site => Find(site).Gateway != null);
        if (siteEnd == 0) return false;
        var entry = Find(string.Join(' ', words[1..siteEnd]));
        if (words[0] == "drop")
        {
            Log.Info($"[{entry.Gateway.SiteName}] closing the tunnel");
            entry.Stream.Dispose();
            return true;
        }

        JsonObject message;
        lock (entry.Gateway) message = entry.Gateway.Command(words[0], words[siteEnd..], ref _nextId);
        if (message == null) Log.Warn($"bad command: '{line}' (see README.md)");
        else Send(entry.Stream, message);
        return true;
    }

    private (Gateway Gateway, SslStream Stream) Find(string site)
    {
        lock (_open) return _open.LastOrDefault(t => t.Gateway.SiteName == site || t.Gateway.SiteId == site || t.Gateway.ShortName == site);
    }

    private static byte[] RoutesPayload(JsonElement routes)
    {
        var payload = new List<byte> { 0 };
        foreach (var route in routes.EnumerateArray().Select(r => r.GetString()!.Split('/')))
        {
            payload.AddRange([4, byte.Parse(route[1])]);
            payload.AddRange(IPAddress.Parse(route[0]).GetAddressBytes());
        }

        return payload.ToArray();
    }

    private static byte[] Unpack(byte[] payload)
    {
        if (payload[0] == 0) return payload[1..];
        if (payload[0] != 2) throw new InvalidDataException($"compression {payload[0]}");
        using var zlib = new ZLibStream(new MemoryStream(payload, 1, payload.Length - 1), CompressionMode.Decompress);
        using var output = new MemoryStream();
        zlib.CopyTo(output);
        return output.ToArray();
    }

    private static void Send(SslStream stream, JsonObject message)
    {
        var json = Encoding.UTF8.GetBytes(message.ToJsonString());
        byte compression = 0;
        if (json.Length > 100)
        {
            using var packed = new MemoryStream();
            using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, true)) zlib.Write(json);
            json = packed.ToArray();
            compression = 2;
        }

        if (json.Length + 1 <= MaxPayload)
        {
            Write(stream, JsonRpc, [compression, .. json]);
            return;
        }

        for (var pos = 0; pos < json.Length;)
        {
            var length = Math.Min(MaxFragmentData, json.Length - pos);
            var header = new byte[6];
            header[0] = JsonRpc;
            header[1] = compression;
            BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(2), (uint)(json.Length - pos - length));
            Write(stream, Fragment, [.. header, .. json.AsSpan(pos, length)]);
            pos += length;
        }
    }

    private static void Write(SslStream stream, byte subtype, byte[] payload)
    {
        lock (stream) stream.Write([Ctrl, subtype, (byte)(payload.Length >> 8), (byte)payload.Length, .. payload]);
    }
}
