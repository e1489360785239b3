// Small working replacement of BepInEx for this project: text form of config values
// (strings as-is, bool, integer and floating-point numbers in invariant culture, enums by name).
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        public static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type.IsEnum || IsInteger(type) || IsFloating(type);

        public static string ConvertToString<T>(T value) => ConvertToString(value, typeof(T));

        public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));

        public static string ConvertToString(object value, Type valueType)
        {
            Require(valueType);
            // Strings are written and read back unchanged in this stub, whereas BepInEx escapes
            // backslashes, quotes and line breaks when writing and unescapes them when reading, so
            // a value holding a line break here does not read back whole.
            if (valueType == typeof(string)) return (string)value ?? "";
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType.IsEnum) return value.ToString(); // [Flags] values come out as "A, B"
            if (valueType == typeof(float)) return ((float)value).ToString("R", Invariant);
            if (valueType == typeof(double)) return ((double)value).ToString("R", Invariant);
            return ((IFormattable)value).ToString(null, Invariant);
        }

        /// <summary>Throws (FormatException, OverflowException, ArgumentException) on text that does not parse.</summary>
        public static object ConvertToValue(string value, Type valueType)
        {
            Require(valueType);
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (valueType == typeof(string)) return value;
            var text = value.Trim();
            if (valueType == typeof(bool)) return bool.Parse(text);
            if (valueType.IsEnum) return Enum.Parse(valueType, text, true);
            if (valueType == typeof(float)) return float.Parse(text, NumberStyles.Float, Invariant);
            if (valueType == typeof(double)) return double.Parse(text, NumberStyles.Float, Invariant);
            if (valueType == typeof(decimal)) return decimal.Parse(text, NumberStyles.Float, Invariant);
            if (valueType == typeof(ulong)) return ulong.Parse(text, NumberStyles.Integer, Invariant);
            var whole = long.Parse(text, NumberStyles.Integer, Invariant);
            return Convert.ChangeType(whole, valueType, Invariant); // range-checked: throws OverflowException
        }

        private static void Require(Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (!CanConvert(type)) throw new ArgumentException("No config text conversion for type " + type.FullName, nameof(type));
        }

        private static bool IsInteger(Type t) =>
            t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(sbyte) ||
            t == typeof(uint) || t == typeof(ulong) || t == typeof(ushort) || t == typeof(byte);

        private static bool IsFloating(Type t) => t == typeof(float) || t == typeof(double) || t == typeof(decimal);
    }
}
