/*
 * Resolves an item prefab by name from ObjectDB first and falls back to Jotunn's managers when
 * ObjectDB is missing or lacks the name. Registered only falls back to ItemManager items, while
 * Source accepts any PrefabManager prefab.
 */
using Jotunn.Managers;
using UnityEngine;

namespace HaldorExpansion.Integration
{
    internal static class ItemPrefabLookup
    {
        // ObjectDB first, then the item registered with Jotunn's ItemManager.
        internal static GameObject Registered(string name)
        {
            return ObjectDB.instance?.GetItemPrefab(name)
                   ?? ItemManager.Instance.GetItem(name)?.ItemPrefab;
        }

        // ObjectDB first, then any prefab known to Jotunn's PrefabManager.
        internal static GameObject Source(string name)
        {
            return ObjectDB.instance?.GetItemPrefab(name)
                   ?? PrefabManager.Instance.GetPrefab(name);
        }
    }
}
