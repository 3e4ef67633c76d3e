// Stand-in for the relay server (not part of this repository): starts RelayServer on TCP and UDP.
// Settings: --listen/BELNEVO_RELAY_LISTEN (127.0.0.1), --port/BELNEVO_RELAY_PORT (RelayDefaults.Port),
// --key/BELNEVO_RELAY_KEY (static P-256 key file, default relay-key.pem beside the program).
using System.Net;
using Belnevo.Common;
using Belnevo.RelayStub;

string Opt(string name, string env, string def)
{
    var i = Array.IndexOf(args, "--" + name);
    if (i >= 0 && i + 1 < args.Length) return args[i + 1];
    return Environment.GetEnvironmentVariable(env) is { Length: > 0 } v ? v : def;
}

using var relay = new RelayServer(IPAddress.Parse(Opt("listen", "BELNEVO_RELAY_LISTEN", "127.0.0.1")),
    int.Parse(Opt("port", "BELNEVO_RELAY_PORT", RelayDefaults.Port.ToString())),
    Opt("key", "BELNEVO_RELAY_KEY", Path.Combine(AppContext.BaseDirectory, "relay-key.pem")));
relay.Start();
Console.WriteLine($"Relay stand-in {relay.EndPoint} üzerinde dinliyor (TCP+UDP)");
Console.WriteLine("Relay açık anahtarı: " + relay.PublicKeyHex);
await Task.Delay(Timeout.Infinite);
