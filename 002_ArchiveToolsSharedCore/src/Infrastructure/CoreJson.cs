using System.Collections.Generic;
using System.Text.Json.Serialization;
using ArchiveTools.Shared.Processing;

namespace ArchiveTools.Shared.Infrastructure;

[JsonSerializable(typeof(List<string>))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(ColourSettings))]
internal sealed partial class CoreJson : JsonSerializerContext
{
}
