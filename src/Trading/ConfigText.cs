/*
 * Text helpers for INI-style config files: parsing into a flat map, deleting one setting from the
 * text, writing a file through a temporary file, and mapping older section names to current ones.
 * Parse and LegacyKey both build keys as section, newline, setting name, and WithoutSetting takes
 * a key in that same form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace HaldorExpansion.Trading
{
    internal static class ConfigText
    {
        internal static Dictionary<string, string> Parse(string text)
        {
            var result = new Dictionary<string, string>();
            string section = "";
            int line = 0;
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                line++;
                string value = raw.Trim();
                // Only lines starting with '#' after trimming are comments, so leading spaces are
                // allowed.
                if (value.Length == 0 || value.StartsWith("#")) continue;
                if (value.StartsWith("[") && value.EndsWith("]")) { section = value.Substring(1, value.Length - 2); continue; }
                int sep = value.IndexOf('=');
                // A setting before the first section header, or a line with nothing before '=',
                // throws with its 1-based line number.
                if (sep < 1 || section.Length == 0) throw new FormatException("Invalid config line " + line);
                // A newline cannot occur inside a single line, so it separates section and name
                // unambiguously.
                string key = section + "\n" + value.Substring(0, sep).Trim();
                if (result.ContainsKey(key)) throw new FormatException("Duplicate config key at line " + line);
                result.Add(key, value.Substring(sep + 1).Trim());
            }
            return result;
        }

        internal static string WithoutSetting(string text, string fullKey)
        {
            int separator = fullKey.IndexOf('\n');
            if (separator < 1) throw new ArgumentException("Expected section and setting name", "fullKey");
            string section = fullKey.Substring(0, separator), key = fullKey.Substring(separator + 1), current = "";
            var result = new StringBuilder(text.Length);
            using (var reader = new StringReader(text))
            {
                string raw;
                while ((raw = reader.ReadLine()) != null)
                {
                    string value = raw.Trim();
                    if (value.StartsWith("[") && value.EndsWith("]")) current = value.Substring(1, value.Length - 2);
                    int equals = value.IndexOf('=');
                    // Every line in the target section with a matching name is dropped, not just
                    // the first. The other lines keep their text but are written back with the
                    // environment's line ending.
                    if (!(current == section && equals > 0 && value.Substring(0, equals).Trim() == key)) result.AppendLine(raw);
                }
            }
            return result.ToString();
        }

        internal static void WriteAtomic(string path, string text)
        {
            string temporary = path + ".tmp";
            // Written without a byte order mark; an existing ".tmp" file beside the target is
            // overwritten.
            File.WriteAllText(temporary, text, new UTF8Encoding(false));
            // File.Replace is given no backup path, so the old contents are discarded once
            // replaced.
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }

        internal static string LegacyKey(string section, string key)
        {
            // Renamed sections map to their current names and anything else passes through, so
            // ("Compatibility", "X") becomes "UI", a newline, then "X".
            if (section == "Compatibility") section = "UI";
            if (section == "Bone Crushers / Костоломы") section = "Cestus";
            if (section == "Berserker Greataxe / Секира берсерка") section = "Berserker";
            if (section == "Hels Oath / Клятва Хель" || section == "Hel's Oath / Клятва Хель") section = "Hel Oath";
            return section + "\n" + key;
        }
    }
}
