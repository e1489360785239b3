/*
 * Sets a field by name through reflection, searching the object's type and its base types, for
 * fields that only some game versions have or that are not public. A field that does not exist is
 * skipped without an error.
 */
using HarmonyLib;

namespace HaldorExpansion.Compatibility
{
    internal static class ReflectionAccess
    {
        internal static void SetFieldIfExists(object target, string fieldName, object value)
        {
            AccessTools.Field(target.GetType(), fieldName)?.SetValue(target, value);
        }
    }
}
