using System.Text.Json.Serialization;

namespace Belnevo.Common;

[JsonSerializable(typeof(CtrlMsg))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault)]
internal sealed partial class UdpJsonContext : JsonSerializerContext
{
}
