using System.Collections.Generic;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.IO.Compression;

namespace Belnevo.Common
{
    [JsonSerializable(typeof(CtrlMsg))]
    [JsonSerializable(typeof(Dictionary<string, string>))]
    [JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault)]
    internal sealed partial class UdpJsonContext : JsonSerializerContext
    {
    }
}
