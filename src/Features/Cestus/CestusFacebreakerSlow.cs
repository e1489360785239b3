/*
 * Provides the Facebreaker clash slow as a status effect. EnsureRegistered finds or creates a
 * named SE_Stats in the current ObjectDB, and Apply gives it to a character or restarts its timer.
 * The prototype is cached per ObjectDB instance and cleared when the instance changes. Its fields
 * and the SEMan add call are reached by reflection, so a missing field is skipped, and Apply tries
 * each AddStatusEffect overload in turn, warning once if none succeeds.
 */
using System;
using System.Reflection;
using HaldorExpansion.Compatibility;
using UnityEngine;

namespace HaldorExpansion.Features.Cestus
{
    /// <summary>
    /// Adds one SE_Stats effect with a -60% speed modifier to the local ObjectDB.
    /// Existing ObjectDB entries remain untouched.
    /// </summary>
    internal static class CestusFacebreakerSlow
    {
        /// <summary>
        /// Serves both as the asset name given to the created effect and as the key for finding it
        /// again in ObjectDB.
        /// </summary>
        private const string EffectId = "valrator_he_cestus_facebreaker_clash";
        internal const string NameKey = "$se_he_facebreaker_clash";
        internal const string DescriptionKey = "$se_he_facebreaker_clash_desc";
        /// <summary>
        /// Gathered once, including non-public methods; Apply filters them by name and by first
        /// parameter.
        /// </summary>
        private static readonly MethodInfo[] SeManMethods =
            typeof(SEMan).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// The ObjectDB the cached prototype belongs to; a different instance forces a fresh
        /// lookup.
        /// </summary>
        private static ObjectDB registeredDb;
        private static SE_Stats prototype;
        /// <summary>
        /// Limits the unsupported-signature warning to one log line per session.
        /// </summary>
        private static bool warned;

        internal static void EnsureRegistered()
        {
            if (ObjectDB.instance == null || ObjectDB.instance.m_StatusEffects == null)
            {
                return;
            }
            // A new ObjectDB instance invalidates the prototype cached for the old one.
            if (registeredDb != ObjectDB.instance)
            {
                registeredDb = ObjectDB.instance;
                prototype = null;
            }
            foreach (StatusEffect effect in ObjectDB.instance.m_StatusEffects)
            {
                if (effect != null && effect.name == EffectId)
                {
                    // An entry with this name that is not an SE_Stats leaves the prototype null,
                    // and Apply then does nothing.
                    prototype = effect as SE_Stats;
                    return;
                }
            }
            // Each field is set only if it exists on SE_Stats.
            prototype = ScriptableObject.CreateInstance<SE_Stats>();
            prototype.name = EffectId;
            ReflectionAccess.SetFieldIfExists(prototype, "m_name", NameKey);
            ReflectionAccess.SetFieldIfExists(prototype, "m_tooltip", DescriptionKey);
            ReflectionAccess.SetFieldIfExists(prototype, "m_ttl", CestusFacebreaker.SlowDurationSeconds);
            // The modifier is stored as a negative; a SlowFraction of 0.6 gives -0.6.
            ReflectionAccess.SetFieldIfExists(prototype, "m_speedModifier", -CestusFacebreaker.SlowFraction);
            ObjectDB.instance.m_StatusEffects.Add(prototype);
        }

        internal static void Apply(Character target)
        {
            if (target == null || target.IsDead())
            {
                return;
            }
            // EnsureRegistered runs on every call, so a changed ObjectDB is picked up before the
            // effect is applied.
            EnsureRegistered();
            if (prototype == null)
            {
                return;
            }
            SEMan manager = target.GetSEMan();
            if (manager == null)
            {
                return;
            }
            // A target that already has the effect, matched by name hash, only has its timer
            // restarted, so repeated clashes extend the slow instead of stacking it.
            StatusEffect existing = manager.GetStatusEffect(prototype.NameHash());
            if (existing != null)
            {
                existing.ResetTime();
                return;
            }
            // Only overloads named AddStatusEffect whose first parameter accepts a StatusEffect
            // are tried.
            foreach (MethodInfo method in SeManMethods)
            {
                if (method.Name != "AddStatusEffect")
                {
                    continue;
                }
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 0 ||
                    !typeof(StatusEffect).IsAssignableFrom(parameters[0].ParameterType))
                {
                    continue;
                }
                // The prototype goes first. Other parameters use their declared default, or true
                // for bool, 0 for float and int, a default instance for other value types, and
                // null for reference types.
                object[] arguments = new object[parameters.Length];
                arguments[0] = prototype;
                for (int i = 1; i < parameters.Length; i++)
                {
                    if (parameters[i].HasDefaultValue)
                    {
                        arguments[i] = parameters[i].DefaultValue;
                    }
                    else if (parameters[i].ParameterType == typeof(bool))
                    {
                        arguments[i] = true;
                    }
                    else if (parameters[i].ParameterType == typeof(float))
                    {
                        arguments[i] = 0f;
                    }
                    else if (parameters[i].ParameterType == typeof(int))
                    {
                        arguments[i] = 0;
                    }
                    else
                    {
                        arguments[i] = parameters[i].ParameterType.IsValueType
                            ? Activator.CreateInstance(parameters[i].ParameterType)
                            : null;
                    }
                }
                try
                {
                    // A call that throws inside the method or rejects its arguments moves on to
                    // the next overload; the first call that completes ends the search.
                    method.Invoke(manager, arguments);
                }
                catch (TargetInvocationException)
                {
                    continue;
                }
                catch (ArgumentException)
                {
                    continue;
                }
                return;
            }
            // Reached only when no overload completed.
            if (!warned)
            {
                warned = true;
                HaldorExpansionPlugin.Log?.LogWarning(
                    "[Cestus Facebreaker] Slow status could not be applied: unsupported SEMan signature.");
            }
        }
    }
}
