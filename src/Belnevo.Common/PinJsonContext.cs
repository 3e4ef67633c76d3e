using System.Text.Json.Serialization;

namespace Belnevo.Common;

[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(Dictionary<string, string>))]
internal sealed partial class PinJsonContext : JsonSerializerContext
{
}
