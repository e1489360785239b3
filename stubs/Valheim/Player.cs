// Plain stand-in of the game (Valheim) for this project: Character, Humanoid and Player with the
// plain behaviour the plug-in's flows run through (health, stamina, inventory, equipment, attacks, damage),
// the hand-item visuals (VisEquipment), projectiles and BaseAI's enemy rule.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Game character classes cut down to what the plug-in uses. Character keeps health in its ZDO and
/// sends damage through an RPC that applies resistances, armor, stagger and status effects.
/// Humanoid tracks equipped items and runs a timed attack, and Player adds stamina, food, recipes
/// and crafting costs. VisEquipment, Projectile and BaseAI.IsEnemy cover hand visuals, flying shots
/// and the enemy rule. Several state queries return fixed values where the game reports live state.
/// </summary>
public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public float m_health = 10f;
    public float m_runSpeed = 7f;
    public float m_walkSpeed = 1.6f;
    public HitData.DamageModifiers m_damageModifiers;
    public Action<float, Character> m_onDamaged;
    public Action m_onDeath;
    public ZNetView m_nview;
    public Rigidbody m_body;
    public Animator m_animator;
    public ZSyncAnimation m_zanim;
    public GameObject m_visual;
    public CapsuleCollider m_collider;
    public float m_maxAirAltitude;
    public float m_staggerDamageFactor;
    private float m_staggerDamage;
    protected SEMan m_seman;
    protected bool m_dead;
    public int m_level = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_animator = GetComponentInChildren<Animator>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_visual = transform.Find("Visual")?.gameObject;
        m_collider = GetComponent<CapsuleCollider>();
        m_maxAirAltitude = transform.position.y;
        m_seman = new SEMan(this, m_nview);
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        if (m_nview.GetZDO() != null && m_nview.GetZDO().GetFloat("health", -1f) < 0f) SetHealth(GetMaxHealth());
    }
    public virtual void OnDestroy() { s_characters.Remove(this); }
    public static List<Character> GetAllCharacters() => s_characters.Where(c => c != null).ToList();
    public ZDOID GetZDOID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    public SEMan GetSEMan() => m_seman;
    public virtual string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public Faction GetFaction() => m_faction;
    public int GetLevel() => m_level;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : Vector3.zero;
    public virtual bool IsDead() => m_dead;
    public virtual bool IsTeleporting() => false;
    public virtual bool InCutscene() => false;
    public float GetRadius() => m_collider != null ? m_collider.radius : 0f;
    public Vector3 GetLookDir() => transform.forward;
    public GameObject GetVisual() => m_visual;
    public float GetHealth() => m_nview?.GetZDO()?.GetFloat("health", GetMaxHealth()) ?? GetMaxHealth();
    public void SetHealth(float health) { m_nview?.GetZDO()?.Set("health", Mathf.Clamp(health, 0f, GetMaxHealth())); if (health <= 0f && !m_dead) OnDeath(); }
    public virtual float GetMaxHealth() => m_nview?.GetZDO()?.GetFloat("max_health", m_health) ?? m_health;
    public virtual void SetMaxHealth(float health) { m_nview?.GetZDO()?.Set("max_health", health); if (GetHealth() > health) SetHealth(health); }
    public float GetHealthPercentage() => GetHealth() / GetMaxHealth();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Heal(float hp, bool showText = true) { if (hp > 0f && !m_dead) SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth())); }
    public virtual void UseStamina(float stamina) { }
    public virtual float GetStamina() => 0f;
    public virtual float GetMaxStamina() => 0f;
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseEitr(float eitr) { }
    public virtual bool HaveEitr(float amount = 0f) => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.InvokeRPC("RPC_Damage", hit);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        var attacker = hit.GetAttacker();
        hit.ApplyResistance(GetDamageModifiers(), out var mod);
        if (IsPlayer()) hit.ApplyArmor(GetBodyArmor());
        ApplyDamage(hit, true, true, mod);
        AddStaggerDamage((hit.m_damage.GetTotalPhysicalDamage() + hit.m_damage.m_lightning) * hit.m_staggerMultiplier, hit.m_dir);
        m_seman.OnDamaged(hit, attacker);
    }
    public HitData.DamageModifiers GetDamageModifiers() { var mods = m_damageModifiers.Clone(); ApplyArmorDamageMods(ref mods); return mods; }
    public virtual void ApplyArmorDamageMods(ref HitData.DamageModifiers mods) { }
    public virtual float GetBodyArmor() => 0f;
    /// <summary>Staggers once the damage gathered reaches m_staggerDamageFactor of the maximum health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        if (m_staggerDamageFactor <= 0f) return;
        m_staggerDamage += damage;
        if (m_staggerDamage >= m_staggerDamageFactor * GetMaxHealth()) { m_staggerDamage = 0f; Stagger(forceDirection); }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead()) return;
        float total = hit.GetTotalDamage();
        if (total <= 0.1f) return;
        SetHealth(GetHealth() - total);
        m_onDamaged?.Invoke(total, hit.GetAttacker());
    }
    protected virtual void OnDeath() { m_dead = true; m_onDeath?.Invoke(); }
    /// <summary>The hit-stop asked for last (no animation plays here to freeze).</summary>
    public float m_freezeFrameTimer;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FreezeFrame(float duration) { m_freezeFrameTimer = duration; }
    public virtual void Stagger(Vector3 forceDirection) { }
    public virtual bool InAttack() => false;
    public virtual bool IsBlocking() => false;
    /// <summary>
    /// IsSwimming is fixed to false and IsOnGround to true in this stub, while the game reports
    /// whether the character is really in water or touching the ground.
    /// </summary>
    public bool IsSwimming() => false;
    public bool IsOnGround() => true;
    public void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);
    /// <summary>Status effects tick; everything stands on the ground here, so a drop of more than 4 m since the last update lands as fall damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void CustomFixedUpdate(float fixedDeltaTime)
    {
        m_seman?.Update(fixedDeltaTime);
        float fall = m_maxAirAltitude - transform.position.y; m_maxAirAltitude = transform.position.y;
        if (fall <= 4f || m_nview == null || !m_nview.IsValid()) return;
        var hit = new HitData { m_hitType = HitData.HitType.Fall, m_point = transform.position, m_dir = Vector3.down };
        hit.m_damage.m_damage = Mathf.Clamp01((fall - 4f) / 16f) * 100f;
        m_seman.ModifyFallDamage(hit.m_damage.m_damage, ref hit.m_damage.m_damage);
        Damage(hit);
    }
}

public partial class HitData
{
    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        private static readonly float[] Factors = { 1f, 0.5f, 1.5f, 0f, 0f, 0.25f, 2f, 0.75f, 1.25f };
        /// <summary>The damage factor of a modifier, in the enum's order (Normal 1, Resistant 0.5, Weak 1.5, Immune and Ignore 0 ...).</summary>
        public static float Factor(DamageModifier modifier) => Factors[(int)modifier];
        /// <summary>Each pair replaces the current modifier of its type when that is Normal or the pair resists more; Ignore stays.</summary>
        public void Apply(List<DamageModPair> modifiers)
        {
            foreach (var p in modifiers)
                switch (p.m_type)
                {
                    case DamageType.Blunt: Better(ref m_blunt, p.m_modifier); break; case DamageType.Slash: Better(ref m_slash, p.m_modifier); break; case DamageType.Pierce: Better(ref m_pierce, p.m_modifier); break;
                    case DamageType.Chop: Better(ref m_chop, p.m_modifier); break; case DamageType.Pickaxe: Better(ref m_pickaxe, p.m_modifier); break; case DamageType.Fire: Better(ref m_fire, p.m_modifier); break;
                    case DamageType.Frost: Better(ref m_frost, p.m_modifier); break; case DamageType.Lightning: Better(ref m_lightning, p.m_modifier); break; case DamageType.Poison: Better(ref m_poison, p.m_modifier); break;
                    case DamageType.Spirit: Better(ref m_spirit, p.m_modifier); break;
                }
        }
        private static void Better(ref DamageModifier current, DamageModifier mod) { if (current != DamageModifier.Ignore && (current == DamageModifier.Normal || Factor(mod) < Factor(current))) current = mod; }
        public DamageModifiers Clone() => (DamageModifiers)MemberwiseClone();
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    /// <summary>
    /// Every setter here does nothing in this stub, and GetSpeed gives a fixed 1, while the game's
    /// component passes the values to the Animator and syncs them to other clients.
    /// </summary>
    public void SetTrigger(string name) { }
    public void SetBool(string name, bool value) { }
    public void SetFloat(string name, float value) { }
    public void SetInt(string name, int value) { }
    public void SetSpeed(float speed) { }
    public float GetSpeed() => 1f;
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem;
    public ItemDrop.ItemData m_unarmedWeapon;
    protected Attack m_currentAttack;
    private float m_attackTime;
    public bool m_attack, m_attackHold, m_secondaryAttack, m_secondaryAttackHold, m_blocking;
    public float m_blockTimer;
    protected readonly HashSet<StatusEffect> m_eqipmentStatusEffects = new HashSet<StatusEffect>();
    public Inventory GetInventory() => m_inventory;
    public override bool IsBlocking() => m_blocking;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem ?? m_unarmedWeapon;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem); m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield: UnequipItem(m_leftItem); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Bow: case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: UnequipItem(m_rightItem); UnequipItem(m_leftItem); m_leftItem = item; break;
            default:
                if (item.IsTwoHanded() || m_leftItem != null && m_leftItem.IsTwoHanded()) { UnequipItem(m_leftItem); }
                UnequipItem(m_rightItem); m_rightItem = item; break;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null; if (m_leftItem == item) m_leftItem = null; if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null; if (m_helmetItem == item) m_helmetItem = null; if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null; if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }
    public void UnequipAllItems() { foreach (var i in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem }) UnequipItem(i); }
    /// <summary>Shows the hand items on VisEquipment and keeps the equipment's status effects in step.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SetupEquipment()
    {
        var vis = GetComponent<VisEquipment>();
        if (vis != null) { vis.SetRightItem(m_rightItem?.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name : ""); vis.SetLeftItem(m_leftItem?.m_dropPrefab != null ? m_leftItem.m_dropPrefab.name : "", 0); }
        UpdateEquipmentStatusEffects();
    }
    /// <summary>Each equipped item's m_equipStatusEffect, and a set's m_setStatusEffect once m_setSize of its items are worn, added at the item's quality.</summary>
    public void UpdateEquipmentStatusEffects()
    {
        var worn = new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem }.Where(i => i != null).ToList();
        var wanted = new Dictionary<StatusEffect, int>();
        foreach (var item in worn)
        {
            if (item.m_shared.m_equipStatusEffect) wanted[item.m_shared.m_equipStatusEffect] = item.m_quality;
            if (item.m_shared.m_setStatusEffect && worn.Count(i => i.m_shared.m_setName == item.m_shared.m_setName) >= item.m_shared.m_setSize) wanted[item.m_shared.m_setStatusEffect] = item.m_quality;
        }
        foreach (var se in m_eqipmentStatusEffects.Where(se => !wanted.ContainsKey(se)).ToList()) { m_seman.RemoveStatusEffect(se.NameHash(), true); m_eqipmentStatusEffects.Remove(se); }
        foreach (var pair in wanted) if (m_eqipmentStatusEffects.Add(pair.Key)) m_seman.AddStatusEffect(pair.Key, false, pair.Value);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = GetCurrentWeapon();
        if (weapon == null || InAttack()) return false;
        m_currentAttack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        m_currentAttack.m_character = this; m_currentAttack.m_weapon = weapon; m_attackTime = 0f;
        UseStamina(m_currentAttack.GetAttackStamina());
        return true;
    }
    public override bool InAttack() => m_currentAttack != null;
    /// <summary>The attack animation: one second at the animator's speed, its hit event half-way, then the attack ends.</summary>
    public override void CustomFixedUpdate(float fixedDeltaTime)
    {
        base.CustomFixedUpdate(fixedDeltaTime);
        if (m_currentAttack == null) return;
        float before = m_attackTime; m_attackTime += fixedDeltaTime * (m_animator != null ? m_animator.speed : 1f);
        if (before < 0.5f && m_attackTime >= 0.5f) m_currentAttack.OnAttackTrigger();
        if (m_attackTime >= 1f) m_currentAttack = null;
    }
    /// <summary>
    /// In this stub this is always false, while in the game a player reports true while sitting in
    /// a chair, lying in a bed or holding a ship's controls.
    /// </summary>
    public bool IsAttached() => false;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public float m_maxStamina = 100f;
    public float m_stamina = 100f;
    public float m_eitr;
    public float m_baseHP = 25f;
    public float m_baseStamina = 75f;
    private long m_playerID = 1;
    private string m_playerName = "Stand-in Viking";
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly List<Food> m_foods = new List<Food>();
    public Skills m_skills;
    public float m_adrenaline;
    public float m_maxAdrenaline;
    public float m_maxCarryWeight = 300f;
    public static List<string> s_FilterCraft = new List<string>();
    public Vector3 m_moveDir;
    public bool m_run, m_autoRun;
    public GameObject m_hovering;
    public Character m_hoveringCreature;
    public CraftingStation m_currentStation;
    public string m_emoteState = "";
    public class Food { public string m_name = ""; public ItemDrop.ItemData m_item; public float m_time; public float m_health; public float m_stamina; public float m_eitr; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
    }
    public override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
    public static List<Player> GetAllPlayers() => s_players.Where(p => p != null).ToList();
    public static Player GetPlayer(long playerID) => s_players.FirstOrDefault(p => p != null && p.m_playerID == playerID);
    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long playerID, string name) { m_playerID = playerID; m_playerName = name; }
    public string GetPlayerName() => m_playerName;
    public override string GetHoverName() => m_playerName;
    public override bool IsPlayer() => true;
    public Skills GetSkills() => m_skills;
    public float GetSkillLevel(Skills.SkillType skill) => m_skills.GetSkillLevel(skill);
    public override float GetStamina() => m_stamina;
    public override float GetMaxStamina() => m_maxStamina;
    public override bool HaveStamina(float amount = 0f) => m_stamina > amount;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UseStamina(float stamina) { if (stamina > 0f) m_stamina = Mathf.Max(0f, m_stamina - stamina); }
    public void AddStamina(float v) => m_stamina = Mathf.Min(m_maxStamina, m_stamina + v);
    public float GetEitr() => m_eitr;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAdrenaline() => m_adrenaline;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxAdrenaline() => m_maxAdrenaline;
    public void SetMaxHealth(float health, bool flash) => SetMaxHealth(health);
    public void SetMaxStamina(float stamina, bool flash) { m_maxStamina = stamina; m_stamina = Mathf.Min(m_stamina, stamina); }
    public float GetMaxCarryWeight() { float limit = m_maxCarryWeight; m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit); return limit; }
    /// <summary>What the controller feeds each frame; an attack press starts the attack at once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir; m_run = run; m_autoRun = autoRun; m_blocking = blockHold;
        m_attack = attack; m_attackHold = attackHold; m_secondaryAttack = secondaryAttack; m_secondaryAttackHold = secondaryAttackHold;
        if (attack || secondaryAttack) StartAttack(null, secondaryAttack);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ApplyArmorDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (var item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem }) if (item != null) mods.Apply(item.m_shared.m_damageModifiers);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetBodyArmor() => new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem }.Where(i => i != null).Sum(i => i.GetArmor());
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetRunSpeedFactor() => 1f + m_skills.GetSkillFactor(Skills.SkillType.Run) * 0.25f;
    /// <summary>
    /// InIntro, IsDebugFlying and InDodge are fixed to false in this stub, while in the game they
    /// follow the intro sequence, debug fly mode and an active dodge roll.
    /// </summary>
    public bool InIntro() => false;
    public bool IsDebugFlying() => InDebugFlyMode();
    public bool InDodge() => false;
    public bool InEmote() => m_emoteState.Length > 0;
    public void StartEmote(string emote, bool oneshot = true) => m_emoteState = emote;
    public void StopEmote() => m_emoteState = "";
    public bool TakeInput() => !StoreGui.IsVisible() && !InventoryGui.IsVisible();
    public GameObject GetHoverObject() => m_hovering;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1) =>
        NoCostCheat() || recipe.m_resources.All(r => r.m_resItem == null || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(qualityLevel) * amount);
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var r in requirements) if (r.m_resItem != null) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.GetAmount(qualityLevel) * multiplier, itemQuality);
    }
    /// <summary>The enabled recipes the player knows whose station is the one in use (or that need none).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        available.Clear();
        foreach (var recipe in ObjectDB.instance.m_recipes)
            if (recipe.m_enabled && recipe.m_item != null && (IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name) || NoCostCheat())
                && (recipe.m_craftingStation == null || m_currentStation != null && recipe.m_craftingStation.m_name == m_currentStation.m_name)) available.Add(recipe);
    }
    public override void UseEitr(float eitr) { m_eitr = Mathf.Max(0f, m_eitr - eitr); }
    public List<Food> GetFoods() => m_foods;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP; stamina = m_baseStamina; eitr = 0f;
        foreach (var f in m_foods) { hp += f.m_health; stamina += f.m_stamina; eitr += f.m_eitr; }
    }
    public float GetBaseFoodHP() => m_baseHP;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFood(float dt, bool forceUpdate)
    {
        GetTotalFoodValue(out var hp, out var stamina, out var eitr);
        SetMaxHealth(hp, true); SetMaxStamina(stamina, true);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStats(float dt)
    {
        // Stamina comes back at a flat 6 per second times the status-effect factor, with no delay
        // after use and no health or eitr regeneration, unlike the game, which waits a while after
        // stamina is spent before it refills.
        float regen = 1f; m_seman.ModifyStaminaRegen(ref regen);
        m_stamina = Mathf.Min(m_maxStamina, m_stamina + 6f * regen * dt);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_localPlayer != this) return;
        UpdateFood(Time.deltaTime, false);
        UpdateStats(Time.deltaTime);
    }
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public void AddKnownRecipe(Recipe recipe) => m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
    /// <summary>
    /// The cheat and debug checks are fixed to false in this stub, so the no-cost, god-mode and
    /// fly-mode branches that read them never run, while in the game they follow the console
    /// toggles.
    /// </summary>
    public bool NoCostCheat() => false;
    public bool InGodMode() => false;
    public bool InDebugFlyMode() => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool insertFirst = false) => MessageHud.instance?.ShowMessage(type, msg, amount, icon, insertFirst);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center }
    public static MessageHud instance;
    public readonly List<string> Shown = new List<string>();
    public void Awake() { instance = this; }
    /// <summary>
    /// In this stub the localized text goes into Shown, at the front when insertFirst is set, and
    /// is never drawn, and type, amount and icon are ignored, while the game shows the message on
    /// screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFirst = false) { Shown.Insert(insertFirst ? 0 : Shown.Count, Localization.instance != null ? Localization.instance.Localize(text) : text); }
}

public class BaseAI : MonoBehaviour
{
    /// <summary>A faction is its own friend; players befriend the Dverger and what they spawn; bosses fight only players.</summary>
    public static bool IsEnemy(Character a, Character b) => a != null && b != null && a != b && !Friendly(a.GetFaction(), b.GetFaction()) && !Friendly(b.GetFaction(), a.GetFaction());
    private static bool Friendly(Character.Faction x, Character.Faction y) => x == y || x == Character.Faction.Players && (y == Character.Faction.Dverger || y == Character.Faction.PlayerSpawned) || x == Character.Faction.Boss && y != Character.Faction.Players;
}

/// <summary>Shows the hand items: the item prefab's "attach" child (or an empty object of its name) becomes the visual instance under the character.</summary>
public class VisEquipment : MonoBehaviour
{
    public string m_rightItem = "", m_leftItem = "";
    public GameObject m_rightItemInstance, m_leftItemInstance;
    public int m_currentRightItemHash, m_currentLeftItemHash;
    public void SetRightItem(string name) => m_rightItem = name;
    /// <summary>
    /// The variant argument is ignored in this stub, while the game uses it to pick the item's
    /// style variant.
    /// </summary>
    public void SetLeftItem(string name, int variant) => m_leftItem = name;
    public void LateUpdate() { m_rightItemInstance = Attach(m_rightItem, ref m_currentRightItemHash, m_rightItemInstance); m_leftItemInstance = Attach(m_leftItem, ref m_currentLeftItemHash, m_leftItemInstance); }
    private GameObject Attach(string name, ref int hash, GameObject current)
    {
        int wanted = name.Length > 0 ? name.GetStableHashCode() : 0;
        if (wanted == hash) return current;
        if (current != null) Destroy(current);
        hash = wanted;
        var prefab = wanted != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(wanted) : null;
        if (prefab == null) return null;
        var attach = prefab.transform.Find("attach");
        var instance = attach != null ? Instantiate(attach.gameObject, transform) : new GameObject(prefab.name);
        instance.transform.SetParent(transform, false); instance.SetActive(true);
        return instance;
    }
}

/// <summary>Flies with its velocity and gravity and hits the first collider on its way that is not its owner's, else where it reaches the ground, damaging the enemies within m_aoe.</summary>
public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public bool m_dodgeable, m_blockable;
    public float m_attackForce;
    public float m_backstabBonus = 4f;
    public float m_gravity;
    public float m_ttl = 4f;
    public float m_hitNoise = 50f;
    public Skills.SkillType m_skill;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_hitWaterEffects = new EffectList();
    public EffectList m_spawnOnHitEffects = new EffectList();
    public Vector3 m_vel;
    public Character m_owner;
    public ItemDrop.ItemData m_weapon, m_ammo;
    public bool m_didHit;
    private static readonly int RayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "character", "character_net", "character_ghost", "hitbox");
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner; m_vel = velocity; m_weapon = item; m_ammo = ammo;
        if (hitNoise >= 0f) m_hitNoise = hitNoise;
        if (hitData != null) { m_damage = hitData.m_damage; m_blockable = hitData.m_blockable; m_dodgeable = hitData.m_dodgeable; m_attackForce = hitData.m_pushForce; m_backstabBonus = hitData.m_backstabBonus; m_skill = hitData.m_skill; }
    }
    public void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.fixedDeltaTime;
        m_vel += Vector3.down * m_gravity * dt;
        var step = m_vel * dt;
        var struck = Physics.RaycastAll(transform.position, step, step.magnitude, RayMask).FirstOrDefault(h => h.collider.GetComponentInParent<Character>() != m_owner);
        if (struck.collider != null) { OnHit(struck.collider, struck.point, false, struck.normal); return; }
        transform.position += step;
        m_ttl -= dt;
        var p = transform.position;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float ground) && p.y <= ground) OnHit(null, new Vector3(p.x, ground, p.z), false, Vector3.up);
        else if (m_ttl <= 0f) Destroy(gameObject);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { if (!m_didHit && m_vel.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(m_vel); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        m_didHit = true;
        var struck = collider != null ? collider.GetComponentInParent<Character>() : null;
        if (m_aoe > 0f) { foreach (var c in Character.GetAllCharacters()) if (Vector3.Distance(c.transform.position, hitPoint) <= m_aoe + c.GetRadius()) Damage(c, hitPoint); }
        else if (struck != null) Damage(struck, hitPoint);
        (water ? m_hitWaterEffects : m_hitEffects).Create(hitPoint, Quaternion.identity);
        m_spawnOnHitEffects.Create(hitPoint, Quaternion.identity);
        transform.position = hitPoint;
        Destroy(gameObject);
    }
    private void Damage(Character target, Vector3 point)
    {
        if (target == m_owner || target.IsDead() || m_owner != null && !BaseAI.IsEnemy(m_owner, target)) return;
        var hit = new HitData { m_damage = m_damage, m_pushForce = m_attackForce, m_backstabBonus = m_backstabBonus, m_dodgeable = m_dodgeable, m_blockable = m_blockable, m_skill = m_skill,
            m_point = point, m_dir = m_vel.normalized, m_ranged = true, m_hitType = m_owner != null && m_owner.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit };
        hit.SetAttacker(m_owner);
        target.Damage(hit);
    }
}
