/*
 * Loads custom-trading.yml from the config folder and polls it the way ConfigurationRuntime polls
 * its files: the file is read when its write time or length changed (or every 60 seconds), and an
 * edit applies once two reads in a row give the same new text. Each accepted text is parsed and
 * handed to CustomShopItems and CustomBuyItems, and the open store is refreshed; a text that fails
 * is logged once and the last valid offers stay. A missing file is created with a commented example.
 */
using System;
using System.IO;
using HaldorExpansion.Trading;
using UnityEngine;

namespace HaldorExpansion.Configuration
{
    internal sealed class CustomTradingRuntime
    {
        private string path;
        /// <summary>Text last applied or refused; pending holds a changed text seen once.</summary>
        private string accepted, pending;
        private DateTime lastWriteUtc;
        private long length;
        private float nextPoll, nextFullRead;

        internal void Initialize(string folder)
        {
            path = Path.Combine(folder, "custom-trading.yml");
            try
            {
                if (!File.Exists(path)) ConfigText.WriteAtomic(path, CustomTradingDocument.DefaultText);
                accepted = File.ReadAllText(path);
                Load(accepted);
            }
            catch (Exception e)
            {
                HaldorExpansionPlugin.Log.LogWarning("[Config] " + path + ": " + e.Message);
            }
            nextFullRead = Time.unscaledTime + 60f;
        }

        internal void Update(float pollSeconds)
        {
            if (Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + pollSeconds;
            var fullRead = Time.unscaledTime >= nextFullRead;
            if (fullRead) nextFullRead = Time.unscaledTime + 60f;
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists) { pending = null; return; }
                if (!fullRead && pending == null && info.LastWriteTimeUtc == lastWriteUtc && info.Length == length) return;
                lastWriteUtc = info.LastWriteTimeUtc;
                length = info.Length;
                var raw = File.ReadAllText(path);
                if (raw == accepted) { pending = null; return; }
                if (raw != pending) { pending = raw; return; }
                accepted = raw;
                pending = null;
                Load(raw);
            }
            catch (Exception e)
            {
                HaldorExpansionPlugin.Log.LogWarning("[Config] " + path + ": " + e.Message);
            }
        }

        private void Load(string raw)
        {
            try
            {
                var document = CustomTradingDocument.Parse(raw);
                CustomShopItems.Apply(document);
                CustomBuyItems.Apply(document);
                ConfigurationRuntime.RequestTradeRefresh();
                HaldorExpansionPlugin.Log.LogInfo("[Config] custom-trading.yml: loaded " + document.Sells.Count + " offers, " + document.Buys.Count + " sell prices.");
            }
            catch (FormatException e)
            {
                HaldorExpansionPlugin.Log.LogWarning("[Config] " + e.Message + " Last valid custom trading retained.");
            }
        }
    }
}
