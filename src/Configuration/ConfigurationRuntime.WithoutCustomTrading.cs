/*
 * Moves the plug-in's settings out of its single legacy config into general.cfg, balance.cfg and
 * trading.yml in its own folder, upgrades and backs them up, then keeps them in step with external
 * edits and with the server. Open runs first: it builds the ConfigFile objects and points the
 * plug-in's Config at general.cfg. Finish runs once the settings are bound: it migrates and
 * validates every file, writes the .format-schema signature and starts syncing. Update then runs
 * each frame, polling the three files and saving deferred balance changes. The accepted, pending
 * and fileStamps dictionaries are keyed by file path and shared by Update, Poll and
 * TryEditTrading.
 */
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using HaldorExpansion.Presentation;
using HaldorExpansion.Trading;
using Jotunn.Entities;
using UnityEngine;

namespace HaldorExpansion.Configuration
{
    /// <summary>
    /// Split config files with timestamp-based polling for external changes.
    /// </summary>
    internal sealed class ConfigurationRuntime
    {
        internal ConfigFile General { get; private set; }
        internal ConfigFile Balance { get; private set; }
        internal ConfigFile TradeEntries { get; private set; }
        /// <summary>
        /// Empty until Finish creates the editor, so callers may enumerate this before or after
        /// initialization.
        /// </summary>
        internal IEnumerable<ConfigEntryBase> TradingUiEntries { get { return tradingEditor != null ? tradingEditor.Entries : Enumerable.Empty<ConfigEntryBase>(); } }
        internal string TradingDisplayName(ConfigEntryBase entry, bool russian) { return tradingEditor != null ? tradingEditor.GetDisplayName(entry, russian) : null; }
        /// <summary>
        /// The legacy path is the plug-in's original config file. The folder and tradePath are set
        /// in Open and used by every later step.
        /// </summary>
        private string folder, legacyPath, tradePath;
        /// <summary>
        /// Each flag is true when its file did not exist when Open ran. Finish uses them to choose
        /// between importing or creating a file and reading the existing one.
        /// </summary>
        private bool newGeneral, newBalance, newTrading;
        /// <summary>
        /// The wasClient flag remembers the previous frame's client state. When it goes from true
        /// to false, Update restores local trading and balance.
        /// </summary>
        private bool initialized, wasClient;
        /// <summary>
        /// Holds the write time and length last seen per path, so a poll can skip reading a file
        /// that has not changed.
        /// </summary>
        private readonly Dictionary<string, FileStamp> fileStamps = new Dictionary<string,FileStamp>();
        /// <summary>
        /// The accepted map holds the text last committed for each path, and pending holds a
        /// changed text seen once. A change is applied only when two reads in a row give the same
        /// text.
        /// </summary>
        private readonly Dictionary<string, string> accepted = new Dictionary<string,string>(), pending = new Dictionary<string,string>();
        /// <summary>
        /// This flag is static so RequestTradeRefresh can set it without an instance. Update clears
        /// it and refreshes trophy values and the open Haldor store.
        /// </summary>
        private static bool tradeDirty;
        private const string RemovedFacebreakerFlag = "Bone Crushers / Костоломы\nFacebreaker RMB Default Migrated";
        /// <summary>
        /// The applyingConfig flag is true while Poll writes file values into bound entries. It
        /// stops the Balance SettingChanged handler from queueing a save of the values it is
        /// loading.
        /// </summary>
        private bool localizationDirty, applyingConfig, balanceSavePending;
        private float nextPoll, nextFullRead;
        private ConfigEntry<float> pollInterval;
        private CustomRPC tradingRpc;
        private TradingDocument localTrading;
        private TradingEditorSettings tradingEditor;

        /// <summary>
        /// True only when connected to a server as a non-host. With no ZNet instance, as in the
        /// main menu, the code counts as local.
        /// </summary>
        private static bool IsClient { get { return ZNet.instance != null && !ZNet.instance.IsServer(); } }
        /// <summary>
        /// Falls back to 2 seconds when the entry is missing, infinite, below 0.5 or NaN. The
        /// negated comparison is false for NaN, so NaN also falls back. For example, 0.3 gives 2
        /// and 3 gives 3.
        /// </summary>
        private float PollInterval { get { return pollInterval == null || !(pollInterval.Value >= .5f) || float.IsInfinity(pollInterval.Value) ? 2f : pollInterval.Value; } }

        private struct FileStamp
        {
            /// <summary>
            /// Equal write time and length are treated as an unchanged file. Poll's periodic full
            /// read covers edits that keep both.
            /// </summary>
            internal readonly DateTime LastWriteUtc;
            internal readonly long Length;
            internal FileStamp(DateTime lastWriteUtc, long length) { LastWriteUtc = lastWriteUtc; Length = length; }
            internal bool SameAs(FileStamp other) { return LastWriteUtc == other.LastWriteUtc && Length == other.Length; }
        }

        private static bool TryGetStamp(string path, out FileStamp stamp)
        {
            /* FileInfo refreshes file attributes so file size and
             * LastWriteTimeUtc are on the same current timeline. */
            FileInfo info = new FileInfo(path);
            // A missing file yields a default stamp and false. Callers drop the path's stamp or
            // skip storing one.
            if (!info.Exists) { stamp = new FileStamp(); return false; }
            stamp = new FileStamp(info.LastWriteTimeUtc, info.Length);
            return true;
        }

        internal static void RequestTradeRefresh() { tradeDirty = true; }

        /// <summary>
        /// Must run before any settings are bound to General or Balance, and before Finish.
        /// </summary>
        internal void Open(HaldorExpansionPlugin plugin)
        {
            legacyPath = plugin.Config.ConfigFilePath;
            // Stops value changes from being written back into the legacy file, which Finish later
            // moves into backups.
            plugin.Config.SaveOnConfigSet = false;
            folder = Path.Combine(Paths.ConfigPath, "valrator-HaldorExpansion");
            Directory.CreateDirectory(folder);
            string generalPath = Path.Combine(folder, "general.cfg");
            string balancePath = Path.Combine(folder, "balance.cfg");
            tradePath = Path.Combine(folder, "trading.yml");
            // Recorded before the ConfigFile objects are constructed, so Finish knows which files
            // were absent at start.
            newGeneral = !File.Exists(generalPath); newBalance = !File.Exists(balancePath); newTrading = !File.Exists(tradePath);
            // The parsed result is not kept. The call matters only for any exception it raises,
            // which stops Open before the file is bound.
            if (!newGeneral) ConfigText.Parse(File.ReadAllText(generalPath));
            if (!newBalance) ConfigText.Parse(File.ReadAllText(balancePath));
            General = new ConfigFile(generalPath, false, plugin.Info.Metadata) { SaveOnConfigSet = false };
            pollInterval = General.Bind("Configuration", "Config check interval (seconds)", 3f,
                new ConfigDescription("How often to check general.cfg, balance.cfg and trading.yml for external changes. Checks file timestamps and sizes before reading; modified files are verified twice before applying. Minimum 0.5 seconds, by default 3. Local setting, applies while playing. Интервал проверки изменений конфигов в секундах. По умолчанию 3, минимум 0.5.", new AcceptableValueRange<float>(.5f, float.MaxValue)));
            Balance = new ConfigFile(balancePath, false, plugin.Info.Metadata) { SaveOnConfigSet = false };
            TradeEntries = new ConfigFile(Path.Combine(folder, ".trading-memory"), false) { SaveOnConfigSet = false };
            // Points the plug-in's own Config property at general.cfg by writing its auto-property
            // backing field. If the field is not found, Open throws before anything is swapped.
            FieldInfo configField = AccessTools.Field(typeof(BaseUnityPlugin), "<Config>k__BackingField");
            if (configField == null) throw new NotSupportedException("BepInEx Config backing field unavailable; old config preserved.");
            configField.SetValue(plugin, General);
            // Only General and Balance go through Jotunn synchronization. trading.yml is sent to
            // clients through the custom RPC that Finish registers.
            SynchronizationManager.Instance.RegisterCustomConfig(General);
            SynchronizationManager.Instance.RegisterCustomConfig(Balance);
        }

        /// <summary>
        /// Expects to run after Open and after all settings are bound, because Values and Validate
        /// compare each file against the bound entries. Any exception thrown before the write steps
        /// leaves every file untouched.
        /// </summary>
        internal void Finish()
        {
            bool legacy = File.Exists(legacyPath);
            string schemaPath = Path.Combine(folder, ".format-schema");
            ConfigSchema committed = File.Exists(schemaPath) ? ConfigSchema.Read(schemaPath) : null;
            // Once a schema has been committed, a missing file is refused instead of silently
            // recreated with defaults.
            if (committed != null && (newGeneral || newBalance || newTrading)) throw new FormatException("A configuration file is missing. Restore it before upgrading.");
            Dictionary<string, string> currentGeneral = newGeneral ? null : ConfigText.Parse(File.ReadAllText(General.ConfigFilePath));
            Dictionary<string, string> currentBalance = newBalance ? null : ConfigText.Parse(File.ReadAllText(Balance.ConfigFilePath));
            string currentTrading = newTrading ? null : File.ReadAllText(tradePath);
            // The migration checks need existing trading text, so a new trading.yml never counts
            // as needing either migration.
            bool berserkerMigration = !newTrading && BerserkerTradingMigration.NeedsUpgrade(currentTrading);
            bool flametalMigration = !newTrading && FlametalTradingMigration.NeedsUpgrade(currentTrading);
            TradingDocument schemaDefaults = TradingCatalog.Defaults;
            // Builds the defaults the old document was written against, so its signature and parse
            // match the shape it had before the upgrades.
            if (flametalMigration) schemaDefaults = FlametalTradingMigration.LegacyDefaults(schemaDefaults);
            if (berserkerMigration) schemaDefaults = BerserkerTradingMigration.LegacyDefaults(schemaDefaults);
            if (committed != null)
            {
                // The committed != null condition means none of the three files is new here, so
                // currentGeneral and currentBalance are not null.
                if (ConfigSchema.Signature(currentGeneral.Keys) != committed.General)
                {
                    // Lets the retired flag alone explain a signature mismatch. If the file has
                    // the flag, the signature is recomputed without it; if not, with it. Either
                    // way an otherwise unchanged file still matches the committed signature.
                    IEnumerable<string> expectedKeys = currentGeneral.ContainsKey(RemovedFacebreakerFlag)
                        ? currentGeneral.Keys.Where(key => key != RemovedFacebreakerFlag) : currentGeneral.Keys.Concat(new[] { RemovedFacebreakerFlag });
                    ConfigSchema.Require(committed.General, ConfigSchema.Signature(expectedKeys), "general.cfg");
                }
                ConfigSchema.Require(committed.Balance, ConfigSchema.Signature(currentBalance.Keys), "balance.cfg");
                ConfigSchema.Require(committed.Trading, ConfigSchema.TradingSignature(currentTrading, schemaDefaults, false), "trading.yml");
            }
            // Drops the retired flag from the parsed values, so the Validate call below does not
            // reject it as an unknown setting.
            bool removedRetiredGeneralFlag = currentGeneral != null && currentGeneral.Remove(RemovedFacebreakerFlag);
            // Legacy values are imported only into files that did not exist yet. Existing split
            // files always win over the old config.
            if (legacy)
            {
                Dictionary<string, string> old = ConfigText.Parse(File.ReadAllText(legacyPath));
                if (newGeneral) Import(General, old);
                if (newBalance) Import(Balance, old);
                if (newTrading) Import(TradeEntries, old);
            }
            localTrading = newTrading ? TradingCatalog.FromEntries() : TradingDocument.Parse(currentTrading, schemaDefaults, committed == null);
            // Runs the flametal upgrade first. If the berserker upgrade is also due, its templates
            // carry the berserker legacy defaults, matching the document's pre-berserker shape,
            // and the berserker upgrade then runs on the result.
            if (flametalMigration)
            {
                TradingDocument legacyTemplates = berserkerMigration ? BerserkerTradingMigration.LegacyDefaults(TradingCatalog.Defaults) : TradingCatalog.Defaults;
                localTrading = FlametalTradingMigration.Upgrade(localTrading, legacyTemplates);
            }
            if (berserkerMigration) localTrading = BerserkerTradingMigration.Upgrade(localTrading, TradingCatalog.Defaults);
            // The result is discarded. The round trip through Serialize and Parse only checks that
            // the upgraded document is valid before anything is written.
            TradingDocument.Parse(localTrading.Serialize(), TradingCatalog.Defaults, true);
            // First checks the bound values, including any imported ones, then the raw file text.
            // A complete key set is required only when no schema was committed yet.
            Validate(General, Values(General));
            Validate(Balance, Values(Balance));
            if (!newGeneral) Validate(General, currentGeneral, false, committed == null);
            if (!newBalance) Validate(Balance, currentBalance, false, committed == null);
            // The signature of the current bound keys and default trading. A mismatch with the
            // committed schema means an upgrade rewrite.
            ConfigSchema newSchema = new ConfigSchema { General = ConfigSchema.Signature(Values(General).Keys), Balance = ConfigSchema.Signature(Values(Balance).Keys), Trading = ConfigSchema.TradingSignature(TradingCatalog.Defaults.Serialize(), TradingCatalog.Defaults, true) };
            bool generalUpgrade = newGeneral || removedRetiredGeneralFlag || (committed != null && committed.General != newSchema.General);
            bool balanceUpgrade = newBalance || (committed != null && committed.Balance != newSchema.Balance);
            bool tradingUpgrade = newTrading || berserkerMigration || flametalMigration || (committed != null && committed.Trading != newSchema.Trading);
            // Takes backups before any write, and only of files that existed, plus the old schema
            // when there was one.
            if (generalUpgrade || balanceUpgrade || tradingUpgrade)
            {
                string backups = Path.Combine(folder, "backups"); Directory.CreateDirectory(backups);
                if (!newGeneral && generalUpgrade) Backup(General.ConfigFilePath, backups);
                if (!newBalance && balanceUpgrade) Backup(Balance.ConfigFilePath, backups);
                if (!newTrading && tradingUpgrade) Backup(tradePath, backups);
                if (committed != null) Backup(schemaPath, backups);
            }
            if (generalUpgrade)
            {
                if (removedRetiredGeneralFlag)
                {
                    /* The reserved flag is not a restored configuration setting.
                     * Remove it from the live file and memory before re-binding. */
                    string withoutFlag = ConfigText.WithoutSetting(File.ReadAllText(General.ConfigFilePath), RemovedFacebreakerFlag);
                    ConfigText.WriteAtomic(General.ConfigFilePath, withoutFlag); General.Reload();
                }
                // Writes every bound entry, so keys added since the file was last saved appear in
                // general.cfg.
                General.Save();
            }
            if (balanceUpgrade) Balance.Save();
            if (tradingUpgrade) ConfigText.WriteAtomic(tradePath, localTrading.Serialize());
            // Re-reads what was written and requires every setting to be present. A failure here
            // throws before the schema is written, so the next start repeats the checks.
            Validate(General, ConfigText.Parse(File.ReadAllText(General.ConfigFilePath)), false, true);
            Validate(Balance, ConfigText.Parse(File.ReadAllText(Balance.ConfigFilePath)), false, true);
            TradingDocument.Parse(File.ReadAllText(tradePath), TradingCatalog.Defaults, true);
            // The schema is written last, so it only ever describes files that passed validation.
            if (committed == null || generalUpgrade || balanceUpgrade || tradingUpgrade) ConfigText.WriteAtomic(schemaPath, newSchema.Serialize());
            if (legacy)
            {
                string backups = Path.Combine(folder, "backups"); Directory.CreateDirectory(backups);
                string legacyBackup = Path.Combine(backups, "legacy-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".cfg.bak");
                // Moves rather than copies the legacy file, so the next start sees no legacy file
                // and skips the import.
                File.Move(legacyPath, legacyBackup);
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(legacyPath), "valrator.haldor.expansion.CONFIG_MOVED.txt"), "Settings moved / Настройки перенесены:\nconfig/valrator-HaldorExpansion/\ngeneral.cfg: keys, UI.\nbalance.cfg: abilities.\n trading.yml: trading.\nOld config is a backup only in backups/.\n");
            }
            TradingCatalog.Apply(localTrading);
            tradingEditor = new TradingEditorSettings(this, TradeEntries, localTrading);
            // Balance changes are not saved on each set. The SettingChanged handler below sets
            // balanceSavePending, and Update saves once per frame.
            General.SaveOnConfigSet = true; Balance.SaveOnConfigSet = false;
            // Seeds accepted text and stamps, so the first polls do not treat the files as
            // changed.
            foreach (string path in new[] { General.ConfigFilePath, Balance.ConfigFilePath, tradePath })
            {
                accepted[path] = File.ReadAllText(path);
                FileStamp stamp;
                if (TryGetStamp(path, out stamp)) fileStamps[path] = stamp;
            }
            nextFullRead = Time.unscaledTime + 60f;
            // RejectClientUpdate yields nothing, so packages sent to this peer's handler as server
            // are ignored. ReceiveTrading applies the server's document on clients.
            tradingRpc = NetworkManager.Instance.AddRPC("TradingConfigV1", RejectClientUpdate, ReceiveTrading);
            // Sends the current trading document to peers when they connect.
            SynchronizationManager.Instance.AddInitialSynchronization(tradingRpc, MakePackage);
            /* The bound settings already reflect Balance.cfg. Do not apply an
             * OnSettingChanged event to its own Bind() calls. */
            Balance.SettingChanged += (sender, args) => { localizationDirty = true; if (!IsClient && !wasClient && !applyingConfig) balanceSavePending = true; };
            General.SettingChanged += (sender, args) => localizationDirty = true;
            initialized = true;
        }

        /// <summary>
        /// A UTC second timestamp plus a GUID keeps two backups of the same file in the same second
        /// from colliding. File.Copy is called without overwrite.
        /// </summary>
        private static void Backup(string path, string backups)
        {
            string target = Path.Combine(backups, Path.GetFileName(path) + "-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".bak");
            File.Copy(path, target);
        }

        /// <summary>
        /// Keys are section and key joined by a newline, for example "Configuration\nConfig check
        /// interval (seconds)". Validate, Import and Poll use the same format.
        /// </summary>
        private static Dictionary<string, string> Values(ConfigFile file)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in file) values.Add(pair.Key.Section + "\n" + pair.Key.Key, pair.Value.GetSerializedValue());
            return values;
        }

        /// <summary>
        /// Validates every converted value before setting any, so one bad legacy value leaves the
        /// file's entries unchanged. The legacy flag skips range checks, because old values may lie
        /// outside current ranges.
        /// </summary>
        private static void Import(ConfigFile file, Dictionary<string, string> old)
        {
            Dictionary<string,string> converted = new Dictionary<string,string>();
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in file)
            {
                string value;
                if (old.TryGetValue(ConfigText.LegacyKey(pair.Key.Section, pair.Key.Key), out value)) converted.Add(pair.Key.Section + "\n" + pair.Key.Key, value);
            }
            Validate(file, converted, true);
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in file)
            {
                string value;
                if (converted.TryGetValue(pair.Key.Section + "\n" + pair.Key.Key, out value)) pair.Value.SetSerializedValue(value);
            }
        }

        /// <summary>
        /// Throws FormatException for an unknown key, a non-finite float or an out-of-range value.
        /// Range checks are skipped for legacy values. With complete, a count mismatch also throws;
        /// since unknown keys throw too, equal counts mean every bound setting is present.
        /// </summary>
        private static void Validate(ConfigFile file, Dictionary<string, string> values, bool legacy = false, bool complete = false)
        {
            Dictionary<string, ConfigEntryBase> entries = file.ToDictionary(p => p.Key.Section + "\n" + p.Key.Key, p => p.Value);
            if (complete && values.Count != entries.Count) throw new FormatException("Incomplete config: keep all settings in the file.");
            foreach (KeyValuePair<string, string> pair in values)
            {
                ConfigEntryBase entry;
                if (!entries.TryGetValue(pair.Key, out entry)) throw new FormatException("Unknown setting: " + pair.Key.Replace('\n', '/'));
                object converted = TomlTypeConverter.ConvertToValue(pair.Value, entry.SettingType);
                if (converted is float && float.IsNaN((float)converted) || converted is float && float.IsInfinity((float)converted)) throw new FormatException("Non-finite value: " + pair.Key);
                if (!legacy && entry.Description.AcceptableValues != null && !entry.Description.AcceptableValues.IsValid(converted)) throw new FormatException("Out of range: " + pair.Key);
            }
        }

        internal void Update()
        {
            if (!initialized) return;
            bool client = IsClient;
            // On leaving a server, restores local trading. Clearing the accepted balance text
            // makes the next poll read balance.cfg, store it as pending, and apply it one poll
            // later, bringing back the local values.
            if (wasClient && !client) { TradingCatalog.Apply(localTrading); accepted[Balance.ConfigFilePath] = ""; }
            wasClient = client;
            if (tradingEditor != null) tradingEditor.Refresh(TradingCatalog.Current, false);
            if (Time.unscaledTime >= nextPoll)
            {
                nextPoll = Time.unscaledTime + PollInterval;
                bool fullRead = Time.unscaledTime >= nextFullRead;
                if (fullRead) nextFullRead = Time.unscaledTime + 60f;
                Poll(General.ConfigFilePath, General, false, fullRead);
                // On a client, trading.yml and balance.cfg are still read and validated, but not
                // applied, so the server's values stay active.
                Poll(Balance.ConfigFilePath, Balance, client, fullRead);
                Poll(tradePath, null, client, fullRead);
            }
            if (balanceSavePending)
            {
                balanceSavePending = false;
                if (!client)
                {
                    // Records the saved text and stamp, so the next poll does not mistake this
                    // write for an external edit.
                    try { Balance.Save(); accepted[Balance.ConfigFilePath] = File.ReadAllText(Balance.ConfigFilePath); FileStamp stamp; if (TryGetStamp(Balance.ConfigFilePath, out stamp)) fileStamps[Balance.ConfigFilePath] = stamp; pending.Remove(Balance.ConfigFilePath); }
                    catch (Exception ex) { HaldorExpansionPlugin.Log.LogError("[Config] Cannot save balance: " + ex.Message); }
                }
            }
            if (localizationDirty) { localizationDirty = false; ModLocalization.AddLocalizations(); }
            if (tradeDirty)
            {
                tradeDirty = false;
                TrophyValueUpdater.ApplyTrophyValues(ObjectDB.instance);
                // Reads StoreGui's m_trader field and calls FillList through reflection. The list
                // is rebuilt only when the open store belongs to Haldor.
                if (StoreGui.instance != null && StoreGui.IsVisible())
                {
                    Trader trader = AccessTools.Field(typeof(StoreGui), "m_trader").GetValue(StoreGui.instance) as Trader;
                    if (HaldorShopUpdater.IsHaldor(trader))
                    {
                        Patches.HaldorShopExpansionPatch.Refresh(trader, false);
                        AccessTools.Method(typeof(StoreGui), "FillList").Invoke(StoreGui.instance, null);
                    }
                }
            }
        }

        /// <summary>
        /// For example, an external edit changes the stamp. The first poll reads the text, stores
        /// it as pending and returns. The next poll reads again because the path is pending; the
        /// same text is then accepted and applied. Different text replaces pending and waits one
        /// more poll.
        /// </summary>
        private void Poll(string path, ConfigFile definitions, bool remoteAuthority, bool fullRead)
        {
            try
            {
                FileStamp firstStamp;
                if (!TryGetStamp(path, out firstStamp)) { fileStamps.Remove(path); pending.Remove(path); return; }
                FileStamp previousStamp;
                /* Frame polling is only a timestamp/size check. The periodic
                 * full read handles a change whose content ticks are rounded
                 * to the same LastWriteTimeUtc value. */
                if (!fullRead && !pending.ContainsKey(path) && accepted[path].Length > 0 &&
                    fileStamps.TryGetValue(path, out previousStamp) && previousStamp.SameAs(firstStamp)) return;
                string text = File.ReadAllText(path);
                FileStamp secondStamp;
                /* Avoid committing partial external saves. */
                if (!TryGetStamp(path, out secondStamp) || !secondStamp.SameAs(firstStamp)) return;
                fileStamps[path] = firstStamp;
                if (accepted[path] == text) { pending.Remove(path); return; }
                string previous;
                if (!pending.TryGetValue(path, out previous) || previous != text) { pending[path] = text; return; }
                accepted[path] = text; pending.Remove(path);
                // The text is accepted before validation. Invalid text is logged once by the catch
                // below and not retried until the file changes again, while the last valid
                // settings stay bound.
                if (definitions != null) Validate(definitions, ConfigText.Parse(text), false, true);
                else
                {
                    TradingDocument document = TradingDocument.Parse(text, TradingCatalog.Defaults, true);
                    localTrading = document;
                    // Only a host or single player applies the new document. A host also pushes it
                    // to every connected peer.
                    if (!remoteAuthority) { TradingCatalog.Apply(document); if (ZNet.instance != null && ZNet.instance.IsServer()) tradingRpc.SendPackage(ZNet.instance.GetPeers(), MakePackage()); }
                }
                if (definitions != null && !remoteAuthority)
                {
                    // Turns off auto-save and sets applyingConfig, so loading values neither
                    // writes the file back nor queues a balance save. The finally block restores
                    // both even if a value fails.
                    bool previousSave = definitions.SaveOnConfigSet; definitions.SaveOnConfigSet = false; applyingConfig = true;
                    // Calls ConfigFile's OnConfigReloaded through reflection after all values are
                    // set.
                    try { Dictionary<string, string> values = ConfigText.Parse(text); foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in definitions) { string value; if (values.TryGetValue(pair.Key.Section + "\n" + pair.Key.Key, out value)) pair.Value.SetSerializedValue(value); } AccessTools.Method(typeof(ConfigFile), "OnConfigReloaded").Invoke(definitions, null); }
                    finally { definitions.SaveOnConfigSet = previousSave; applyingConfig = false; }
                }
                HaldorExpansionPlugin.Log.LogInfo("[Config] " + Path.GetFileName(path) + (remoteAuthority ? ": local file changed; server settings remain active." : ": reloaded."));
            }
            catch (Exception ex) { HaldorExpansionPlugin.Log.LogWarning("[Config] " + path + ": " + ex.Message + " Last valid settings retained."); }
        }

        /// <summary>
        /// Edits one field of one trading.yml entry from the F1 editor and returns false on any
        /// failure. Clients never edit, and an external edit not yet accepted blocks the change.
        /// </summary>
        internal bool TryEditTrading(string group, string id, string field, object rawValue)
        {
            if (!initialized || IsClient) return false;
            try
            {
                string text = File.ReadAllText(tradePath);
                if (text != accepted[tradePath]) throw new InvalidOperationException("trading.yml was edited externally; wait for its reload first.");
                TradingDocument current = TradingDocument.Parse(text, TradingCatalog.Defaults, true);
                // Any group other than "shop" selects the sell list. An unknown id or a wrong
                // value type throws and is caught, so the method returns false.
                TradeSetting setting = group == "shop" ? current.Shop[id] : current.Sell[id];
                string memberValue;
                switch (field)
                {
                    case "price": setting.Price = (int)rawValue; memberValue = setting.Price.ToString(CultureInfo.InvariantCulture); break;
                    case "enabled": setting.Enabled = (bool)rawValue; memberValue = setting.Enabled ? "true" : "false"; break;
                    case "stack": setting.Stack = (int)rawValue; memberValue = setting.Stack.ToString(CultureInfo.InvariantCulture); break;
                    case "requiredGlobalKey":
                        setting.RequiredKey = (string)rawValue ?? "";
                        // Written as a quoted string with backslashes and quotes escaped. For
                        // example, a"b becomes "a\"b".
                        memberValue = "\"" + setting.RequiredKey.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; break;
                    default: throw new ArgumentException("Unknown trading field: " + field);
                }
                // The edited text is parsed before it is written, so an invalid result never
                // reaches the file.
                string candidate = TradingYamlEditor.Replace(text, group, id, field, memberValue);
                TradingDocument validated = TradingDocument.Parse(candidate, TradingCatalog.Defaults, true);
                // Updates the accepted text, stamp and pending state at once, so Poll does not
                // treat this write as an external change.
                ConfigText.WriteAtomic(tradePath, candidate); accepted[tradePath] = candidate;
                FileStamp writtenStamp;
                if (TryGetStamp(tradePath, out writtenStamp)) fileStamps[tradePath] = writtenStamp;
                pending.Remove(tradePath); localTrading = validated; TradingCatalog.Apply(validated);
                if (tradingEditor != null) tradingEditor.Refresh(validated, false);
                if (ZNet.instance != null && ZNet.instance.IsServer()) tradingRpc.SendPackage(ZNet.instance.GetPeers(), MakePackage());
                return true;
            }
            catch (Exception ex) { HaldorExpansionPlugin.Log.LogWarning("[Config] Cannot edit trading.yml from F1: " + ex.Message); return false; }
        }

        private ZPackage MakePackage() { ZPackage pkg = new ZPackage(); pkg.Write(localTrading.Serialize()); return pkg; }
        private IEnumerator RejectClientUpdate(long sender, ZPackage package) { yield break; }
        private IEnumerator ReceiveTrading(long sender, ZPackage package)
        {
            // Only a package from the current server peer is applied. A host, or a sender with any
            // other id, is ignored.
            if (ZNet.instance == null || ZNet.instance.IsServer() || ZNet.instance.GetServerPeer() == null || sender != ZNet.instance.GetServerPeer().m_uid) yield break;
            // Marks this peer as a client, so Update restores local trading after disconnecting.
            try { TradingCatalog.Apply(TradingDocument.Parse(package.ReadString(), TradingCatalog.Defaults, true)); wasClient = true; }
            catch (Exception ex) { HaldorExpansionPlugin.Log.LogError("[Config] Invalid server trading settings: " + ex.Message); }
        }
    }
}
