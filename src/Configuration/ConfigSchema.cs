/*
 * Reads, validates and writes a key=value manifest that pairs a format version with SHA-256
 * signatures for the general, balance and trading configs. A signature hashes only the sorted set
 * of keys or paths a config contains, not their values. Comparing signatures through Require
 * therefore detects entries that were added, removed or renamed. TradingSignature gets those paths
 * by running TradingDocument.Parse with a key collector.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace HaldorExpansion.Configuration
{
    internal sealed class ConfigSchema
    {
        internal const int FormatVersion = 1;
        internal string General, Balance, Trading;

        internal static ConfigSchema Read(string path)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string line in File.ReadAllLines(path))
            {
                int separator = line.IndexOf('=');
                // Any line without '=' after at least one character throws, including blank lines.
                // Read therefore accepts exactly the shape Serialize writes: four
                // newline-terminated lines.
                if (separator <= 0 || values.ContainsKey(line.Substring(0, separator)))
                    throw new FormatException("Invalid or duplicate config schema entry.");
                values.Add(line.Substring(0, separator), line.Substring(separator + 1));
            }
            int version;
            // The manifest must hold exactly these four keys. A fifth key, or a version other than
            // FormatVersion, is rejected rather than ignored.
            if (values.Count != 4 || !values.ContainsKey("formatVersion") || !int.TryParse(values["formatVersion"], out version)
                || version != FormatVersion || !IsHash(values, "general") || !IsHash(values, "balance") || !IsHash(values, "trading"))
                throw new FormatException("Unsupported or invalid config format manifest. Keep existing configs unchanged.");
            return new ConfigSchema { General = values["general"], Balance = values["balance"], Trading = values["trading"] };
        }

        private static bool IsHash(Dictionary<string, string> values, string key)
        {
            string value;
            // Matches the output of Signature, which is 64 lowercase hex characters; uppercase hex
            // fails.
            return values.TryGetValue(key, out value) && value.Length == 64 && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
        }

        internal string Serialize()
        {
            return "formatVersion=" + FormatVersion + "\ngeneral=" + General + "\nbalance=" + Balance + "\ntrading=" + Trading + "\n";
        }

        internal static string Signature(IEnumerable<string> keys)
        {
            // Ordinal sorting makes the digest independent of key order, so {"sell","shop"} and
            // {"shop","sell"} hash the same.
            string canonical = string.Join("\n", keys.OrderBy(k => k, StringComparer.Ordinal));
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(canonical))).Replace("-", "").ToLowerInvariant();
        }

        internal static string TradingSignature(string text, TradingDocument defaults, bool complete = true)
        {
            var keys = new HashSet<string>();
            TradingDocument.Parse(text, defaults, complete, keys);
            return Signature(keys);
        }

        internal static void Require(string expected, string actual, string filename)
        {
            if (expected != actual) throw new FormatException("Missing or changed entries in " + filename + ". Restore the complete previous file before upgrading.");
        }
    }
}
