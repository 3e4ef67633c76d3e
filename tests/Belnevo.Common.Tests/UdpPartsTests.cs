/*
 * Exercises the UDP direct-path pieces: parsing of the key:session[:ip:port] candidate string,
 * private-address detection, session-bound punch packets, port spraying, packet sealing, the JSON
 * bootstrap messages, the secret-strength check and relay key pinning. Each test feeds fixed
 * inputs and asserts the exact accepted or refused result, so the asserted values double as the
 * format contract.
 */
using System.Net;
using System.Security;
using Belnevo.Common;

namespace Belnevo.Common.Tests;

public class UdpPartsTests
{
    /// <summary>
    /// 64 hex digits decode to the 32-byte key and 32 hex digits to the 16-byte session id asserted
    /// below.
    /// </summary>
    static readonly string KeyHex = new('a', 64), SidHex = new('b', 32);

    [Fact]
    public void TryExtractCandidatesReadsKeySessionAndOnlyAPrivateLan()
    {
        Assert.True(DirectPath.TryExtractCandidates($"{KeyHex}:{SidHex}", out var key, out var sid, out var lan));
        Assert.Equal(32, key.Length);
        Assert.Equal(16, sid.Length);
        // Without a third part no LAN endpoint is returned.
        Assert.Null(lan);
        Assert.True(DirectPath.TryExtractCandidates($"{KeyHex}:{SidHex}:192.168.1.5:4000", out _, out _, out lan));
        Assert.Equal(new IPEndPoint(IPAddress.Parse("192.168.1.5"), 4000), lan);
        Assert.True(DirectPath.TryExtractCandidates($"{KeyHex}:{SidHex}:8.8.8.8:4000", out _, out _, out lan));
        Assert.Null(lan);
        // A trailing part that is not ip:port makes the whole string fail rather than being
        // ignored.
        Assert.False(DirectPath.TryExtractCandidates($"{KeyHex}:{SidHex}:x", out _, out _, out _));
        // Replacing the last two hex digits with 'zz' makes key decoding fail, and the key output
        // is then an empty array, not null.
        Assert.False(DirectPath.TryExtractCandidates($"{KeyHex[..62]}zz:{SidHex}", out key, out _, out _));
        Assert.Empty(key);
    }

    [Fact]
    public void IsPrivateRanges()
    {
        foreach (var ip in new[] { "10.0.0.1", "172.16.0.1", "172.31.255.255", "192.168.0.1" })
            Assert.True(DirectPath.IsPrivate(IPAddress.Parse(ip)));
        foreach (var ip in new[] { "172.15.0.1", "172.32.0.1", "192.169.0.1", "11.0.0.1", "::1" })
            Assert.False(DirectPath.IsPrivate(IPAddress.Parse(ip)));
    }

    [Fact]
    public void PunchPacketsSprayPortsAndMac()
    {
        byte[] sid = new byte[16], other = new byte[16];
        other[0] = 1;
        // Hello and HelloAck for the same session are both recognised, and the out flag tells them
        // apart.
        Assert.True(DirectPath.IsAnyPunch(DirectPath.Hello(sid), sid, out var ack) && !ack);
        Assert.True(DirectPath.IsAnyPunch(DirectPath.HelloAck(sid), sid, out ack) && ack);
        // A packet whose session id differs in one byte is refused.
        Assert.False(DirectPath.IsAnyPunch(DirectPath.Hello(other), sid, out _));
        // One extra trailing byte makes an otherwise valid Hello fail, so the length is checked
        // exactly.
        Assert.False(DirectPath.IsHello([.. DirectPath.Hello(sid), 0], sid));

        var ip = IPAddress.Loopback;
        // Spray targets are ports around the observed one, never the observed port itself and
        // never above 65535; near the top only these five remain.
        Assert.Equal([65535, 65533, 65532, 65531, 65530], DirectPath.SymmetricSprayPorts(new IPEndPoint(ip, 65534)).Select(e => e.Port));
        // At port 1 the list holds only the eight ports above it.
        Assert.Equal([2, 3, 4, 5, 6, 7, 8, 9], DirectPath.SymmetricSprayPorts(new IPEndPoint(ip, 1)).Select(e => e.Port));
        // Away from the range ends the list has 12 entries.
        Assert.Equal(12, DirectPath.SymmetricSprayPorts(new IPEndPoint(ip, 5000)).Length);

        var mac = DirectPath.Mac("sır", "123456789", 7);
        // The result is 64 uppercase hex digits and changes when only the last argument goes from
        // 7 to 8.
        Assert.Matches("^[0-9A-F]{64}$", mac);
        Assert.NotEqual(mac, DirectPath.Mac("sır", "123456789", 8));
    }

    [Fact]
    public void SealedPacketOpensOnlyWithSamePairTypeAndSeq()
    {
        var key = UdpAead.NewKey();
        // Seals a payload under pair 5, type TData and sequence 9; TryOpen is given neither the
        // session id nor the following 1.
        var sealed_ = UdpAead.Seal(key, UdpAead.NewSessionId(), 5, UdpRelayWire.TData, 9, 1, "merhaba"u8);
        Assert.True(UdpAead.TryOpen(key, 5, UdpRelayWire.TData, 9, sealed_, out var plain));
        Assert.Equal("merhaba"u8.ToArray(), plain);
        // Changing any one of pair, type, sequence or key makes opening fail, so each of them must
        // match for the packet to open.
        Assert.False(UdpAead.TryOpen(key, 6, UdpRelayWire.TData, 9, sealed_, out _));
        Assert.False(UdpAead.TryOpen(key, 5, UdpRelayWire.TAck, 9, sealed_, out _));
        Assert.False(UdpAead.TryOpen(key, 5, UdpRelayWire.TData, 10, sealed_, out _));
        Assert.False(UdpAead.TryOpen(UdpAead.NewKey(), 5, UdpRelayWire.TData, 9, sealed_, out _));
    }

    [Fact]
    public void BootstrapJsonSealAndSecretStrength()
    {
        var json = UdpBootstrap.Serialize(new CtrlMsg
        {
            Op = "auth", Role = "host", Id = "1", Ek = "e", Nonce = "n", Wrap = "w", Proof = "p", Next = "x",
            RequestId = "r", Pair = 3, N = 4,
        });
        // Fields come out in camelCase in this fixed order.
        Assert.Equal("""{"op":"auth","role":"host","id":"1","ek":"e","nonce":"n","wrap":"w","proof":"p","next":"x","requestId":"r","pair":3,"n":4}""", json);
        // Unset fields are left out entirely.
        Assert.Equal("""{"op":"ping"}""", UdpBootstrap.Serialize(new CtrlMsg { Op = "ping" }));
        Assert.True(UdpBootstrap.TryParse(json, out var msg) && msg.Pair == 3 && msg.RequestId == "r");
        // A message without op is refused, as is malformed JSON.
        Assert.False(UdpBootstrap.TryParse("""{"id":"1"}""", out _));
        Assert.False(UdpBootstrap.TryParse("{", out _));

        var key = new byte[32]; var nonce = new byte[16];
        var packed = UdpBootstrap.Seal(key, nonce, "sır", "wrap");
        Assert.True(UdpBootstrap.TryOpen(key, nonce, packed, "wrap", out var plain) && plain == "sır");
        // The label passed last must match on open, so the same packet fails under another label.
        Assert.False(UdpBootstrap.TryOpen(key, nonce, packed, "tcp-wrap", out _));

        // Sixteen characters with many distinct symbols pass.
        Assert.True(UdpBootstrap.IsStrong("K7x!mQ2#vL9@pR4$"));
        Assert.False(UdpBootstrap.IsStrong("K7x!mQ2#vL9@pR4"));      // 15 karakter
        Assert.False(UdpBootstrap.IsStrong("ababababcdcdcdcd"));     // 4 farklı karakter
        // Sixteen spaces also fail.
        Assert.False(UdpBootstrap.IsStrong("                "));
    }

    [Fact]
    public void RelayPinFirstUseThenRefusesAChangedKey()
    {
        using var _ = new BelnevoDataScope();
        // First use pins the key for the host and port; the next call passes because surrounding
        // whitespace and case in the host and the case of the hex key are normalised.
        UdpRelayPin.Require(" Relay.Test ", 7000, "AB12", null);
        UdpRelayPin.Require("relay.test", 7000, "ab12", null);
        // A different key for the pinned host then throws SecurityException.
        Assert.Throws<SecurityException>(() => UdpRelayPin.Require("relay.test", 7000, "CD34", null));

        var file = UdpRelayPin.PathForStore();
        // Snapshot of the pin store, to show that calls given an expected pin leave it untouched.
        var before = File.ReadAllText(file);
        UdpRelayPin.Require("other.test", 1, "EF56", "ef56");
        // With an expected pin supplied, a key that does not match it throws even for a host never
        // pinned before.
        Assert.Throws<SecurityException>(() => UdpRelayPin.Require("other.test", 1, "EF56", "0000"));
        Assert.Equal(before, File.ReadAllText(file));
    }
}
