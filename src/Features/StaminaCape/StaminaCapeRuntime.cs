/*
 * Spends stamina as a fixed cost (e.g. Hel's Oath Soul Swap). IsForcedStaminaSpend is true only
 * inside SpendPlayerStamina, so the UseStamina rules that discount stamina (Berserker Wrath) leave
 * such a cost whole.
 */
namespace HaldorExpansion.Features.StaminaCape;

internal static class StaminaCapeRuntime
{
    internal static bool IsForcedStaminaSpend { get; private set; }

    internal static void SpendPlayerStamina(Player player, float amount)
    {
        IsForcedStaminaSpend = true;
        try { player.UseStamina(amount); }
        finally { IsForcedStaminaSpend = false; }
    }
}
