using System.Text.Json;
using System.Text.Json.Serialization;

namespace BRIRENEX.Updates.Client
{
    [JsonSourceGenerationOptions(JsonSerializerDefaults.Web, WriteIndented = true)]
    [JsonSerializable(typeof(EndpointState))]
    [JsonSerializable(typeof(InstallResult))]
    internal sealed partial class ClientJson : JsonSerializerContext
    {
    }
}
