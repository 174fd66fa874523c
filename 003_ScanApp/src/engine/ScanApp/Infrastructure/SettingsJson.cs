namespace ScanApp.Infrastructure
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(WriteIndented = true, UseStringEnumConverter = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::ScanApp.Infrastructure.AppSettings))]
    internal sealed partial class SettingsJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
