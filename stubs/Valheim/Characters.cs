// Plain stand-in of the game (Valheim) for this project: characters, the player, hits and status
// effects, with the plain behaviour the plug-in's flows run through.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    [Flags] public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512, Physical = 31, Elemental = 224, Damage = 1023 }
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }
    [Serializable] public struct DamageModPair { public DamageType m_type; public DamageModifier m_modifier; }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public DamageTypes Clone() => (DamageTypes)MemberwiseClone();
        public void Add(DamageTypes o, int multiplier = 1)
        {
            m_damage += o.m_damage * multiplier; m_blunt += o.m_blunt * multiplier; m_slash += o.m_slash * multiplier; m_pierce += o.m_pierce * multiplier;
            m_chop += o.m_chop * multiplier; m_pickaxe += o.m_pickaxe * multiplier; m_fire += o.m_fire * multiplier; m_frost += o.m_frost * multiplier;
            m_lightning += o.m_lightning * multiplier; m_poison += o.m_poison * multiplier; m_spirit += o.m_spirit * multiplier;
        }
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public float GetTotalElementalDamage() => m_fire + m_frost + m_lightning;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public float GetTotalBlockableDamage() => m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public bool HaveDamage() => GetTotalDamage() > 0f || m_chop > 0f || m_pickaxe > 0f;
        /// <summary>Armor takes ac off the blockable damage (a quarter-scaled share of it when ac is over half the damage), spread over its types.</summary>
        public void ApplyArmor(float ac)
        {
            float total = GetTotalBlockableDamage();
            if (ac <= 0f || total <= 0f) return;
            float left = ac < total / 2f ? total - ac : Mathf.Clamp01(total / (ac * 4f)) * total, f = left / total;
            m_blunt *= f; m_slash *= f; m_pierce *= f; m_fire *= f; m_frost *= f; m_lightning *= f; m_poison *= f; m_spirit *= f;
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable, m_blockable, m_ranged, m_ignorePVP;
    public short m_toolTier;
    public float m_pushForce, m_backstabBonus = 1f, m_staggerMultiplier = 1f;
    public Vector3 m_point, m_dir;
    public string m_statusEffect = "";
    public int m_statusEffectHash;
    public int m_weakSpot = -1;
    public float m_skillRaiseAmount = 1f;
    public float m_healthReturn;
    public Skills.SkillType m_skill;
    public HitType m_hitType;
    public ZDOID m_attacker;
    public float m_radius;
    public HitData() { }
    public HitData(float damage) { m_damage.m_damage = damage; }
    public HitData Clone() => (HitData)MemberwiseClone();
    public void ApplyArmor(float ac) => m_damage.ApplyArmor(ac);
    /// <summary>Scales each damage type by its modifier (Resistant 0.5, Weak 1.5, Immune 0 ...).</summary>
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        ref var d = ref m_damage; var m = modifiers;
        d.m_blunt *= DamageModifiers.Factor(m.m_blunt); d.m_slash *= DamageModifiers.Factor(m.m_slash); d.m_pierce *= DamageModifiers.Factor(m.m_pierce); d.m_chop *= DamageModifiers.Factor(m.m_chop); d.m_pickaxe *= DamageModifiers.Factor(m.m_pickaxe);
        d.m_fire *= DamageModifiers.Factor(m.m_fire); d.m_frost *= DamageModifiers.Factor(m.m_frost); d.m_lightning *= DamageModifiers.Factor(m.m_lightning); d.m_poison *= DamageModifiers.Factor(m.m_poison); d.m_spirit *= DamageModifiers.Factor(m.m_spirit);
        // The out value is always Normal in this stub, whatever modifiers applied. Valheim instead
        // reports the most significant modifier that took effect, and its damage text uses that to
        // mark a hit as weak or resistant.
        significantModifier = DamageModifier.Normal;
    }
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public Character GetAttacker() => Character.GetAllCharacters().FirstOrDefault(c => c.GetZDOID() == m_attacker);
    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    public void Serialize(ref ZPackage pkg)
    {
        var d = m_damage;
        foreach (var v in new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit }) pkg.Write(v);
        pkg.Write(m_toolTier); pkg.Write(m_pushForce); pkg.Write(m_backstabBonus); pkg.Write(m_staggerMultiplier); pkg.Write(m_dodgeable); pkg.Write(m_blockable); pkg.Write(m_ranged);
        pkg.Write(m_ignorePVP); pkg.Write(m_point); pkg.Write(m_dir); pkg.Write(m_statusEffectHash); pkg.Write(m_attacker); pkg.Write((int)m_skill); pkg.Write(m_skillRaiseAmount); pkg.Write((int)m_hitType); pkg.Write(m_healthReturn); pkg.Write(m_radius);
    }
    public void Deserialize(ref ZPackage pkg)
    {
        m_damage = new DamageTypes
        {
            m_damage = pkg.ReadSingle(), m_blunt = pkg.ReadSingle(), m_slash = pkg.ReadSingle(), m_pierce = pkg.ReadSingle(), m_chop = pkg.ReadSingle(), m_pickaxe = pkg.ReadSingle(),
            m_fire = pkg.ReadSingle(), m_frost = pkg.ReadSingle(), m_lightning = pkg.ReadSingle(), m_poison = pkg.ReadSingle(), m_spirit = pkg.ReadSingle()
        };
        m_toolTier = (short)pkg.ReadInt(); m_pushForce = pkg.ReadSingle(); m_backstabBonus = pkg.ReadSingle(); m_staggerMultiplier = pkg.ReadSingle(); m_dodgeable = pkg.ReadBool(); m_blockable = pkg.ReadBool(); m_ranged = pkg.ReadBool();
        m_ignorePVP = pkg.ReadBool(); m_point = pkg.ReadVector3(); m_dir = pkg.ReadVector3(); m_statusEffectHash = pkg.ReadInt(); m_attacker = pkg.ReadZDOID(); m_skill = (Skills.SkillType)pkg.ReadInt(); m_skillRaiseAmount = pkg.ReadSingle(); m_hitType = (HitType)pkg.ReadInt(); m_healthReturn = pkg.ReadSingle(); m_radius = pkg.ReadSingle();
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, Ride = 110, All = 999 }
    private readonly Dictionary<SkillType, float> levels = new Dictionary<SkillType, float>();
    private float Learned(SkillType skill) => levels.TryGetValue(skill, out var l) ? l : 0f;
    /// <summary>The learned level as the owner's status effects modify it.</summary>
    public float GetSkillLevel(SkillType skill) { float level = Learned(skill); GetComponent<Character>()?.GetSEMan()?.ModifySkillLevel(skill, ref level); return level; }
    public float GetSkillFactor(SkillType skill) => GetSkillLevel(skill) / 100f;
    /// <summary>
    /// The factor is added straight onto the level, capped at 100, so levels rise at a flat rate in
    /// this stub. Valheim instead gathers the factor as experience toward the next level, and each
    /// level needs more than the one before.
    /// </summary>
    public void RaiseSkill(SkillType skill, float factor = 1f) => levels[skill] = Mathf.Min(100f, Learned(skill) + factor);
    public void CheatRaiseSkill(string name, float value, bool showMessage = true) { if (Enum.TryParse(name, true, out SkillType s)) levels[s] = Mathf.Clamp(Learned(s) + value, 0f, 100f); }
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];
    [Serializable] public class EffectData { public GameObject m_prefab; public bool m_enabled = true; public bool m_attach; public bool m_scale; }
    /// <summary>
    /// This stub ignores baseParent, scale and variant, and each entry's m_attach and m_scale
    /// flags, so every effect spawns loose at the given pose. Valheim's EffectList parents attached
    /// effects to baseParent and scales the ones that ask for it.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) =>
        m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab != null).Select(e => UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot)).ToArray();
    public bool HasEffects() => m_effectPrefabs.Any(e => e.m_enabled && e.m_prefab != null);
}

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }
    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public string m_drawAnimationState = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public bool m_loopingAttack;
    public bool m_consumeItem;
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public float m_speedFactor = 0.2f;
    public float m_speedFactorRotation = 0.2f;
    public float m_attackStartNoise = 10f;
    public float m_attackHitNoise = 30f;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackAngle = 90f;
    public float m_attackRayWidth;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public int m_projectiles = 1;
    public bool m_requiresReload;
    public float m_reloadTime = 2f;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public Attack Clone() => (Attack)MemberwiseClone();
    public float GetAttackStamina() => m_attackStamina;
    public bool IsDone() => true;
    /// <summary>The animation's hit event: melee and area attacks strike those in reach, projectile attacks fire.</summary>
    public void OnAttackTrigger() { if (m_attackType == AttackType.Area) DoAreaAttack(); else if (m_attackType == AttackType.Horizontal || m_attackType == AttackType.Vertical) DoMeleeAttack(); else if (m_attackType == AttackType.Projectile) FireProjectileBurst(); }
    /// <summary>Fires the ammo's projectile (or the attack's own) along the look direction with the weapon's and the ammo's damage; a weapon that takes ammo and finds none fires nothing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireProjectileBurst()
    {
        string ammoType = m_weapon.m_shared.m_ammoType;
        var ammo = ammoType.Length > 0 ? m_character.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && i.m_shared.m_ammoType == ammoType) : null;
        var prefab = ammoType.Length > 0 ? ammo?.m_shared.m_attack.m_attackProjectile : m_attackProjectile;
        if (prefab == null) return;
        var hit = new HitData { m_damage = m_weapon.GetDamage(), m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier, m_backstabBonus = m_weapon.m_shared.m_backstabBonus,
            m_dodgeable = m_weapon.m_shared.m_dodgeable, m_blockable = m_weapon.m_shared.m_blockable, m_skill = m_weapon.m_shared.m_skillType };
        if (ammo != null) { hit.m_damage.Add(ammo.GetDamage()); m_character.GetInventory().RemoveItem(ammo, 1); }
        hit.m_damage.Modify(m_damageMultiplier); hit.SetAttacker(m_character);
        var dir = m_character.GetLookDir();
        // Exactly one projectile is spawned per trigger, with no spread, whatever m_projectiles
        // holds. Valheim fires m_projectiles of them, spread around the aim direction.
        var projectile = UnityEngine.Object.Instantiate(prefab, m_character.transform.position + Vector3.up * 1.5f, Quaternion.LookRotation(dir)).GetComponent<Projectile>();
        projectile.Setup(m_character, dir * m_projectileVel, m_attackHitNoise, hit, m_weapon, ammo);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack() => HitAround(m_attackAngle);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoAreaAttack() => HitAround(360f);
    /// <summary>Hits each living character within range and angle in front, as the weapon's colliders would.</summary>
    private void HitAround(float angle)
    {
        bool hitSomething = false;
        foreach (var target in Character.GetAllCharacters())
        {
            var dir = target.transform.position - m_character.transform.position; dir.y = 0f;
            if (target == m_character || target.IsDead() || dir.magnitude > m_attackRange + target.GetRadius() || Vector3.Angle(m_character.transform.forward, dir) > angle / 2f) continue;
            var hit = new HitData { m_damage = m_weapon.GetDamage(), m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier, m_backstabBonus = m_weapon.m_shared.m_backstabBonus, m_staggerMultiplier = m_staggerMultiplier,
                m_dodgeable = m_weapon.m_shared.m_dodgeable, m_blockable = m_weapon.m_shared.m_blockable, m_skill = m_weapon.m_shared.m_skillType, m_toolTier = (short)m_weapon.m_shared.m_toolTier,
                m_point = target.GetCenterPoint(), m_dir = dir.normalized, m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit };
            hit.m_damage.Modify(m_damageMultiplier); hit.SetAttacker(m_character);
            m_character.GetSEMan().ModifyAttack(m_weapon.m_shared.m_skillType, ref hit);
            target.Damage(hit); hitSomething = true;
        }
        if (hitSomething) m_character.FreezeFrame(0.15f);
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    public string m_startMessage = "";
    public string m_stopMessage = "";
    public float m_ttl;
    public float m_time;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();
    public Character m_character;
    private int m_nameHash;
    public int NameHash() => m_nameHash != 0 ? m_nameHash : (m_nameHash = name.GetStableHashCode());
    public StatusEffect Clone() { var c = (StatusEffect)MemberwiseClone(); c.name = name; return c; }
    public virtual void Setup(Character character) { m_character = character; }
    public virtual void SetLevel(int itemLevel, float skillLevel) { }
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void Stop() { }
    public virtual void ResetTime() { m_time = 0f; }
    public float GetRemaningTime() => m_ttl - m_time;
    public float GetDuration() => m_time;
    public virtual string GetTooltipString() => m_tooltip;
    public virtual string GetIconText() => m_ttl > 0f ? Mathf.CeilToInt(m_ttl - m_time).ToString() : "";
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyEitrRegen(ref float eitrRegen) { }
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level) { }
    public virtual void ModifyFallDamage(float baseDamage, ref float damage) { }
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
    public virtual void OnDamaged(HitData hit, Character attacker) { }
}

public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    /// <summary>
    /// No override reads the eitr regen multiplier, the stamina-use modifiers, m_damageModifier or
    /// m_mods, so they change nothing in this stub. Valheim's SE_Stats applies them to
    /// regeneration, stamina costs, outgoing damage and resistances.
    /// </summary>
    public float m_eitrRegenMultiplier = 1f;
    public float m_speedModifier;
    public float m_addMaxCarryWeight;
    public float m_runStaminaDrainModifier;
    public float m_jumpStaminaUseModifier;
    public float m_attackStaminaUseModifier;
    public float m_damageModifier = 1f;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public override void ModifyHealthRegen(ref float regenMultiplier) { regenMultiplier *= m_healthRegenMultiplier; }
    public override void ModifyStaminaRegen(ref float staminaRegen) { staminaRegen *= m_staminaRegenMultiplier; }
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { speed *= 1f + m_speedModifier; }
    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit) { limit += m_addMaxCarryWeight; }
}

public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    /// <summary>
    /// The ZNetView is ignored, and effects live only in this local list. Valheim's SEMan keeps a
    /// character's status effects in step across the network through that view.
    /// </summary>
    public SEMan(Character character, ZNetView nview) { m_character = character; }
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public bool HaveStatusEffect(string name) => HaveStatusEffect(name.GetStableHashCode());
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        var existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null) { if (resetTime) existing.ResetTime(); return existing; }
        var se = statusEffect.Clone(); m_statusEffects.Add(se); se.Setup(m_character); se.SetLevel(itemLevel, skillLevel); return se;
    }
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        var se = ObjectDB.instance?.GetStatusEffect(nameHash);
        return se != null ? AddStatusEffect(se, resetTime, itemLevel, skillLevel) : null;
    }
    public bool RemoveStatusEffect(int nameHash, bool quiet = false) { var se = GetStatusEffect(nameHash); if (se == null) return false; se.Stop(); m_statusEffects.Remove(se); return true; }
    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => se != null && RemoveStatusEffect(se.NameHash(), quiet);
    public void RemoveAllStatusEffects(bool quiet = false) { foreach (var se in m_statusEffects.ToList()) RemoveStatusEffect(se, quiet); }
    public void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToList()) { se.UpdateStatusEffect(dt); if (se.IsDone()) RemoveStatusEffect(se); }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyStaminaRegen(ref float staminaMultiplier) { foreach (var se in m_statusEffects) se.ModifyStaminaRegen(ref staminaMultiplier); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyHealthRegen(ref float regenMultiplier) { foreach (var se in m_statusEffects) se.ModifyHealthRegen(ref regenMultiplier); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { foreach (var se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed, character, dir); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { foreach (var se in m_statusEffects) se.ModifyAttack(skill, ref hitData); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifySkillLevel(Skills.SkillType skill, ref float level) { foreach (var se in m_statusEffects) se.ModifySkillLevel(skill, ref level); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyFallDamage(float baseDamage, ref float damage) { foreach (var se in m_statusEffects) se.ModifyFallDamage(baseDamage, ref damage); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyMaxCarryWeight(float baseLimit, ref float limit) { foreach (var se in m_statusEffects) se.ModifyMaxCarryWeight(baseLimit, ref limit); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDamaged(HitData hit, Character attacker) { foreach (var se in m_statusEffects.ToList()) se.OnDamaged(hit, attacker); }
}
