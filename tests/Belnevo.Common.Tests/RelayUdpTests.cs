/*
 * RelayFixture starts one RelayServer on a free loopback port, keeping its key files in a
 * temporary folder that Dispose deletes. RelayCollection shares that relay with every class in the
 * "relay" collection. The UDP tests drive UdpRelayClient through host registration, viewer pairing
 * through the host's RingHandler, two-way data over ReliableUdpStream, busy and not-found answers,
 * and secret rotation.
 */
using System.Net;
using System.Security.Cryptography;
using Belnevo.RelayStub;

namespace Belnevo.Common.Tests;

/// Relay stand-in'i boş bir loopback portunda; relay testleri tek koleksiyonda sırayla koşar.
public sealed class RelayFixture : IDisposable
{
    public const string Host = "127.0.0.1";
    public static readonly TimeSpan Limit = TimeSpan.FromSeconds(30);
    readonly string _keys = Directory.CreateTempSubdirectory("belnevo-relay").FullName;
    public readonly RelayServer Relay;
    /// <summary>
    /// RelayServer loads relay.pem when it exists and otherwise writes a new key to it.
    /// </summary>
    public RelayFixture() => Relay = Start(0, "relay.pem");
    public int Port => Relay.EndPoint.Port;

    public RelayServer Start(int port, string keyFile)
    {
        var r = new RelayServer(IPAddress.Loopback, port, Path.Combine(_keys, keyFile));
        r.Start();
        return r;
    }

    /// <summary>
    /// IDs are random nine-digit numbers from 100 000 000 to 999 999 999, so tests sharing the
    /// relay rarely pick the same one.
    /// </summary>
    public static string NewId() => RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
    /// <summary>
    /// 16 random bytes give a 32-character hex secret.
    /// </summary>
    public static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    public void Dispose()
    {
        Relay.Dispose();
        Directory.Delete(_keys, true);
    }
}

[CollectionDefinition("relay")]
public sealed class RelayCollection : ICollectionFixture<RelayFixture> { }

[Collection("relay")]
public class RelayUdpTests(RelayFixture fx)
{
    /// Viewer ID ile bağlanır; host'un RingHandler'ı oturumu açar. (viewer, host) akışlarını verir.
    async Task<(ReliableUdpStream Viewer, ReliableUdpStream Host)> Pair(UdpRelayClient host, string id)
    {
        // The viewer's stream comes back from the connect call, but the host's stream only arrives
        // inside RingHandler; the TaskCompletionSource carries that result or its exception back
        // here.
        var opened = new TaskCompletionSource<ReliableUdpStream>();
        // The handler is set before the viewer connects so the ring it triggers is not missed.
        host.RingHandler = async pair =>
        {
            try { opened.SetResult(await host.OpenSessionAsync(pair, "host", default)); }
            catch (Exception e) { opened.SetException(e); }
        };
        var viewer = await UdpRelayClient.ConnectViewerThroughRelayAsync(RelayFixture.Host, fx.Port, id, null, default);
        return (viewer, await opened.Task.WaitAsync(RelayFixture.Limit));
    }

    [Fact]
    public async Task HostAndViewerMove200KbEachWayInOrderThenSecondViewerIsBusy()
    {
        using var _ = new BelnevoDataScope();
        var id = RelayFixture.NewId();
        using var host = await UdpRelayClient.StartHostModeAsync(RelayFixture.Host, fx.Port, id, RelayFixture.NewSecret(), null, default);
        var (viewer, hostSide) = await Pair(host, id);
        using (viewer)
        using (hostSide)
        {
            var toViewer = RandomNumberGenerator.GetBytes(200_000);
            var toHost = RandomNumberGenerator.GetBytes(200_000);
            // Both directions are written at the same time before anything is read, so 200 000
            // bytes each way are in flight together.
            await Task.WhenAll(hostSide.WriteAsync(toViewer).AsTask(), viewer.WriteAsync(toHost).AsTask());
            var atViewer = new byte[toViewer.Length];
            var atHost = new byte[toHost.Length];
            await Task.WhenAll(viewer.ReadExactlyAsync(atViewer).AsTask(), hostSide.ReadExactlyAsync(atHost).AsTask())
                .WaitAsync(RelayFixture.Limit);
            Assert.Equal(toViewer, atViewer);
            Assert.Equal(toHost, atHost);

            // The pair is still in use, well within the relay's 20 s PairIdleMs, so a second
            // viewer for the same ID gets busy.
            var busy = await Assert.ThrowsAsync<IOException>(() =>
                UdpRelayClient.ConnectViewerThroughRelayAsync(RelayFixture.Host, fx.Port, id, null, default));
            Assert.StartsWith("Host şu anda meşgul", busy.Message);
        }
    }

    [Fact]
    public async Task UnknownIdIsNotFoundAndWeakSecretFailsBeforeAnyNetworkWork()
    {
        using var _ = new BelnevoDataScope();
        // No host registered under a fresh ID, so the relay answers notfound.
        var missing = await Assert.ThrowsAsync<IOException>(() =>
            UdpRelayClient.ConnectViewerThroughRelayAsync(RelayFixture.Host, fx.Port, RelayFixture.NewId(), null, default));
        Assert.StartsWith("ID bulunamadı", missing.Message);

        // Host adı null: çözümlemeye geçilseydi ArgumentNullException gelirdi.
        var weak = await Assert.ThrowsAsync<IOException>(() =>
            UdpRelayClient.StartHostModeAsync(null!, fx.Port, RelayFixture.NewId(), "aaaabbbbccccdddd", null, default));
        Assert.Equal("cihaz sırrı yetersiz", weak.Message);
    }

    [Fact]
    public async Task RotatedSecretReplacesOldOneAndNewControlSessionStillRings()
    {
        using var _ = new BelnevoDataScope();
        var (id, old, next) = (RelayFixture.NewId(), RelayFixture.NewSecret(), RelayFixture.NewSecret());
        using var host = await UdpRelayClient.StartHostModeAsync(RelayFixture.Host, fx.Port, id, old, null, default);
        // Rotation goes over the sealed control session, and the relay then moves the host to a
        // new control session; pairing afterwards shows the ring still reaches the host.
        await host.RotateSecretAsync(next, default);
        var (viewer, hostSide) = await Pair(host, id);
        viewer.Dispose();
        hostSide.Dispose();

        // The relay now holds only next, so registering with old is rejected, while registering
        // with next below replaces the running host's entry.
        var refused = await Assert.ThrowsAsync<IOException>(() =>
            UdpRelayClient.StartHostModeAsync(RelayFixture.Host, fx.Port, id, old, null, default));
        Assert.Equal("relay UDP: kayıt reddedildi", refused.Message);
        using var again = await UdpRelayClient.StartHostModeAsync(RelayFixture.Host, fx.Port, id, next, null, default);
    }
}
