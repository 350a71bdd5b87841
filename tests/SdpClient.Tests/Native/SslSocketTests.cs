/*
 * Tests the TLS socket against an in-process SslStream echo server, checking the server
 * certificate against a given CA PEM. It also covers plain TCP connect failures on refusal and on
 * timeout, and the native pack and unpack shims round-tripping data.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Ssl;
using Shared.Ssl.Exceptions;

namespace SdpClient.Tests.Native;

public class SslSocketTests
{
    /// <summary>
    /// Listens on an ephemeral loopback port and stops listening after accepting one client. It
    /// answers the first TLS read with "echo:" plus the received text, then waits on one more read
    /// until the client goes away. IO and authentication errors are swallowed because a refused
    /// handshake ends the session that way.
    /// </summary>
    private static (int Port, Task Server) StartEchoServer(X509Certificate2 certificate)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var server = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            listener.Stop();
            using var ssl = new SslStream(client.GetStream());
            try
            {
                await ssl.AuthenticateAsServerAsync(certificate);
                var buffer = new byte[64];
                var count = await ssl.ReadAsync(buffer);
                await ssl.WriteAsync(Encoding.ASCII.GetBytes("echo:" + Encoding.ASCII.GetString(buffer, 0, count)));
                await ssl.ReadAsync(buffer);
            }
            catch (Exception e) when (e is IOException or System.Security.Authentication.AuthenticationException)
            {
            }
        });
        return (((IPEndPoint)listener.LocalEndpoint).Port, server);
    }

    [Fact]
    public void BytesTravelEachWayOverTlsCheckedAgainstTheCa()
    {
        // The CA's PEM is handed to SslSocket as the trust root, and the localhost server
        // certificate is issued by that CA.
        var ca = TestCertificates.CreateCa("Test CA");
        var (port, server) = StartEchoServer(TestCertificates.Issue(ca, "localhost"));

        using (var socket = new SslSocket(new Uri($"https://127.0.0.1:{port}"), ca.ExportCertificatePem(), null, timeout: 5, debugName: "test"))
        {
            socket.Connect();
            socket.Send(Encoding.ASCII.GetBytes("ping"));
            Assert.Equal("echo:ping", Encoding.ASCII.GetString(socket.Read()));
        }
        server.Wait(5000);
    }

    [Fact]
    public void ServerNotSignedByTheCaIsRefused()
    {
        var (port, server) = StartEchoServer(TestCertificates.Issue(TestCertificates.CreateCa("Other CA"), "localhost"));

        using var socket = new SslSocket(new Uri($"https://127.0.0.1:{port}"), TestCertificates.CreateCa("Test CA").ExportCertificatePem(), null, timeout: 5, debugName: "test");
        var error = Assert.Throws<CertificateInvalidException>(() => socket.Connect());
        // Both CAs are freshly made, so the server's chain cannot reach the "Test CA" PEM, and the
        // error has to report that through its CA flag.
        Assert.True(error.CA);
        server.Wait(5000);
    }

    [Fact]
    public void PlainConnectFailsWhenRefusedOrNotAnsweredInTime()
    {
        Assert.Throws<IOException>(() => TestPorts.Connect(TestPorts.Free(), "refused"));

        var listener = new TcpListener(IPAddress.Loopback, 0);
        // With a backlog of zero and one connection already queued, the next connect is expected
        // to go unanswered. The 1-second timeout must then raise IOException well inside the
        // 5-second wait.
        listener.Start(0);
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        using var queued = TestPorts.Connect(port, "queued");
        using var unanswered = new SocketCommunication(new Uri($"tcp://127.0.0.1:{port}"), 1, "unanswered");
        Assert.True(Task.Run(() => Assert.Throws<IOException>(() => unanswered.Connect())).Wait(5000));
        listener.Stop();
    }

    [Fact]
    public void PackAndUnpackRoundTripWithZlib()
    {
        var input = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("compressible text ", 50)));
        var packed = new byte[input.Length + 64];
        // Packs into the buffer starting at offset 4, and 50 repeats of the same phrase have to
        // shrink to at most half the input length.
        var packedLength = SslWrapper.shim_pack(2, input, input.Length, packed, 4, packed.Length - 4);
        Assert.InRange(packedLength, 1, input.Length / 2);

        var unpacked = new byte[input.Length];
        Assert.Equal(input.Length, SslWrapper.shim_unpack(2, packed, 4, packedLength, unpacked, unpacked.Length));
        Assert.Equal(input, unpacked);
        // Unpacking bytes that were never packed must return a negative result rather than data.
        Assert.True(SslWrapper.shim_unpack(2, input, 0, input.Length, unpacked, unpacked.Length) < 0);
    }
}
