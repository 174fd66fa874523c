using System.Text.Json.Serialization;

namespace ArchiveTools.Shared.Infrastructure;

/// <summary>Indented JSON contracts given, not measured, for a trimmed program.</summary>
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(Dictionary<string, string>))]
internal sealed partial class CoreJsonIndented : JsonSerializerContext
{
}
