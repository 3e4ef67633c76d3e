// Belnevo.Common example: a host and a viewer in one process, paired through a relay (for example
// the stand-in in stubs/relay). The viewer passes TLS and the password check, then sends a chat line
// that the host prints.
// Usage: dotnet run --project examples/RelayChat -- [relayHost] [relayPort]
using System.Net.Security;
using System.Security.Cryptography;
using Belnevo.Common;

var relayHost = args.Length > 0 ? args[0] : "127.0.0.1";
var relayPort = args.Length > 1 ? int.Parse(args[1]) : RelayDefaults.Port;
var id = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
const string password = "örnek-parola";
using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
var ct = cts.Token;

// Host: relay'e kendi ID'siyle kaydolur; ring gelince oturumu açar.
using var host = await UdpRelayClient.StartHostModeAsync(relayHost, relayPort, id, secret,
    m => Console.WriteLine("host: " + m), ct);
Console.WriteLine("host: ID " + IdFormat.Pretty(id));
var session = new TaskCompletionSource<Stream>();
host.RingHandler = async pair =>
{
    try { session.SetResult(await host.OpenSessionAsync(pair, "host", ct)); }
    catch (Exception e) { session.SetException(e); }
};
var cert = TlsSupport.HostCertificate;
var fails = new FailLock();
var hostSide = Task.Run(async () =>
{
    // TLS, ardından parola sınaması: nonce, tuz ve PBKDF2 doğrulayıcısı, kanıt sertifikaya bağlı.
    using var tls = await TlsSupport.WrapServerAsync(await session.Task, cert, ct);
    var w = new MessageWriter(tls);
    var (salt, nonce) = (AuthCrypto.NewSalt(), AuthCrypto.NewNonce());
    var verifier = AuthCrypto.DeriveVerifier(password, salt, AuthCrypto.Iterations);
    w.Send(Msg.AuthChallenge, AuthCrypto.EncodeChallenge(nonce, salt, AuthCrypto.Iterations));
    var now = Environment.TickCount64;
    if (MsgIO.Read(tls, out var req) != (int)Msg.AuthReq || !fails.Allowed(now)
        || !AuthCrypto.DecodeAuthReq(req, out var proof, out var name, out var callerId)
        || !AuthCrypto.Verify(verifier, nonce, AuthCrypto.PublicKeyInfo(cert), proof))
    {
        fails.Fail(now);
        w.Send(Msg.AuthFail, MsgIO.Enc(b => b.Write("parola yanlış")));
        return;
    }
    fails.Success();
    w.Send(Msg.AuthOk, []);
    if (MsgIO.Read(tls, out var chat) == (int)Msg.Chat)
        Console.WriteLine($"host: {AuthCrypto.FormatCallerLabel(name, callerId)} yazdı: {MsgIO.Dec(chat).ReadString()}");
});

// Viewer: yalnız ID ile bağlanır, host sertifikasının parmak izini sabitler, parolayı kanıtlar.
using var stream = await UdpRelayClient.ConnectViewerThroughRelayAsync(relayHost, relayPort, id,
    m => Console.WriteLine("viewer: " + m), ct);
using var ssl = new SslStream(stream);
await ssl.AuthenticateAsClientAsync(TlsSupport.ClientOptions(AuthCrypto.Fingerprint(cert)), ct);
var vw = new MessageWriter(ssl);
await Task.Run(() => AuthClient.Authenticate(ssl, vw, password, ssl.RemoteCertificate!, "Örnek Viewer", "987654321"), ct);
Console.WriteLine("viewer: parola kabul edildi");
vw.Send(Msg.Chat, MsgIO.Enc(b => b.Write("Merhaba, relay üzerinden!")));
await hostSide.WaitAsync(ct);
