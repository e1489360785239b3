/*
 * The Delayed Doom chest's damage debt. While the local player wears the chest, the damage of each
 * hit that reaches ApplyDamage (after the shield, cloak and helmet prefixes) is taken off the hit and
 * added to the debt status valrator_he_delayeddoom_debt. The status pays the debt back once a
 * second, spread evenly over PaymentSeconds from the latest hit, as the player's own ApplyDamage;
 * IsDelayedDoomInternalDamage is true during that call, so the other damage rules leave it alone.
 * HasActiveDebt is true while the status remains, which the awakened chest's regeneration reads.
 */
using HaldorExpansion.Combat;
using HaldorExpansion.Features.NornThread;
using HaldorExpansion.Integration;
using HarmonyLib;
using UnityEngine;

namespace HaldorExpansion.Features.DelayedDoom;

internal static class DelayedDoomRuntime
{
    private static Player paying;
    private static DelayedDoomDebtStatus prototype;

    internal static bool IsDelayedDoomInternalDamage(Player player) => player != null && ReferenceEquals(player, paying);

    internal static bool HasActiveDebt(Player player) => prototype != null && player.GetSEMan().HaveStatusEffect(prototype.NameHash());

    internal static void Defer(Player player, float damage)
    {
        if (prototype == null)
        {
            prototype = ScriptableObject.CreateInstance<DelayedDoomDebtStatus>();
            prototype.name = DelayedDoomIds.DebtStatus; prototype.m_name = DelayedDoomIds.DebtNameKey; prototype.m_tooltip = DelayedDoomIds.DebtDescriptionKey;
            prototype.m_icon = ExpansionItemRegistration.Icon(DelayedDoomItemRegistration.DelayedDoomChestItemDrop?.m_itemData.m_shared);
        }
        SEMan seman = player.GetSEMan();
        ((seman.GetStatusEffect(prototype.NameHash()) ?? seman.AddStatusEffect(prototype)) as DelayedDoomDebtStatus)?.Add(damage);
    }

    internal static void Pay(Player player, float damage)
    {
        paying = player;
        try { player.ApplyDamage(new HitData(damage), true, false); }
        finally { paying = null; }
    }
}

internal sealed class DelayedDoomDebtStatus : StatusEffect
{
    private const float PaymentSeconds = 5f;
    private float debt, perSecond, sinceLastPayment;

    internal void Add(float damage) { debt += damage; perSecond = debt / PaymentSeconds; }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        sinceLastPayment += dt;
        if (sinceLastPayment < 1f || m_character is not Player player) return;
        sinceLastPayment -= 1f;
        float payment = Mathf.Min(debt, perSecond);
        debt -= payment;
        DelayedDoomRuntime.Pay(player, payment);
    }

    public override bool IsDone() => debt <= 0f;

    public override string GetIconText() => Mathf.CeilToInt(debt).ToString();
}

[HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
internal static class DelayedDoomDeferPatch
{
    /// <summary>VeryLow: after the shield, cloak and helmet have scaled the hit, before the Norn thread's lethal check at Last.</summary>
    [HarmonyPriority(Priority.VeryLow)]
    private static void Prefix(Character __instance, HitData __0)
    {
        if (__instance is not Player player || player != Player.m_localPlayer || __0 == null || player.IsDead()
            || DelayedDoomRuntime.IsDelayedDoomInternalDamage(player) || NornThreadRuntime.IsGraceActive(player)
            || !ExpansionItemRegistration.Equipped(player, DelayedDoomItemRegistration.Name)) return;
        float damage = HitDamageMath.GetHitTotalDamage(__0);
        if (damage <= 0f) return;
        DelayedDoomRuntime.Defer(player, damage);
        __0.m_damage.Modify(0f);
    }
}
