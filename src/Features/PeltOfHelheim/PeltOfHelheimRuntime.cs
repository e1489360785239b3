/*
 * The Pelt of Helheim's status: EnsureRegistered puts one status valrator_he_pelt_of_helheim (named
 * and described with the pelt's own tokens and icon) into the current ObjectDB, and Update keeps it
 * on the local player exactly while the pelt is worn. ResetRegistration drops the cached prototype
 * with the other item caches.
 */
using HaldorExpansion.Integration;
using UnityEngine;

namespace HaldorExpansion.Features.PeltOfHelheim;

internal static class PeltOfHelheimStatus
{
    internal const string Id = "valrator_he_pelt_of_helheim";
    internal static SE_Stats Prototype;
    private static ObjectDB registeredDb;

    internal static void ResetRegistration() { Prototype = null; registeredDb = null; }

    internal static void EnsureRegistered()
    {
        ObjectDB db = ObjectDB.instance;
        if (db == null || (Prototype != null && registeredDb == db)) return;
        registeredDb = db;
        Prototype = db.m_StatusEffects.Find(effect => effect != null && effect.name == Id) as SE_Stats;
        if (Prototype == null) { Prototype = ScriptableObject.CreateInstance<SE_Stats>(); Prototype.name = Id; db.m_StatusEffects.Add(Prototype); }
        Prototype.m_name = "$item_cape_peltofhelheim"; Prototype.m_tooltip = "$item_cape_peltofhelheim_desc";
        Prototype.m_icon = ExpansionItemRegistration.Icon(PeltOfHelheimItemRegistration.ItemDrop?.m_itemData.m_shared);
    }
}

internal static class PeltOfHelheimRuntime
{
    internal static void Update(Player player)
    {
        if (player != Player.m_localPlayer || PeltOfHelheimStatus.Prototype == null) return;
        SEMan seman = player.GetSEMan();
        int hash = PeltOfHelheimStatus.Prototype.NameHash();
        bool worn = !player.IsDead() && ExpansionItemRegistration.Equipped(player, PeltOfHelheimItemRegistration.Name);
        if (worn && !seman.HaveStatusEffect(hash)) seman.AddStatusEffect(PeltOfHelheimStatus.Prototype);
        else if (!worn && seman.HaveStatusEffect(hash)) seman.RemoveStatusEffect(hash);
    }
}
