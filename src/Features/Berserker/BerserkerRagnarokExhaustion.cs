/*
 * Keeps one exhaustion status effect registered in the current ObjectDB and adds it to a player.
 * EnsureRegistered finds it by name or creates it, and clears its cached prototype whenever the
 * ObjectDB instance changes. Configure writes the current settings into it each time it is found
 * or applied. Apply reaches the player's status-effect manager by reflection and calls whichever
 * AddStatusEffect overload accepts the effect. IsActive looks it up by name hash and reports false
 * until a prototype exists.
 */
using System;
using System.Reflection;
using HarmonyLib;
using HaldorExpansion.Compatibility;
using UnityEngine;

namespace HaldorExpansion.Features.Berserker;

internal static class BerserkerRagnarokExhaustion
{
    private static SE_Stats? prototype;
    private static ObjectDB? registeredDb;

    internal static void EnsureRegistered()
    {
        if (ObjectDB.instance == null || ObjectDB.instance.m_StatusEffects == null) return;
        // A new ObjectDB instance means the old prototype belongs to a discarded database, so it
        // is dropped and looked up again.
        if (!ReferenceEquals(registeredDb, ObjectDB.instance)) { registeredDb = ObjectDB.instance; prototype = null; }
        foreach (var existing in ObjectDB.instance.m_StatusEffects)
        {
            if (existing == null || existing.name != "valrator_he_berserker_ragnarok_exhaustion") continue;
            // If an entry with this name is not an SE_Stats, the prototype stays null, and Apply
            // then does nothing.
            prototype = existing as SE_Stats;
            Configure(prototype);
            return;
        }

        prototype = ScriptableObject.CreateInstance<SE_Stats>();
        prototype.name = "valrator_he_berserker_ragnarok_exhaustion";
        Configure(prototype);
        Sprite[]? icons = BerserkerItemRegistration.ItemDrop?.m_itemData?.m_shared?.m_icons;
        // The effect takes the first icon of the berserker item when one is available.
        if (icons is { Length: > 0 }) ReflectionAccess.SetFieldIfExists(prototype, "m_icon", icons[0]);
        ObjectDB.instance.m_StatusEffects.Add(prototype);
    }

    internal static void Apply(Player player)
    {
        if (player == null || player.IsDead()) return;
        EnsureRegistered();
        if (prototype == null) return;
        // Configuring again on every apply lets changed settings take effect without
        // re-registering.
        Configure(prototype);
        object? seMan = GetSEMan(player);
        if (seMan == null) return;
        // Each AddStatusEffect overload whose first parameter accepts a StatusEffect is tried in
        // turn; the first call that succeeds ends the loop, and a failing call moves on to the
        // next one.
        foreach (MethodInfo method in typeof(SEMan).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (method.Name != "AddStatusEffect") continue;
            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length == 0 || !typeof(StatusEffect).IsAssignableFrom(parameters[0].ParameterType)) continue;
            try { method.Invoke(seMan, BuildArgs(parameters, prototype)); return; }
            catch (TargetInvocationException) { continue; }
            catch (ArgumentException) { continue; }
        }
        HaldorExpansionPlugin.Log?.LogWarning("[Berserker] Could not apply Ragnarok Exhaustion with the current SEMan API.");
    }

    internal static bool IsActive(Player player)
    {
        if (player == null || prototype == null) return false;
        var seMan = player.GetSEMan();
        return seMan != null && seMan.GetStatusEffect(prototype.NameHash()) != null;
    }

    private static void Configure(SE_Stats? stats)
    {
        if (stats == null) return;
        ReflectionAccess.SetFieldIfExists(stats, "m_name", "$se_valrator_he_berserker_ragnarok_exhaustion");
        ReflectionAccess.SetFieldIfExists(stats, "m_tooltip", "$se_valrator_he_berserker_ragnarok_exhaustion_desc");
        ReflectionAccess.SetFieldIfExists(stats, "m_ttl", BerserkerConfiguration.RagnarokExhaustionDurationValue);
        // The penalties are stored as fractions: a move penalty of 0.25 becomes a speed modifier
        // of -0.25, and a regen penalty of 0.4 becomes a multiplier of 0.6.
        ReflectionAccess.SetFieldIfExists(stats, "m_speedModifier", -BerserkerConfiguration.RagnarokExhaustionMovePenaltyFraction);
        ReflectionAccess.SetFieldIfExists(stats, "m_staminaRegenMultiplier", 1f - BerserkerConfiguration.RagnarokExhaustionStaminaRegenPenaltyFraction);
    }

    private static object? GetSEMan(Player player)
    {
        // The field is read directly when it exists, and the GetSEMan method is the fallback.
        var field = AccessTools.Field(typeof(Character), "m_seman") ?? AccessTools.Field(typeof(Player), "m_seman");
        if (field != null) return field.GetValue(player);
        var method = AccessTools.Method(typeof(Character), "GetSEMan") ?? AccessTools.Method(typeof(Player), "GetSEMan");
        return method?.Invoke(player, null);
    }

    /// <summary>
    /// The arguments after the effect use their declared defaults. Without a default, bool gets
    /// true, int and float get zero, other value types get their default instance, and reference
    /// types get null.
    /// </summary>
    private static object?[] BuildArgs(ParameterInfo[] parameters, object first)
    {
        var args = new object?[parameters.Length];
        args[0] = first;
        for (int i = 1; i < parameters.Length; i++)
        {
            ParameterInfo p = parameters[i];
            if (p.HasDefaultValue) args[i] = p.DefaultValue;
            else if (p.ParameterType == typeof(bool)) args[i] = true;
            else if (p.ParameterType == typeof(int)) args[i] = 0;
            else if (p.ParameterType == typeof(float)) args[i] = 0f;
            else if (p.ParameterType.IsValueType) args[i] = System.Activator.CreateInstance(p.ParameterType);
            else args[i] = null;
        }
        return args;
    }
}
