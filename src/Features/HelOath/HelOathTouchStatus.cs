/*
 * Adds the SE_HelOathTouch status effect to the current ObjectDB once, named with the first
 * touch stage's texts from HelOathIds. Existing ObjectDB entries remain untouched.
 */
using HaldorExpansion.Compatibility;
using UnityEngine;

namespace HaldorExpansion.Features.HelOath
{
    internal static class HelOathTouchStatus
    {
        internal static void EnsureRegistered()
        {
            if (ObjectDB.instance == null || ObjectDB.instance.m_StatusEffects == null) return;
            foreach (StatusEffect effect in ObjectDB.instance.m_StatusEffects)
                if (effect != null && effect.name == HelOathIds.TouchStatus) return;
            SE_Stats status = ScriptableObject.CreateInstance<SE_Stats>();
            status.name = HelOathIds.TouchStatus;
            ReflectionAccess.SetFieldIfExists(status, "m_name", HelOathIds.TouchNameKey(1));
            ReflectionAccess.SetFieldIfExists(status, "m_tooltip", HelOathIds.TouchDescriptionKey(1));
            ObjectDB.instance.m_StatusEffects.Add(status);
        }
    }
}
