/*
 * Tests password authentication and certificate pinning over loopback TLS. Run starts a host task
 * that accepts one TCP client, wraps it with the shared self-signed certificate and runs the host
 * function. The test side connects, wraps as a TLS client pinned to a fingerprint and runs the
 * viewer function. HostCheck plays the host's challenge, proof check and answer with MsgIO
 * framing, while Viewer uses AuthClient.Authenticate. A viewer-side exception is captured and
 * returned so tests can assert on its type and message.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Belnevo.Common;

namespace Belnevo.Common.Tests;

public class AuthTests
{
    /// <summary>
    /// One certificate is shared by every test, and its fingerprint is the default pin in Run.
    /// </summary>
    static readonly X509Certificate2 Cert = TlsSupport.CreateSelfSigned();

    // Loopback TCP üzerinde TLS: host tarafı serve'ü çalıştırır, viewer tarafı bağlanır.
    static async Task<(T host, Exception? viewer)> Run<T>(Func<Stream, T> serve, Func<SslStream, Task> view,
        string? pin = null)
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var host = Task.Run(async () =>
        {
            using var c = await l.AcceptTcpClientAsync();
            await using var ssl = await TlsSupport.WrapServerAsync(c.GetStream(), Cert);
            return serve(ssl);
        });
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)l.LocalEndpoint).Port);
        Exception? err = null;
        try
        {
            // With the default pin the TLS handshake matches; passing another certificate's
            // fingerprint makes WrapClientAsync fail instead.
            await using var ssl = await TlsSupport.WrapClientAsync(client.GetStream(), pin ?? AuthCrypto.Fingerprint(Cert));
            await view(ssl);
        }
        catch (Exception e) { err = e; client.Close(); }
        // If the viewer already failed, a host exception is dropped and default is returned with
        // the viewer's error. If the viewer succeeded, a host exception propagates and fails the
        // test.
        try { return (await host, err); }
        catch when (err is not null) { return (default!, err); }
        finally { l.Stop(); }
    }

    // Parola kontrolü: meydan okuma, kanıt, sonuç. Dönüş: çağıranın etiketi ya da null.
    static string? HostCheck(Stream s, string password)
    {
        var w = new MessageWriter(s);
        var salt = AuthCrypto.NewSalt();
        // A fresh salt and MinIterations derive the stored verifier, and the challenge carries
        // nonce, salt and iterations so the client can derive the matching proof.
        var verifier = AuthCrypto.DeriveVerifier(password, salt, AuthCrypto.MinIterations);
        var nonce = AuthCrypto.NewNonce();
        w.Send(Msg.AuthChallenge, AuthCrypto.EncodeChallenge(nonce, salt, AuthCrypto.MinIterations));
        Assert.Equal((int)Msg.AuthReq, MsgIO.Read(s, out var req));
        Assert.True(AuthCrypto.DecodeAuthReq(req, out var proof, out var name, out var id));
        // Verify is given the verifier, this connection's nonce and the certificate's public key
        // info along with the client's proof.
        if (!AuthCrypto.Verify(verifier, nonce, AuthCrypto.PublicKeyInfo(Cert), proof))
        {
            // The refusal text goes as a BinaryWriter string; the wrong-password test expects the
            // viewer's IOException to carry exactly this message.
            w.Send(Msg.AuthFail, MsgIO.Enc(b => b.Write("Parola yanlış")));
            return null;
        }
        w.Send(Msg.AuthOk, []);
        return AuthCrypto.FormatCallerLabel(name, id);
    }

    static Func<SslStream, Task> Viewer(string password) => ssl =>
    {
        AuthClient.Authenticate(ssl, new MessageWriter(ssl), password, ssl.RemoteCertificate!, "Name", "123-456-789");
        return Task.CompletedTask;
    };

    [Fact]
    public async Task RightPasswordPassesAndHostSeesCallerLabel()
    {
        var (label, err) = await Run(s => HostCheck(s, "doğru-parola"), Viewer("doğru-parola"));
        Assert.Null(err);
        // The label is built from name "Name" and ID "123-456-789" and comes out as "Name (123 456
        // 789)".
        Assert.Equal("Name (123 456 789)", label);
        // Bir boşluk sınırı aşmasın: 31 harf + boşluk + "bcd" en çok MaxCallerNameChars kalır.
        Assert.Equal(new string('a', 31), AuthCrypto.FormatCallerLabel(new string('a', 31) + " bcd", null));
    }

    [Fact]
    public async Task WrongPasswordAndBusyEndInIOException()
    {
        var (label, err) = await Run(s => HostCheck(s, "doğru-parola"), Viewer("yanlış"));
        Assert.Null(label);
        Assert.Equal("Parola yanlış", Assert.IsType<IOException>(err).Message);

        (_, err) = await Run(s => { new MessageWriter(s).Send(Msg.Busy, []); return 0; }, Viewer("doğru-parola"));
        Assert.Equal("Sunucu meşgul", Assert.IsType<IOException>(err).Message);
    }

    [Fact]
    public async Task PinnedFingerprintConnectsAndAnotherFails()
    {
        // Neither side sends anything, so only the TLS handshake and pin are tested: the right
        // fingerprint gives no error and another certificate's gives AuthenticationException.
        var (_, err) = await Run(_ => 0, _ => Task.CompletedTask);
        Assert.Null(err);
        var other = AuthCrypto.Fingerprint(TlsSupport.CreateSelfSigned());
        (_, err) = await Run(_ => 0, _ => Task.CompletedTask, other);
        Assert.IsType<System.Security.Authentication.AuthenticationException>(err);
    }
}
