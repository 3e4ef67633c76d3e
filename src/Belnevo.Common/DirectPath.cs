/*
 * Helpers for a direct UDP path between peers. They pick this machine's private LAN IPv4 address
 * to advertise and parse the key, session id and optional LAN endpoint from a colon-separated
 * string. They also build and recognize the two punch packets tied to a session id, and list
 * nearby ports to try against a symmetric NAT. Both the locally chosen LAN address and any LAN
 * endpoint parsed from a peer pass the same RFC1918 check. Socket tuning and the counter MAC stand
 * apart from these steps.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Belnevo.Common;

// Doğrudan UDP yol yardımcıları: ağ adaptörleri ve UDP soketi.
public static class DirectPath {
    // Varsayılan ağ geçidi olan fiziksel arayüzleri öne alarak bu makinenin
    // özel (RFC1918) IPv4 adresini seçer; sanal adaptörler geri plana itilir.
    public static (string ip, int port)? PrivateLan(int port)
    {
        // An invalid port returns null before any adapter is enumerated.
        if (port < 1 || port > 65535) return null;
        string? best = null;
        int bestScore = int.MinValue;
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()) {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback
                or NetworkInterfaceType.Tunnel) continue;
            var props = nic.GetIPProperties();
            int score = 0;
            if (props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork
                    && !System.Net.IPAddress.Any.Equals(g.Address))) score += 100;
            if (nic.NetworkInterfaceType is NetworkInterfaceType.Ethernet
                or NetworkInterfaceType.Wireless80211) score += 20;
            foreach (var v in VirtualKeywords)
                if (nic.Name.Contains(v, StringComparison.OrdinalIgnoreCase)
                    || nic.Description.Contains(v, StringComparison.OrdinalIgnoreCase)) { score -= 50; break; }
            // Only the first private IPv4 address of each adapter is considered, and it replaces
            // the best only on a strictly higher score, so earlier adapters win ties.
            foreach (var ip in props.UnicastAddresses) {
                if (ip.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                if (!IsPrivate(ip.Address)) continue;
                if (score <= bestScore) break;
                bestScore = score; best = ip.Address.ToString(); break;
            }
        }
        // Null when no up, non-loopback, non-tunnel adapter has a private IPv4 address.
        return best is null ? null : (best, port);
    }

    private static readonly string[] VirtualKeywords = [
        "vEthernet", "WSL", "Hyper-V", "VirtualBox", "VMware",
        "Docker", "TAP-", "Tailscale", "ZeroTier", "WireGuard", "VPN"];

    // RFC1918: 10/8, 172.16/12, 192.168/16.
    public static bool IsPrivate(System.Net.IPAddress ip) {
        var b = ip.GetAddressBytes();
        // IPv6 addresses yield 16 bytes and are never private here.
        if (b.Length != 4) return false;
        if (b[0] == 10) return true;
        if (b[0] == 192 && b[1] == 168) return true;
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
        return false;
    }

    // Windows'ta ICMP ulaşılamaz yanıtlarının UDP soketinde bağlantı
    // sıfırlama hatasına dönüşmesini kapatır ve soket tamponlarını büyütür.
    public static void DisableUdpConnReset(UdpClient sock) {
        // Both steps swallow their failures, so on other systems only the buffer sizes are set and
        // nothing is thrown.
        if (OperatingSystem.IsWindows()) {
            try {
                const long SIO_UDP_CONNRESET = -1744830452;
                sock.Client.IOControl((System.Net.Sockets.IOControlCode)SIO_UDP_CONNRESET,
                    new byte[] { 0, 0, 0, 0 }, null);
            } catch {
                // İşletim sistemi bu ioctl'i desteklemiyorsa atla.
            }
        }
        // Gönderme ve alma tamponları 1 MB.
        try {
            sock.Client.SendBufferSize = 1 << 20;
            sock.Client.ReceiveBufferSize = 1 << 20;
        } catch {
            // Tampon ayarlanamazsa varsayılanla devam et.
        }
    }

    /// <summary>
    /// The layout is the 4-byte tag followed by the session id, exactly what HasTag checks.
    /// </summary>
    private static byte[] BuildTag(ReadOnlySpan<byte> tag4, ReadOnlySpan<byte> sessionId)
    {
        var buf = new byte[4 + sessionId.Length];
        tag4.CopyTo(buf);
        sessionId.CopyTo(buf.AsSpan(4));
        return buf;
    }

    /// <summary>
    /// The length must be exactly 4 plus the session id, so a packet with extra or missing bytes is
    /// not a punch packet.
    /// </summary>
    private static bool HasTag(ReadOnlySpan<byte> packet, ReadOnlySpan<byte> tag4, ReadOnlySpan<byte> sessionId)
        => packet.Length == 4 + sessionId.Length
            && packet[..4].SequenceEqual(tag4)
            && packet[4..].SequenceEqual(sessionId);

    // Delik açma paketleri: 4 baytlık etiket + oturum kimliği.
    public static byte[] Hello(ReadOnlySpan<byte> sessionId) => BuildTag("ALFX"u8, sessionId);
    public static bool IsHello(ReadOnlySpan<byte> packet, ReadOnlySpan<byte> sessionId)
        => HasTag(packet, "ALFX"u8, sessionId);
    public static byte[] HelloAck(ReadOnlySpan<byte> sessionId) => BuildTag("ALOK"u8, sessionId);
    public static bool IsHelloAck(ReadOnlySpan<byte> packet, ReadOnlySpan<byte> sessionId)
        => HasTag(packet, "ALOK"u8, sessionId);

    /// <summary>
    /// The two tags differ, so checking the ack first only decides which value isAck takes.
    /// </summary>
    public static bool IsAnyPunch(ReadOnlySpan<byte> packet, ReadOnlySpan<byte> sessionId, out bool isAck)
    {
        if (IsHelloAck(packet, sessionId)) { isAck = true; return true; }
        if (IsHello(packet, sessionId)) { isAck = false; return true; }
        isAck = false;
        return false;
    }

    // Yalnız geçerli porta sahip özel (RFC1918) IPv4 uç noktasını kabul eder.
    public static System.Net.IPEndPoint? ParsePrivateEndpoint(string ip, int port)
    {
        if (port < 1 || port > 65535 || string.IsNullOrWhiteSpace(ip)) return null;
        // Surrounding whitespace is trimmed; IPv6 and public addresses give null.
        if (!System.Net.IPAddress.TryParse(ip.Trim(), out var addr)) return null;
        if (addr.AddressFamily != AddressFamily.InterNetwork) return null;
        if (!IsPrivate(addr)) return null;
        return new System.Net.IPEndPoint(addr, port);
    }

    // Biçim: hexkey:hexsession[:lanip:lanport] (anahtar 64, oturum 32 onaltılık karakter).
    public static bool TryExtractCandidates(
        string plainMat,
        out byte[] key,
        out byte[] sid,
        out System.Net.IPEndPoint? lanEp)
    {
        key = [];
        sid = [];
        lanEp = null;
        if (string.IsNullOrEmpty(plainMat)) return false;
        var parts = plainMat.Split(':');
        // Because the string is split on ':', an IPv6 LAN address adds parts and the whole string
        // is rejected.
        if (parts.Length is not (2 or 4)) return false;
        if (parts[0].Length != 64 || parts[1].Length != 32) return false;
        try {
            // 64 hex characters decode to a 32-byte key and 32 to a 16-byte session id; non-hex
            // characters throw FormatException and both outputs are reset.
            key = Convert.FromHexString(parts[0]);
            sid = Convert.FromHexString(parts[1]);
        } catch (FormatException) {
            key = [];
            sid = [];
            return false;
        }
        // A LAN part with a non-numeric or out-of-range port or a public address leaves lanEp
        // null, but the key and session still make the result true.
        if (parts.Length == 4 && int.TryParse(parts[3], out var lp)) {
            lanEp = ParsePrivateEndpoint(parts[2], lp);
        }
        return true;
    }

    // Simetrik NAT için gözlemlenen portun komşu portlarına yönelik hedefler;
    // geçersiz port aralığına düşenler atlanır.
    public static System.Net.IPEndPoint[] SymmetricSprayPorts(System.Net.IPEndPoint observed)
    {
        var list = new List<System.Net.IPEndPoint>(SymmetricPortDeltas.Length);
        foreach (var delta in SymmetricPortDeltas) {
            // With observed port 65534 the result is 65535, 65533, 65532, 65531, 65530 in that
            // order; the other seven deltas exceed 65535 and are skipped.
            var p = observed.Port + delta;
            if (p < 1 || p > 65535) continue;
            list.Add(new System.Net.IPEndPoint(observed.Address, p));
        }
        return list.ToArray();
    }

    /// <summary>
    /// The result keeps this order, so the closest ports come first, with each upward pair before
    /// its downward one.
    /// </summary>
    private static readonly int[] SymmetricPortDeltas =
        [1, 2, 3, 4, -1, -2, 5, 6, -3, -4, 7, 8];

    // Sır ile "id|sayaç" üzerinde HMAC-SHA256, onaltılık metin olarak.
    public static string Mac(string secret, string id, long counter)
    {
        // The message is the id, a pipe and the counter in decimal, so id "abc" with counter 7
        // hashes "abc|7"; the output is 64 uppercase hex characters.
        return Convert.ToHexString(HMACSHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(secret),
            System.Text.Encoding.UTF8.GetBytes(id + "|" + counter)));
    }
}
