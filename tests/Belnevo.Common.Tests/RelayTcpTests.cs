/*
 * Runs TcpRelayAuth against the shared RelayServer on loopback: registering, rotating a secret,
 * opening a host connection, and keeping the relay's key across restarts. Each test draws a fresh
 * random ID and secret, so tests on the one relay do not see each other's registrations. The
 * "relay" collection runs these tests one at a time together with RelayUdpTests.
 */
using System.Net;
using System.Net.Sockets;
using System.Security;

namespace Belnevo.Common.Tests;

[Collection("relay")]
public class RelayTcpTests(RelayFixture fx)
{
    static async Task<NetworkStream> Connect(int port)
    {
        var c = new TcpClient();
        await c.ConnectAsync(IPAddress.Loopback, port);
        return c.GetStream();
    }

    static async Task<byte[]> Register(int port, string id, string secret)
    {
        using var s = await Connect(port);
        return await TcpRelayAuth.RegisterAsync(s, RelayFixture.Host, port, id, secret, null, 0, default);
    }

    [Fact]
    public async Task RegisterReturnsSessionKeyAndRefusesAnotherSecretForTheId()
    {
        using var _ = new BelnevoDataScope();
        var (id, secret) = (RelayFixture.NewId(), RelayFixture.NewSecret());
        // The first registration stores the secret; the second passes because RelayServer compares
        // it with the stored one, and each returns a 32-byte key.
        Assert.Equal(32, (await Register(fx.Port, id, secret)).Length);
        Assert.Equal(32, (await Register(fx.Port, id, secret)).Length);
        // A different secret for a known ID makes the relay answer NO, which the client reports
        // with this message.
        var e = await Assert.ThrowsAsync<IOException>(() => Register(fx.Port, id, RelayFixture.NewSecret()));
        Assert.Equal("relay kaydı reddetti", e.Message);
    }

    [Fact]
    public async Task RotateThenOnlyTheNewSecretRegisters()
    {
        using var _ = new BelnevoDataScope();
        var (id, old, next) = (RelayFixture.NewId(), RelayFixture.NewSecret(), RelayFixture.NewSecret());
        await Register(fx.Port, id, old);
        using (var s = await Connect(fx.Port))
            await TcpRelayAuth.RotateAsync(s, RelayFixture.Host, fx.Port, id, old, next, default);
        await Register(fx.Port, id, next);
        await Assert.ThrowsAsync<IOException>(() => Register(fx.Port, id, old));
    }

    [Fact]
    public async Task OpenHostStaysOpenWithTheSecretAndIsClosedWithAWrongOne()
    {
        using var _ = new BelnevoDataScope();
        var (id, secret) = (RelayFixture.NewId(), RelayFixture.NewSecret());
        await Register(fx.Port, id, secret);
        using (var good = await Connect(fx.Port))
        {
            await TcpRelayAuth.OpenHostAsync(good, RelayFixture.Host, fx.Port, id, secret, default);
            // With the right secret the relay keeps reading until the host closes, so a pending
            // one-byte read is still open after 300 ms.
            var read = good.ReadAsync(new byte[1]).AsTask();
            await Task.Delay(300);
            Assert.False(read.IsCompleted);
        }
        using var bad = await Connect(fx.Port);
        // A wrong secret does not make OpenHostAsync throw; the relay ends the connection without
        // answering, so the read returns 0.
        await TcpRelayAuth.OpenHostAsync(bad, RelayFixture.Host, fx.Port, id, RelayFixture.NewSecret(), default);
        Assert.Equal(0, await bad.ReadAsync(new byte[1]).AsTask().WaitAsync(RelayFixture.Limit));
    }

    [Fact]
    public async Task RestartKeepsThePinnedKeyAndAChangedKeyIsRefused()
    {
        using var _ = new BelnevoDataScope();
        var (id, secret) = (RelayFixture.NewId(), RelayFixture.NewSecret());
        int port;
        // Port 0 picks a free port. The first relay is disposed before the restart so the same
        // port can be bound again with the same key file.
        using (var first = fx.Start(0, "a.pem"))
        {
            port = first.EndPoint.Port;
            await Register(port, id, secret);
        }
        using (fx.Start(port, "a.pem"))
            await Register(port, id, secret);
        // A new key file means a new relay key, so registering against the restarted relay throws
        // SecurityException instead of an IOException.
        using (fx.Start(port, "b.pem"))
            await Assert.ThrowsAsync<SecurityException>(() => Register(port, id, secret));
    }
}
