/*
 * Loads the add-on's settings from general.cfg, balance.cfg and trading.yml in its own config
 * folder. When those files are absent, it takes their values from the plugin's old single settings
 * file. Open must run first: it creates the ConfigFile objects, binds the general settings and
 * registers them for synchronization. Finish then checks saved key signatures, imports, validates,
 * backs up, saves and records each file's accepted text. Update polls the files on a timer, and
 * trading tables travel from the server to clients through one RPC. The accepted, pending and
 * fileStamps maps are shared by polling, deferred balance saves and in-game trading edits.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using HaldorExpansion.Patches;
using HaldorExpansion.Presentation;
using HaldorExpansion.Trading;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace HaldorExpansion.Configuration
{
    /// <summary>
    /// Used as a single instance with calls in a fixed order: Open, then Finish, then Update each
    /// frame; tradeDirty is static so RequestTradeRefresh needs no instance.
    /// </summary>
    internal sealed class ConfigurationRuntime
    {
        internal ConfigFile General { get; private set; }
        internal ConfigFile Balance { get; private set; }
        internal ConfigFile TradeEntries { get; private set; }
        /// <summary>
        /// Empty until Finish creates the trading editor, so callers can enumerate it at any time.
        /// </summary>
        internal IEnumerable<ConfigEntryBase> TradingUiEntries =>
            tradingEditor == null
                ? Enumerable.Empty<ConfigEntryBase>()
                : tradingEditor.Entries;

        /// <summary>
        /// Returns null while the trading editor has not been created.
        /// </summary>
        internal string TradingDisplayName(ConfigEntryBase entry, bool russian)
        {
            return tradingEditor?.GetDisplayName(entry, russian);
        }
        private string folder;
        /// <summary>
        /// legacyPath is the plugin's original config file; tradePath is trading.yml inside folder.
        /// </summary>
        private string legacyPath, tradePath;
        /// <summary>
        /// The new* flags record which files were missing when Open ran, before anything here wrote
        /// to the folder; Finish uses them to choose import, validation, backup and save. wasClient
        /// holds the previous frame's client state.
        /// </summary>
        private bool newGeneral, newBalance, newTrading, initialized, wasClient;
        /// <summary>
        /// Set from anywhere through RequestTradeRefresh and cleared by Update after one refresh,
        /// so several requests in a frame cost one refresh.
        /// </summary>
        private static bool tradeDirty;
        /// <summary>
        /// Key of a general.cfg setting in the same section, newline, key form that Values builds;
        /// Finish drops it from existing files.
        /// </summary>
        private const string RemovedFacebreakerFlag =
            "Bone Crushers / Костоломы" + "\n" + "Facebreaker RMB Default Migrated";
        /// <summary>
        /// Set by any General or Balance change; Update re-adds localizations once and clears it.
        /// </summary>
        private bool localizationDirty;

        private static bool IsClient => ZNet.instance != null && !ZNet.instance.IsServer();
        /// <summary>
        /// True while Poll copies file values into a ConfigFile, so the Balance change handler does
        /// not schedule a save of the file being reloaded.
        /// </summary>
        private bool applyingConfig;
        private bool balanceSavePending;
        private ConfigEntry<float> pollInterval;
        private ConfigEntry<bool> enableCustomTrading;
        /// <summary>
        /// Last value passed to the custom item lists; null until the first call, so that call
        /// always applies.
        /// </summary>
        private bool? appliedCustomTradingEnabled;
        private const string EnableCustomTradingKey =
            "Custom Trading" + "\n" + "Enable Custom Trading";
        private float nextPoll;
        /// <summary>
        /// Time of the next forced read, which catches edits that keep the same write time and
        /// length.
        /// </summary>
        private float nextFullRead;
        /// <summary>
        /// Falls back to 2 seconds when the entry is missing, infinite, below 0.5 or NaN; the
        /// negated &gt;= test is what makes NaN fail. Example: 0.2 gives 2, 5 gives 5.
        /// </summary>
        private float PollInterval =>
            pollInterval == null || !(pollInterval.Value >= 0.5f) || float.IsInfinity(pollInterval.Value)
                ? 2f
                : pollInterval.Value;

        /// <summary>
        /// Cheap change test: two stamps match when write time and length are equal, and Poll reads
        /// the text only when they differ or a read is forced.
        /// </summary>
        private struct FileStamp
        {
            internal readonly DateTime LastWriteUtc;
            internal readonly long Length;

            internal FileStamp(DateTime lastWriteUtc, long length)
            {
                LastWriteUtc = lastWriteUtc;
                Length = length;
            }

            internal bool SameAs(FileStamp other)
            {
                return LastWriteUtc == other.LastWriteUtc && Length == other.Length;
            }
        }

        /// <summary>
        /// Returns false with a default stamp when the file does not exist.
        /// </summary>
        private static bool TryGetStamp(string path, out FileStamp stamp)
        {
            var info = new FileInfo(path);
            if (!info.Exists) { stamp = default(FileStamp); return false; }
            stamp = new FileStamp(info.LastWriteTimeUtc, info.Length);
            return true;
        }

        internal static void RequestTradeRefresh() { tradeDirty = true; }

        /// <summary>
        /// Reading the existing files here discards the parse result, so these calls only make
        /// malformed text throw before any ConfigFile is created or bound.
        /// </summary>
        internal void Open(HaldorExpansionPlugin plugin)
        {
            legacyPath = plugin.Config.ConfigFilePath;
            // Setting values on the old plugin config no longer saves it while its contents are
            // being moved.
            plugin.Config.SaveOnConfigSet = false;
            folder = Path.Combine(Paths.ConfigPath, "valrator-HaldorExpansion");
            Directory.CreateDirectory(folder);
            var generalPath = Path.Combine(folder, "general.cfg");
            var balancePath = Path.Combine(folder, "balance.cfg");
            tradePath = Path.Combine(folder, "trading.yml");
            newGeneral = !File.Exists(generalPath); newBalance = !File.Exists(balancePath); newTrading = !File.Exists(tradePath);
            if (!newGeneral)
            {
                ConfigText.Parse(File.ReadAllText(generalPath));
            }
            if (!newBalance)
            {
                ConfigText.Parse(File.ReadAllText(balancePath));
            }
            General = new ConfigFile(generalPath, false, plugin.Info.Metadata) { SaveOnConfigSet = false };
            pollInterval = General.Bind(
                "Configuration",
                "Config check interval (seconds)",
                3f,
                new ConfigDescription(
                    "How often to check general.cfg, balance.cfg, trading.yml and " +
                    "custom-trading.yml for external changes. Checks file timestamps " +
                    "and sizes before reading; modified files are verified twice before " +
                    "applying. Minimum 0.5 seconds, by default 3. Local setting, applies " +
                    "while playing. Интервал проверки изменений конфигов в секундах. " +
                    "По умолчанию 3, минимум 0.5.",
                    new AcceptableValueRange<float>(0.5f, float.MaxValue)));
            // Jotunn's BindConfig; the final argument marks the entry for server synchronization.
            enableCustomTrading = General.BindConfig(
                "Custom Trading",
                "Enable Custom Trading",
                true,
                "Enable or disable all user-defined Haldor offers in " +
                "custom-trading.yml. Does not change vanilla items, built-in " +
                "HaldorExpansion offers or the YAML file. Server synchronized. Only server admins can change it " +
                "while connected. BepInEx Configuration Manager (F1) is optional.",
                true);
            Balance = new ConfigFile(balancePath, false, plugin.Info.Metadata) { SaveOnConfigSet = false };
            // Holds the trading entries shown in the settings menu and receives legacy trading
            // values in Finish; it is not registered for synchronization.
            TradeEntries = new ConfigFile(Path.Combine(folder, ".trading-memory"), false) { SaveOnConfigSet = false };
            // Replaces the value behind plugin.Config so later code reading it gets General.
            // Throwing here happens before anything is moved, so the legacy file is untouched.
            var configField = AccessTools.Field(typeof(BaseUnityPlugin), "<Config>k__BackingField");
            if (configField == null)
            {
                throw new NotSupportedException("BepInEx Config backing field unavailable; old config preserved.");
            }
            configField.SetValue(plugin, General);
            // General and Balance take part in Jotunn's config synchronization; TradeEntries does
            // not.
            SynchronizationManager.Instance.RegisterCustomConfig(General);
            SynchronizationManager.Instance.RegisterCustomConfig(Balance);
        }

        /// <summary>
        /// Runs once after all settings are bound. Order matters: check old formats, import legacy
        /// values, parse and upgrade trading, validate, build the new schema, back up, save,
        /// re-read, write the sidecar, archive the legacy file, then start syncing and polling. Any
        /// exception before the archive step leaves the legacy file in place.
        /// </summary>
        internal void Finish()
        {
            // A legacy file still present means no earlier run completed the migration.
            var migrationRequired = File.Exists(legacyPath);

            // ── Schema validation (fail-fast before any migration) ──────────────
            var schemaPath = Path.Combine(folder, ".format-schema");
            // Sidecar holding key signatures from the last successful run; null on a first run.
            var oldSchema = File.Exists(schemaPath) ? ConfigSchema.Read(schemaPath) : null;
            if (oldSchema != null)
            {
                // A sidecar means an earlier run wrote all three files, so a missing one is
                // treated as lost rather than as a first install.
                if (newGeneral || newBalance || newTrading)
                {
                    throw new System.FormatException(
                        "A configuration file is missing. Restore it before upgrading.");
                }
            }
            // Parsed before Finish writes anything, so these hold the files as found.
            var oldG = newGeneral ? null : ConfigText.Parse(File.ReadAllText(General.ConfigFilePath));
            var oldB = newBalance ? null : ConfigText.Parse(File.ReadAllText(Balance.ConfigFilePath));
            var oldTradeText = newTrading ? null : File.ReadAllText(tradePath);
            // Both upgrade checks read the old trading text. With either pending, the signature
            // check and parse use the older default table so the old file still matches.
            var berserkerTableUpgrade = !newTrading && BerserkerTradingMigration.NeedsUpgrade(oldTradeText);
            var flametalTableUpgrade = !newTrading && FlametalTradingMigration.NeedsUpgrade(oldTradeText);
            var schemaDefaults = TradingCatalog.Defaults;
            if (flametalTableUpgrade) schemaDefaults =
                FlametalTradingMigration.LegacyDefaults(schemaDefaults);
            if (berserkerTableUpgrade)
            {
                schemaDefaults = BerserkerTradingMigration.LegacyDefaults(schemaDefaults);
            }
            if (oldSchema != null)
            {
                // A general.cfg mismatch passes when it disappears after removing
                // EnableCustomTradingKey and toggling RemovedFacebreakerFlag, which is added if
                // absent or removed if present. Example: keys A, B and the switch against a
                // sidecar for A, B and the flag: dropping the switch leaves A, B, adding the flag
                // gives A, B and the flag, which matches.
                if (ConfigSchema.Signature(oldG.Keys) != oldSchema.General)
                {
                    var g = new HashSet<string>(oldG.Keys);
                    g.Remove(EnableCustomTradingKey);
                    if (ConfigSchema.Signature(g) != oldSchema.General)
                    {
                        if (!g.Add(RemovedFacebreakerFlag)) g.Remove(RemovedFacebreakerFlag);
                        ConfigSchema.Require(oldSchema.General, ConfigSchema.Signature(g), "general.cfg");
                    }
                }
                // Balance and trading signatures get no tolerance.
                ConfigSchema.Require(oldSchema.Balance, ConfigSchema.Signature(oldB.Keys), "balance.cfg");
                ConfigSchema.Require(oldSchema.Trading, ConfigSchema.TradingSignature(oldTradeText, schemaDefaults, false), "trading.yml");
            }
            // Removed from oldG here so the later Validate of old general values does not check it
            // against the bound entries.
            var removedFacebreakerFlagPresent =
                oldG != null && oldG.Remove(RemovedFacebreakerFlag);

            // ── Legacy migration ────────────────────────────────────────────────
            if (migrationRequired)
            {
                // Only files that did not exist take legacy values; an existing new file wins over
                // the old file.
                var old = ConfigText.Parse(File.ReadAllText(legacyPath));
                if (newGeneral) Import(General, old);
                if (newBalance) Import(Balance, old);
                if (newTrading) Import(TradeEntries, old);
            }

            // A new install builds trading from the TradeEntries entries, which may hold imported
            // legacy values; otherwise the file is parsed with the defaults its format matches.
            localTrading = newTrading
                ? TradingCatalog.FromEntries()
                : TradingDocument.Parse(
                    oldTradeText, schemaDefaults, oldSchema == null);
            // The flametal step runs first, against defaults still in the berserker legacy form
            // when that upgrade is also pending; the berserker step then moves to current
            // defaults, so each step sees the defaults its input was written against.
            if (flametalTableUpgrade)
            {
                var oldDefaults = berserkerTableUpgrade
                    ? BerserkerTradingMigration.LegacyDefaults(TradingCatalog.Defaults)
                    : TradingCatalog.Defaults;
                localTrading = FlametalTradingMigration.Upgrade(localTrading, oldDefaults);
            }
            if (berserkerTableUpgrade)
            {
                localTrading = BerserkerTradingMigration.Upgrade(
                    localTrading, TradingCatalog.Defaults);
            }
            // The result is discarded, so this only throws if the upgraded table would not load
            // with current defaults.
            TradingDocument.Parse(localTrading.Serialize(), TradingCatalog.Defaults, true);

            // ── Full validation of migrated values ──────────────────────────────
            Validate(General, Values(General));
            Validate(Balance, Values(Balance));
            // complete is required only without a sidecar and when the file already has the custom
            // trading key; otherwise missing keys are allowed because the save below writes every
            // bound entry.
            if (!newGeneral)
            {
                Validate(
                    General,
                    oldG,
                    false,
                    oldSchema == null &&
                        oldG.ContainsKey(EnableCustomTradingKey));
            }
            // Without a sidecar, balance.cfg must list every bound key.
            if (!newBalance) Validate(Balance, oldB, false, oldSchema == null);

            // ── Build new schema from current defaults ──────────────────────────
            var newSchema = new ConfigSchema
            {
                General = ConfigSchema.Signature(Values(General).Keys),
                Balance = ConfigSchema.Signature(Values(Balance).Keys),
                Trading = ConfigSchema.TradingSignature(
                    TradingCatalog.Defaults.Serialize(),
                    TradingCatalog.Defaults, true)
            };

            // general.cfg is saved when new, when it held the removed flag, when it lacks the
            // custom trading key, or when the sidecar signature differs from the bound keys.
            var saveG = newGeneral || removedFacebreakerFlagPresent ||
                !oldG.ContainsKey(EnableCustomTradingKey) ||
                (oldSchema != null && oldSchema.General != newSchema.General);
            var saveB = newBalance || (oldSchema != null && oldSchema.Balance != newSchema.Balance);
            // trading.yml is rewritten after either table upgrade so the file matches
            // localTrading.
            var saveT = newTrading || berserkerTableUpgrade || flametalTableUpgrade ||
                (oldSchema != null && oldSchema.Trading != newSchema.Trading);

            // ── Backup all existing files before any overwrite ──────────────────
            if (saveG || saveB || saveT)
            {
                var backups = Path.Combine(folder, "backups");
                Directory.CreateDirectory(backups);
                // Backups are taken only of existing files about to be overwritten; a UTC stamp
                // plus a GUID keeps repeated backups within one second apart.
                if (!newGeneral && saveG) Backup(General.ConfigFilePath, backups);
                if (!newBalance && saveB) Backup(Balance.ConfigFilePath, backups);
                if (!newTrading && saveT) Backup(tradePath, backups);
                if (oldSchema != null) Backup(schemaPath, backups);
            }

            // ── Save changed files ──────────────────────────────────────────────
            if (saveG)
            {
                // ConfigFile keeps keys it read from disk without a binding and writes them back
                // on Save, so the flag line is removed on disk and the file reloaded first.
                if (removedFacebreakerFlagPresent)
                {
                    var cleanedGeneral = ConfigText.WithoutSetting(
                        File.ReadAllText(General.ConfigFilePath),
                        RemovedFacebreakerFlag);
                    ConfigText.WriteAtomic(General.ConfigFilePath, cleanedGeneral);
                    General.Reload();
                }
                General.Save();
            }
            if (saveB) Balance.Save();
            if (saveT) ConfigText.WriteAtomic(tradePath, localTrading.Serialize());

            // ── Verify written files ────────────────────────────────────────────
            Validate(General, ConfigText.Parse(File.ReadAllText(General.ConfigFilePath)), complete: true);
            Validate(Balance, ConfigText.Parse(File.ReadAllText(Balance.ConfigFilePath)), complete: true);
            TradingDocument.Parse(File.ReadAllText(tradePath), TradingCatalog.Defaults, true);

            // ── Write schema sidecar last (after all files confirmed written) ───
            if (oldSchema == null || saveG || saveB || saveT)
            {
                ConfigText.WriteAtomic(schemaPath, newSchema.Serialize());
            }

            // ── Legacy archive (after everything succeeded) ─────────────────────
            if (migrationRequired)
            {
                var backups = Path.Combine(folder, "backups");
                Directory.CreateDirectory(backups);
                // The legacy file is moved, not copied, so migrationRequired is false on later
                // launches; a note is left in its folder.
                var target = Path.Combine(backups, "legacy-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") +
                    "-" + Guid.NewGuid().ToString("N") + ".cfg.bak");
                File.Move(legacyPath, target);
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(legacyPath), "valrator.haldor.expansion.CONFIG_MOVED.txt"),
                    "Settings moved / Настройки перенесены:\nconfig/valrator-HaldorExpansion" +
                    "/\ngeneral.cfg: keys, UI.\nbalance.cfg: abilities.\n trading.yml: trading.\nOld config is a backup only in backups/." +
                    "\n");
            }

            // Trading is applied and the editor built only once the files are final.
            TradingCatalog.Apply(localTrading);
            tradingEditor = new TradingEditorSettings(
                this, TradeEntries, localTrading);
            // General saves each change at once; Balance stays manual and is saved by Update
            // through balanceSavePending.
            General.SaveOnConfigSet = true;
            Balance.SaveOnConfigSet = false;

            // Seeds accepted text and stamps for all three files so the first poll sees no change.
            foreach (var path in new[] { General.ConfigFilePath, Balance.ConfigFilePath, tradePath })
            {
                accepted[path] = File.ReadAllText(path);
                FileStamp st;
                if (TryGetStamp(path, out st)) fileStamps[path] = st;
            }
            nextFullRead = Time.unscaledTime + 60f;
            // The server-side handler ignores client packages, ReceiveTrading handles the
            // server's, and initial synchronization sends MakePackage to joining peers.
            tradingRpc = NetworkManager.Instance.AddRPC(
                "TradingConfigV1", RejectClientUpdate, ReceiveTrading);
            SynchronizationManager.Instance.AddInitialSynchronization(
                tradingRpc, MakePackage);
            Balance.SettingChanged += (_, __) =>
            {
                localizationDirty = true;
                // Only a local authority that was not just a client, and not Poll's own reload,
                // schedules a save, so synced values on clients are not written to disk.
                if (!IsClient && !wasClient && !applyingConfig) balanceSavePending = true;
            };
            General.SettingChanged += (_, __) =>
            {
                localizationDirty = true;
                SetCustomTradingEnabled();
            };
            // appliedCustomTradingEnabled is still null here, so the initial value always takes
            // effect.
            SetCustomTradingEnabled();
            customTrading.Initialize(folder);
            initialized = true;
        }

        /// <summary>
        /// Called every Update and on General changes; the cached value limits work to real
        /// toggles, and a missing entry counts as enabled.
        /// </summary>
        private void SetCustomTradingEnabled()
        {
            var enabled = enableCustomTrading == null ||
                          enableCustomTrading.Value;
            if (appliedCustomTradingEnabled.HasValue &&
                appliedCustomTradingEnabled.Value == enabled)
            {
                return;
            }

            appliedCustomTradingEnabled = enabled;
            CustomShopItems.SetEnabled(enabled);
            CustomBuyItems.SetEnabled(enabled);
            RequestTradeRefresh();
        }

        private static void Backup(string path, string backups)
        {
            var target = Path.Combine(backups, Path.GetFileName(path) + "-" +
                DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".bak");
            File.Copy(path, target);
        }
        /// <summary>
        /// Keys are section, newline, key, the form Validate and Poll look up; values are the
        /// entries' serialized text.
        /// </summary>
        private static Dictionary<string, string> Values(ConfigFile file) =>
            file.ToDictionary(p => p.Key.Section + "\n" + p.Key.Key, p => p.Value.GetSerializedValue());
        /// <summary>
        /// Looks up each bound entry under its legacy key and validates all found values before
        /// assigning any, so a bad value throws before any entry changes.
        /// </summary>
        private static void Import(ConfigFile file, Dictionary<string, string> old)
        {
            var values = new Dictionary<string, string>();
            foreach (var pair in file)
            {
                string value;
                var legacy = ConfigText.LegacyKey(pair.Key.Section, pair.Key.Key);
                if (old.TryGetValue(legacy, out value))
                {
                    values.Add(pair.Key.Section + "\n" + pair.Key.Key, value);
                }
            }
            // legacy: true skips range validation for imported values.
            Validate(file, values, legacy: true);
            foreach (var pair in file)
            {
                string value;
                if (values.TryGetValue(pair.Key.Section + "\n" + pair.Key.Key, out value))
                {
                    pair.Value.SetSerializedValue(value);
                }
            }
        }
        /// <summary>
        /// Throws FormatException for an unknown key, a NaN or infinite float, or, unless legacy, a
        /// value outside the entry's acceptable range.
        /// </summary>
        private static void Validate(ConfigFile file, Dictionary<string, string> values,
            bool legacy = false, bool complete = false)
        {
            var byKey = file.ToDictionary(p => p.Key.Section + "\n" + p.Key.Key, p => p.Value);
            // Together with the unknown-key check this makes the key sets equal. Example: three
            // bound entries and two parsed values throw Incomplete config.
            if (complete && values.Count != byKey.Count)
            {
                throw new FormatException("Incomplete config: keep all settings in the file.");
            }
            foreach (var pair in values)
            {
                ConfigEntryBase entry;
                if (!byKey.TryGetValue(pair.Key, out entry)) throw new FormatException("Unknown setting: " + pair.Key.Replace('\n', '/'));
                var value = TomlTypeConverter.ConvertToValue(pair.Value, entry.SettingType);
                if (value is float && (float.IsNaN((float)value) || float.IsInfinity((float)value)))
                    throw new FormatException("Non-finite value: " + pair.Key);
                if (!legacy && entry.Description.AcceptableValues != null && !entry.Description.AcceptableValues.IsValid(value))
                    throw new FormatException("Out of range: " + pair.Key);
            }
        }

        /// <summary>
        /// Runs each frame once Finish is done: custom trading switch and its own poll,
        /// client-to-local transition, editor refresh, timed file polls, deferred balance save,
        /// localization, then shop refresh.
        /// </summary>
        internal void Update()
        {
            if (!initialized) { return; }
            SetCustomTradingEnabled();
            customTrading.Update(PollInterval);
            var client = IsClient;
            // Leaving a server: the server's table is replaced by this machine's file document.
            if (wasClient && !client)
            {
                TradingCatalog.Apply(localTrading);
                // Local authority resumed; the next accepted local poll is fresh.
                accepted[Balance.ConfigFilePath] = "";
            }
            wasClient = client;
            tradingEditor?.Refresh(TradingCatalog.Current, false);
            if (Time.unscaledTime >= nextPoll)
            {
                // Every 60 seconds fullRead forces a read even when stamps match.
                nextPoll = Time.unscaledTime + PollInterval;
                var fullRead = Time.unscaledTime >= nextFullRead;
                if (fullRead) nextFullRead = Time.unscaledTime + 60f;
                Poll(General.ConfigFilePath, General, false, fullRead);
                // As a client, balance and trading files are read but not applied; General is
                // applied locally except for the synced switch.
                Poll(Balance.ConfigFilePath, Balance, client, fullRead);
                Poll(tradePath, null, client, fullRead);
            }
            // Dropped without saving when the game became a client since the change.
            if (balanceSavePending)
            {
                balanceSavePending = false;
                if (!client)
                {
                    try
                    {
                        // Finish F1 edits at a safe update boundary so the pretty file is complete.
                        Balance.Save();
                        // Recording the saved text as accepted keeps the next poll from treating
                        // this save as an external edit.
                        accepted[Balance.ConfigFilePath] = File.ReadAllText(Balance.ConfigFilePath);
                        FileStamp stamp;
                        if (TryGetStamp(Balance.ConfigFilePath, out stamp))
                        {
                            fileStamps[Balance.ConfigFilePath] = stamp;
                        }
                        pending.Remove(Balance.ConfigFilePath);
                    }
                    catch (Exception e)
                    {
                        HaldorExpansionPlugin.Log.LogError(
                            "[Config] Cannot save balance: " + e.Message);
                    }
                }
            }
            if (localizationDirty)
            {
                localizationDirty = false;
                ModLocalization.AddLocalizations();
            }
            if (tradeDirty)
            {
                tradeDirty = false;
                TrophyValueUpdater.ApplyTrophyValues(ObjectDB.instance);
                if (StoreGui.instance != null && StoreGui.IsVisible())
                {
                    // Reads the private m_trader field; only an open Haldor store is rebuilt and
                    // its list refilled; trophy values were applied just above.
                    var trader = AccessTools.Field(typeof(StoreGui), "m_trader")
                        .GetValue(StoreGui.instance) as Trader;
                    if (HaldorShopUpdater.IsHaldor(trader))
                    {
                        HaldorShopExpansionPatch.Refresh(trader, false);
                        AccessTools.Method(typeof(StoreGui), "FillList")
                            .Invoke(StoreGui.instance, null);
                    }
                }
            }
        }

        /// <summary>
        /// Applies an external edit only when two polls in a row read the same text that differs
        /// from accepted. Example: with a 3-second interval, text saved at t=0 is pending at the
        /// next poll and applied about 3 seconds later if unchanged. accepted is set before
        /// validation, so text that fails is logged once and not retried until it changes.
        /// </summary>
        private void Poll(string path, ConfigFile file, bool remoteAuthority,
            bool fullRead)
        {
            try
            {
                FileStamp stamp;
                // A deleted file clears its stamp and pending text but keeps accepted.
                if (!TryGetStamp(path, out stamp))
                {
                    fileStamps.Remove(path);
                    pending.Remove(path);
                    return;
                }
                FileStamp old;
                // Skips reading when stamps match, nothing is pending, no full read is due and
                // accepted is non-empty; Update's empty balance text forces a read.
                if (!fullRead && !pending.ContainsKey(path) &&
                    accepted[path].Length > 0 &&
                    fileStamps.TryGetValue(path, out old) &&
                    old.SameAs(stamp)) return;

                var raw = File.ReadAllText(path);
                FileStamp after;
                // If the stamp changed during the read, the poll is abandoned and retried next
                // time.
                if (!TryGetStamp(path, out after) || !after.SameAs(stamp)) return;
                fileStamps[path] = stamp;
                if (accepted[path] == raw) { pending.Remove(path); return; }

                string previous;
                if (!pending.TryGetValue(path, out previous) || previous != raw)
                {
                    pending[path] = raw;
                    return;
                }
                accepted[path] = raw;
                pending.Remove(path);
                // Config files must be complete; trading.yml goes through the strict parser and
                // replaces localTrading even on clients, where it is not applied.
                if (file != null) { Validate(file, ConfigText.Parse(raw), complete: true); }
                else
                {
                    var document = TradingDocument.Parse(raw, TradingCatalog.Defaults, true);
                    localTrading = document;
                    if (!remoteAuthority)
                    {
                        TradingCatalog.Apply(document);
                        if (ZNet.instance != null && ZNet.instance.IsServer())
                        {
                            // A host pushes the new table to all peers.
                            tradingRpc.SendPackage(ZNet.instance.GetPeers(), MakePackage());
                        }
                    }
                }
                if (file != null && !remoteAuthority)
                {
                    // Saving is paused while file values are copied in, so applying them does not
                    // rewrite the file; the finally block restores it.
                    var save = file.SaveOnConfigSet;
                    file.SaveOnConfigSet = false;
                    applyingConfig = true;
                    try
                    {
                        var values = ConfigText.Parse(raw);
                        foreach (var pair in file)
                        {
                            // On clients the custom trading switch is left to synchronization.
                            if (!IsClient || file != General ||
                                pair.Value != enableCustomTrading)
                            {
                                string value;
                                if (values.TryGetValue(pair.Key.Section + "\n" + pair.Key.Key,
                                    out value))
                                {
                                    pair.Value.SetSerializedValue(value);
                                }
                            }
                        }
                        // Invokes ConfigFile's private reload method so ConfigReloaded listeners
                        // run.
                        AccessTools.Method(typeof(ConfigFile), "OnConfigReloaded").Invoke(file, null);
                    }
                    finally { file.SaveOnConfigSet = save; applyingConfig = false; }
                }
                HaldorExpansionPlugin.Log.LogInfo("[Config] " + Path.GetFileName(path) + (remoteAuthority ? ": local file changed; server settings remain active." : ": reloaded."));
            }
            catch (Exception e)
            {
                HaldorExpansionPlugin.Log.LogWarning("[Config] " + path + ": " + e.Message + " Last valid settings retained.");
            }
        }

        /// <summary>
        /// Server or single player only. Refuses while the file differs from accepted, so an edit
        /// polling has not yet taken is not overwritten. The new value is set on a parsed copy,
        /// only that field's text is replaced in the YAML, and the result is re-parsed before
        /// writing and recorded as accepted.
        /// </summary>
        internal bool TryEditTrading(string group, string id, string field, object rawValue)
        {
            if (!initialized || IsClient) return false;
            try
            {
                var raw = File.ReadAllText(tradePath);
                if (raw != accepted[tradePath])
                {
                    throw new InvalidOperationException("trading.yml was edited externally; wait for its reload first.");
                }
                var document = TradingDocument.Parse(raw, TradingCatalog.Defaults, true);
                // Any group other than "shop" selects the sell table.
                var setting = group == "shop" ? document.Shop[id] : document.Sell[id];
                string value;
                switch (field)
                {
                    // A wrong boxed type makes the cast throw, which the catch turns into false;
                    // the YAML text is taken back from the setting.
                    case "price": setting.Price = (int)rawValue; value = setting.Price.ToString(CultureInfo.InvariantCulture); break;
                    case "enabled": setting.Enabled = (bool)rawValue; value = setting.Enabled ? "true" : "false"; break;
                    case "stack": setting.Stack = (int)rawValue; value = setting.Stack.ToString(CultureInfo.InvariantCulture); break;
                    case "requiredGlobalKey":
                        setting.RequiredKey = (string)rawValue ?? "";
                        // Backslashes are escaped before quotes so added escapes are not doubled.
                        // Example: a"b becomes "a\"b", and null becomes "".
                        value = "\"" + setting.RequiredKey.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                        break;
                    default: throw new ArgumentException("Unknown trading field: " + field);
                }
                var replaced = TradingYamlEditor.Replace(raw, group, id, field, value);
                // Parsed before writing, so a replacement that breaks the document throws and
                // leaves the file untouched.
                var edited = TradingDocument.Parse(replaced, TradingCatalog.Defaults, true);
                ConfigText.WriteAtomic(tradePath, replaced);
                accepted[tradePath] = replaced;
                FileStamp stamp;
                if (TryGetStamp(tradePath, out stamp)) fileStamps[tradePath] = stamp;
                pending.Remove(tradePath);
                localTrading = edited;
                TradingCatalog.Apply(edited);
                tradingEditor?.Refresh(edited, false);
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    tradingRpc.SendPackage(
                        ZNet.instance.GetPeers(), MakePackage());
                }
                return true;
            }
            catch (Exception e)
            {
                HaldorExpansionPlugin.Log.LogWarning("[Config] Cannot edit trading.yml from F1: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends localTrading, the host's table from trading.yml.
        /// </summary>
        private ZPackage MakePackage() { var package = new ZPackage(); package.Write(localTrading.Serialize()); return package; }
        private IEnumerator RejectClientUpdate(long sender, ZPackage package) { yield break; }
        private IEnumerator ReceiveTrading(long sender, ZPackage package)
        {
            // Only packages from the current server peer are accepted, and only on clients.
            if (ZNet.instance == null || ZNet.instance.IsServer() ||
                ZNet.instance.GetServerPeer() == null ||
                sender != ZNet.instance.GetServerPeer().m_uid) yield break;
            try
            {
                TradingCatalog.Apply(TradingDocument.Parse(
                    package.ReadString(), TradingCatalog.Defaults, true));
                // Initial sync can arrive early; keep Update from restoring file trading.
                wasClient = true;
            }
            catch (Exception e)
            { HaldorExpansionPlugin.Log.LogError("[Config] Invalid server trading settings: " + e.Message); }
            yield break;
        }

        /// <summary>
        /// Last stamp seen per path.
        /// </summary>
        private readonly Dictionary<string, FileStamp> fileStamps = new Dictionary<string, FileStamp>();
        /// <summary>
        /// Text last applied or written per path; an empty string forces the next poll to read.
        /// </summary>
        private readonly Dictionary<string, string> accepted = new Dictionary<string, string>();
        /// <summary>
        /// Changed text seen once and awaiting a matching second read.
        /// </summary>
        private readonly Dictionary<string, string> pending = new Dictionary<string, string>();
        private readonly CustomTradingRuntime customTrading = new CustomTradingRuntime();
        private CustomRPC tradingRpc;
        /// <summary>
        /// Table read from trading.yml; on clients the applied table comes from the server instead.
        /// </summary>
        private TradingDocument localTrading;
        private TradingEditorSettings tradingEditor;
    }
}
