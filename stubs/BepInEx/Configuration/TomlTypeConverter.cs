// Stand-in for the BepInEx mod loader: a plain stand-in so the mod's code runs; not BepInEx's code.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    // The text form of setting values in the config file.
    public static partial class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (value == null)
                return "";
            if (valueType == typeof(bool))
                return (bool)value ? "true" : "false";
            if (valueType == typeof(KeyboardShortcut))
                return ((KeyboardShortcut)value).Serialize();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string))
                return value;
            if (valueType == typeof(bool))
                return bool.Parse(value);
            if (valueType.IsEnum)
                return Enum.Parse(valueType, value, true);
            if (valueType == typeof(KeyboardShortcut))
                return KeyboardShortcut.Deserialize(value);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }
    }
}
