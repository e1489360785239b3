/*
 * Changes one field value in trading YAML text in place, leaving every other line, comment and CR
 * line ending as it was. It follows the parser's 0/2/4-space nesting and quote-aware comment rule,
 * but skips lines it cannot read instead of rejecting them. The value is inserted verbatim, so it
 * must arrive already formatted, quoted where needed.
 */
using System;

namespace HaldorExpansion.Configuration
{
    internal static class TradingYamlEditor
    {
        internal static string Replace(string yaml, string group, string id, string field, string value)
        {
            string[] lines = yaml.Split('\n');
            string parent = null, current = null;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].TrimEnd('\r');
                int comment = CommentIndex(line);
                string code = (comment < 0 ? line : line.Substring(0, comment)).TrimEnd();
                if (string.IsNullOrWhiteSpace(code)) continue;
                int indent = code.Length - code.TrimStart().Length;
                string body = code.Trim();
                int colon = body.IndexOf(':');
                if (colon < 1) continue;
                string name = body.Substring(0, colon).Trim();
                if (indent == 0) { parent = name; current = null; }
                else if (indent == 2) current = name;
                else if (indent == 4 && parent == group && current == id && name == field)
                {
                    // The first ':' in the raw line is the field's own colon, because the field
                    // name comes before it.
                    int keyChar = line.IndexOf(':');
                    // A trailing comment is kept after a single space, so "    price: 10   # x"
                    // with value 25 becomes "    price: 25 # x".
                    string suffix = comment >= 0 ? " " + line.Substring(comment) : "";
                    string ending = lines[i].EndsWith("\r") ? "\r" : "";
                    lines[i] = line.Substring(0, keyChar + 1) + " " + value + suffix + ending;
                    return string.Join("\n", lines);
                }
            }
            // Reaching the end means the path is absent from the text.
            throw new FormatException("Missing trading.yml setting: " + group + "/" + id + "/" + field);
        }

        private static int CommentIndex(string line)
        {
            bool quoted = false, escaped = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (escaped) escaped = false;
                else if (quoted && c == '\\') escaped = true;
                else if (c == '"') quoted = !quoted;
                else if (c == '#' && !quoted) return i;
            }
            // Unlike StripComment, an unclosed quote here only means no comment is found.
            return -1;
        }
    }
}
