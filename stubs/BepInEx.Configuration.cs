// Stand-in for BepInEx's config files: [Section] headers, "## description" comments and "Key = value" lines, values
// in the invariant culture and enums by name. A value that cannot be read as its entry's type throws.
using System.Globalization;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly string path;
    private readonly List<ConfigEntryBase> entries = new();
    private readonly Dictionary<ConfigDefinition, string> loaded;
    public bool SaveOnConfigSet { get; set; } = true;

    public ConfigFile(string configPath, bool saveOnInit)
    {
        path = configPath;
        loaded = Read(configPath);
        if (saveOnInit) Save();
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
    {
        ConfigEntry<T> entry = new(this, new(section, key), defaultValue, configDescription);
        entries.Add(entry);
        if (loaded.TryGetValue(entry.Definition, out string value)) entry.SetSerializedValue(value);
        if (SaveOnConfigSet) Save();
        return entry;
    }

    // Reads the whole file first, since setting an entry may save.
    public void Reload()
    {
        Dictionary<ConfigDefinition, string> values = Read(path);
        foreach (ConfigEntryBase entry in entries)
            if (values.TryGetValue(entry.Definition, out string value)) entry.SetSerializedValue(value);
    }

    /// <summary>
    /// Writes only the bound entries, each with its description and default, so keys that no entry
    /// binds are dropped. BepInEx's own save also writes a header and each setting's type, and it
    /// keeps keys that nothing binds.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        StringWriter text = new();
        foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(entry => entry.Definition.Section))
        {
            text.Write($"[{section.Key}]\n\n");
            foreach (ConfigEntryBase entry in section)
                text.Write($"## {entry.Description.Description}\n# Default value: {TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType)}\n" +
                    $"{entry.Definition.Key} = {entry.GetSerializedValue()}\n\n");
        }
        File.WriteAllText(path, text.ToString());
    }

    private static Dictionary<ConfigDefinition, string> Read(string path)
    {
        Dictionary<ConfigDefinition, string> values = new();
        string section = "";
        foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : [])
            if (line.StartsWith('[')) section = line.Trim('[', ']');
            else if (!line.StartsWith('#') && line.Split('=', 2) is [string key, string value]) values[new(section, key.Trim())] = value.Trim();
        return values;
    }
}

public record ConfigDefinition(string Section, string Key);

public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
{
    public string Description { get; } = description;
    public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    public object[] Tags { get; } = tags;
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
}

public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
{
    public override object Clamp(object value) => minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
}

public abstract class ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
{
    public ConfigFile ConfigFile { get; } = configFile;
    public ConfigDefinition Definition { get; } = definition;
    public ConfigDescription Description { get; } = description;
    public Type SettingType { get; } = settingType;
    public object DefaultValue { get; } = defaultValue;
    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
    public void SetSerializedValue(string value) => BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
}

public class ConfigEntry<T>(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
    : ConfigEntryBase(configFile, definition, typeof(T), defaultValue, description)
{
    private T value = defaultValue;
    public event EventHandler SettingChanged;
    public override object BoxedValue { get => Value; set => Value = (T)value; }

    public T Value
    {
        get => value;
        set
        {
            value = (T)(Description.AcceptableValues?.Clamp(value) ?? value);
            if (Equals(this.value, value)) return;
            this.value = value;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
        }
    }
}

public static class TomlTypeConverter
{
    /// <summary>
    /// Formats every type through Convert.ToString, so a bool comes out as True or False, where
    /// BepInEx writes lowercase true or false.
    /// </summary>
    public static string ConvertToString(object value, Type valueType) => Convert.ToString(value, CultureInfo.InvariantCulture);
    public static object ConvertToValue(string value, Type valueType) => valueType.IsEnum ? Enum.Parse(valueType, value) : Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
}
