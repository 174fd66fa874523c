using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Serilog;

namespace ArchiveTools.Shared.Infrastructure;

/// <summary>Reads and writes one program's settings file, without touching
/// another's.</summary>
public static class SettingsStore
{
    /// <summary>How a settings file is written: enums by their names,
    /// indented for someone who opens the file.</summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>The settings in the settings file, or the defaults when there
    /// is none or it cannot be read.</summary>
    [RequiresUnreferencedCode("Reads the settings by reflection; a trimmed program uses Load(JsonTypeInfo).")]
    [RequiresDynamicCode("Reads the settings by reflection; a trimmed program uses Load(JsonTypeInfo).")]
    public static T Load<T>() where T : new() =>
        Load((JsonTypeInfo<T>)Options.GetTypeInfo(typeof(T)));

    /// <summary>The same load for a trimmed program: the type's contract is
    /// given, not measured.</summary>
    public static T Load<T>(JsonTypeInfo<T> info) where T : new()
    {
        try
        {
            // A missing file, or JSON that reads as null, gives the defaults without a warning.
            if (File.Exists(AppPaths.SettingsFile))
            {
                var settings = JsonSerializer.Deserialize(File.ReadAllText(AppPaths.SettingsFile), info);
                if (settings is not null)
                    return settings;
            }
        }
        catch (Exception e)
        {
            // Any failure is logged and the defaults are used, so a broken settings file never
            // stops this load.
            Log.Warning(e, "Settings unreadable; falling back to defaults");
        }
        return new T();
    }

    [RequiresUnreferencedCode("Writes the settings by reflection; a trimmed program uses Save(T, JsonTypeInfo).")]
    [RequiresDynamicCode("Writes the settings by reflection; a trimmed program uses Save(T, JsonTypeInfo).")]
    public static void Save<T>(T settings) =>
        Save(settings, (JsonTypeInfo<T>)Options.GetTypeInfo(typeof(T)));

    /// <summary>The same save for a trimmed program.</summary>
    public static void Save<T>(T settings, JsonTypeInfo<T> info)
    {
        AppPaths.EnsureCreated();
        var json = JsonSerializer.Serialize(settings, info);
        // Keys this version does not know are merged in before the write, so an older version does
        // not strip a newer one's settings.
        json = KeepUnread(json, AppPaths.SettingsFile, typeof(T), info.Options);
        var tempFile = AppPaths.SettingsFile + ".tmp";
        // Writing to .tmp and then moving it over the real file means a failure part-way leaves
        // the old file whole.
        File.WriteAllText(tempFile, json);
        File.Move(tempFile, AppPaths.SettingsFile, overwrite: true);
    }

    /// <summary>What <paramref name="file"/> holds under the keys
    /// <paramref name="written"/> does not: the insides of an object this
    /// version has members of too are gone into, so a member added inside one is
    /// neither lost to this version's save nor copied in whole and so not
    /// changed by it. Where the file cannot be read, <paramref name="written"/>
    /// is given as it is.</summary>
    public static string KeepUnread(string written, string file, Type type, JsonSerializerOptions options)
    {
        try
        {
            if (!File.Exists(file)) return written;
            if (JsonNode.Parse(File.ReadAllText(file)) is not JsonObject before
                || JsonNode.Parse(written) is not JsonObject now)
                return written;
            // Keys are matched with the case rule the serializer reads by, so "Theme" and "theme"
            // are one setting exactly when reading treats them as one.
            var names = options.PropertyNameCaseInsensitive
                ? StringComparer.OrdinalIgnoreCase
                : StringComparer.Ordinal;
            return Keep(before, now, type, options, names) ? now.ToJsonString(options) : written;
        }
        catch (Exception e)
        {
            Log.Warning(e, "Settings: what this version does not read could not be kept");
            return written;
        }
    }

    /// <param name="before">What is on disk now: what another version of the
    /// program saved, as this one does not know it.</param>
    /// <param name="now">What this version saves: the whole of it, that one
    /// wins where they name the same setting.</param>
    /// <returns>Whether it kept anything.</returns>
    private static bool Keep(JsonObject before, JsonObject now, Type type, JsonSerializerOptions options,
        StringComparer names)
    {
        // A nullable type is looked into as its underlying type. Dictionaries, lists and plain
        // values are not gone into.
        var info = options.GetTypeInfo(Nullable.GetUnderlyingType(type) ?? type);
        if (info.Kind != JsonTypeInfoKind.Object)
            return false;
        var settingsProperties = new Dictionary<string, Type>(names);
        // TryAdd keeps the first property when two names collide under the comparer.
        foreach (var property in info.Properties)
            settingsProperties.TryAdd(property.Name, property.PropertyType);
        var kept = false;
        foreach (var (name, value) in before.ToList())
        {
            if (settingsProperties.TryGetValue(name, out var settingsType))
            {
                // For a key this version knows, only an object present on both sides is merged. A
                // plain value always takes this version's value.
                if (value is JsonObject inside && now[name] is JsonObject nowInside)
                    kept |= Keep(inside, nowInside, settingsType, options, names);
            }
            else if (!now.ContainsKey(name))
            {
                // The clone is needed because a JsonNode can belong to only one parent, and this
                // value is still in before.
                now[name] = value?.DeepClone();
                kept = true;
            }
        }
        return kept;
    }
}
