/*
 * Pins a relay's public key to its host and port the first time it is seen, stores the pins as a
 * JSON map, and rejects any later connection whose key differs. When the caller already has an
 * expected key, that key is compared directly and the store is not touched. Otherwise Require
 * reads the whole map, adds or checks the entry, and writes the map back, all while holding one
 * lock.
 */
using System.Globalization;
using System.Security;
using System.Text.Json;

namespace Belnevo.Common;

/// <summary>İlk karşılaşmada sabitlenen relay anahtarı (TOFU). Değişirse bağlantı kesilir.</summary>
public static class UdpRelayPin
{
    /// <summary>
    /// Serializes the read-modify-write in Require among threads of this process. It does not
    /// coordinate separate processes that share the same file.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// The BELNEVO_DATA environment variable, when set and non-empty, replaces the per-user
    /// application data folder as the store location.
    /// </summary>
    public static string PathForStore()
    {
        var dataDir = Environment.GetEnvironmentVariable("BELNEVO_DATA");
        var baseDir = string.IsNullOrEmpty(dataDir)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Belnevo")
            : dataDir;
        return Path.Combine(baseDir, "relay-udp-pin.json");
    }

    /// <param name="expectedHex">Önceden verilen anahtar; boşsa TOFU.</param>
    public static void Require(string host, int port, string publicHex, string? expectedHex)
    {
        // A caller-supplied key takes precedence: it is compared directly, and the stored pins are
        // neither read nor updated.
        if (!string.IsNullOrEmpty(expectedHex))
        {
            if (!HostPinStore.PinEquals(expectedHex, publicHex))
                throw new SecurityException("Relay anahtarı uyuşmuyor.");
            return;
        }
        // Host case and surrounding whitespace are normalized, so " Relay.Host " on port 443 and
        // "relay.host" on port 443 share the entry "relay.host:443".
        var key = host.Trim().ToLowerInvariant() + ":" + port.ToString(CultureInfo.InvariantCulture);
        lock (Gate)
        {
            var pins = Load();
            // A missing or empty stored value counts as first contact, so the presented key is
            // recorded and accepted.
            if (!pins.TryGetValue(key, out var saved) || string.IsNullOrEmpty(saved))
            {
                pins[key] = publicHex;
                Save(pins);
                return;
            }
            // A mismatch throws while the lock is still held, so the stored pin is left unchanged.
            if (!HostPinStore.PinEquals(saved, publicHex))
                throw new SecurityException("Relay anahtarı değişti. Bağlantı kapatıldı.");
        }
    }

    private static Dictionary<string, string> Load()
    {
        var path = PathForStore();
        // No file means no pins yet. The ordinal comparer matches keys exactly, which relies on
        // the lowercasing done in Require.
        if (!File.Exists(path))
            return new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            var d = JsonSerializer.Deserialize(File.ReadAllText(path), UdpJsonContext.Default.DictionaryStringString);
            if (d is null)
                throw new SecurityException("Relay pin dosyası bozuk.");
            return d;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            throw new SecurityException("Relay pin dosyası bozuk veya okunamıyor.", e);
        }
    }

    private static void Save(Dictionary<string, string> pins)
    {
        var path = PathForStore();
        var dir = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(dir))
            throw new SecurityException("Relay pin yolu geçersiz.");
        Directory.CreateDirectory(dir);
        // The JSON goes to a sibling temp file first and then replaces or becomes the real file,
        // so a partly written file never takes the place of existing pins.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(pins, UdpJsonContext.Default.DictionaryStringString));
        if (File.Exists(path))
            File.Replace(tmp, path, null);
        else
            File.Move(tmp, path);
    }
}
