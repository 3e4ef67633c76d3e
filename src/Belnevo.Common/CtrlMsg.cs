/*
 * Holds one control message carried as a JSON line, with each property bound to a short JSON key.
 * UdpJsonContext serializes it with WhenWritingDefault, so null strings and zero Pair or N values
 * are left out on write and read back as null or 0.
 */
using System.Text.Json.Serialization;

namespace Belnevo.Common;

/// UDP denetim iletisi (JSON satırı).
public sealed class CtrlMsg
{
    [JsonPropertyName("op")] public string? Op { get; set; }
    [JsonPropertyName("role")] public string? Role { get; set; }
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("ek")] public string? Ek { get; set; }
    [JsonPropertyName("nonce")] public string? Nonce { get; set; }
    [JsonPropertyName("wrap")] public string? Wrap { get; set; }
    [JsonPropertyName("proof")] public string? Proof { get; set; }
    [JsonPropertyName("next")] public string? Next { get; set; }
    [JsonPropertyName("requestId")] public string? RequestId { get; set; }
    /// <summary>
    /// Pair and N are value types, so a message without these keys gives 0 rather than null.
    /// </summary>
    [JsonPropertyName("pair")] public uint Pair { get; set; }
    [JsonPropertyName("n")] public long N { get; set; }
}
