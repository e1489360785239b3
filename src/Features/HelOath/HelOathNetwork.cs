/*
 * Routes Hel's Oath hits to the target's owner, which applies them natively and reports the health
 * actually lost back to the shooter with the shot's soul epoch; the shooter charges souls from it
 * (echoes carry no soul epoch, so they never charge). Register binds these RPCs and the feature's
 * per-player handlers once, when each character wakes.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HaldorExpansion.Features.HelOath
{
    internal static class HelOathNetwork
    {
        private const string DamageRpc = "HE_HelOathDamage_v1", ReportRpc = "HE_HelOathDamageReport_v1";
        private static readonly FieldInfo CharacterView = AccessTools.Field(typeof(Character), "m_nview");
        private static readonly MethodInfo NativeDamage = AccessTools.Method(typeof(Character), "RPC_Damage");

        internal static ZNetView View(Character character) =>
            character == null || CharacterView == null ? null : CharacterView.GetValue(character) as ZNetView;

        internal static void Write(ZPackage package, Vector3 value) => package.Write(value);
        internal static void Write(ZPackage package, float value) => package.Write(value);
        internal static void Write(ZPackage package, bool value) => package.Write(value);
        internal static void Write(ZPackage package, int value) => package.Write(value);
        internal static void Write(ZPackage package, string value) => package.Write(value);

        internal static bool Enemy(Player owner, Character target) =>
            target != null && target != owner && !target.IsPlayer() && !target.IsDead() && BaseAI.IsEnemy(owner, target);

        /// <summary>The Character.Damage prefix's test: a hit of the local player's tracked arrow on an enemy is routed.</summary>
        internal static bool Intercept(Character target, HitData hit)
        {
            HelOathShot shot = HelOathProjectile.Current;
            return shot != null && hit.GetAttacker() == shot.Owner && Enemy(shot.Owner, target)
                && Send(target, shot, hit, 0f, hit.m_point);
        }

        /// <summary>Sends the hit, landing at point with splash added as untyped damage, to the target's owner.</summary>
        internal static bool Send(Character target, HelOathShot shot, HitData hit, float splash, Vector3 point)
        {
            ZNetView view = View(target);
            if (view == null || !view.IsValid()) return false;
            hit.m_damage.m_damage += splash;
            hit.m_point = point;
            ZPackage package = new ZPackage();
            hit.Serialize(ref package);
            package.Write(shot.SoulEpoch ?? "");
            view.InvokeRPC(DamageRpc, package);
            return true;
        }

        internal static void Register(Character character)
        {
            ZNetView view = View(character);
            if (view == null || !view.IsValid()) return;
            view.Register<ZPackage>(DamageRpc, (sender, package) =>
            {
                if (!view.IsOwner() || NativeDamage == null) return;
                HitData hit = new HitData();
                hit.Deserialize(ref package);
                string epoch = package.ReadString();
                Player shooter = hit.GetAttacker() as Player;
                ZNetView shooterView = View(shooter);
                if (shooterView == null || !shooterView.IsValid() || shooterView.GetZDO().GetOwner() != sender || !Enemy(shooter, character)) return;
                float before = character.GetHealth();
                NativeDamage.Invoke(character, new object[] { sender, hit });
                float loss = Mathf.Clamp(before - character.GetHealth(), 0f, before);
                if (loss > 0f && epoch.Length > 0) shooterView.InvokeRPC(ReportRpc, epoch, loss);
            });
            if (!(character is Player player)) return;
            view.Register<string, float>(ReportRpc, (sender, epoch, loss) =>
            {
                if (view.IsOwner()) HelOathGhostPreview.OnConfirmedHit(player, epoch, loss);
            });
            HelOathGhostPreview.Register(player, view);
            HelOathGhostBolt.Register(player, view);
            HelOathSoulSwap.Register(player, view);
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class HelOathNetworkPatch
    {
        private static void Postfix(Character __instance) => HelOathNetwork.Register(__instance);
    }
}
