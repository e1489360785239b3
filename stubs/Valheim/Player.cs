// Plain stand-in of the game (Valheim) for this project: Character, Humanoid and Player with the
// plain behaviour the plug-in's flows run through (health, stamina, inventory, equipment, damage).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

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
        m_seman = new SEMan(this, m_nview);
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
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
        m_seman.OnDamaged(hit, attacker);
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
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FreezeFrame(float duration) { }
    public virtual void Stagger(Vector3 forceDirection) { }
    public bool InAttack() => false;
    public virtual bool IsBlocking() => false;
    public bool IsSwimming() => false;
    public bool IsOnGround() => true;
    public virtual void FixedUpdate() { m_seman?.Update(Time.fixedDeltaTime); }
}

public partial class HitData
{
    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public void Apply(List<DamageModPair> modifiers) { }
        public DamageModifiers Clone() => (DamageModifiers)MemberwiseClone();
    }
}

public class ZSyncAnimation : MonoBehaviour
{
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
    public Inventory GetInventory() => m_inventory;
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
            default:
                if (item.IsTwoHanded()) { UnequipItem(m_leftItem); }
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
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SetupEquipment() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = GetCurrentWeapon();
        if (weapon == null || InAttack()) return false;
        m_currentAttack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        m_currentAttack.m_character = this; m_currentAttack.m_weapon = weapon;
        UseStamina(m_currentAttack.GetAttackStamina());
        return true;
    }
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
        SetMaxHealth(hp); m_maxStamina = stamina;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStats(float dt)
    {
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
    public bool NoCostCheat() => false;
    public bool InGodMode() => false;
    public bool InDebugFlyMode() => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => MessageHud.instance?.ShowMessage(type, msg, amount, icon);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center }
    public static MessageHud instance;
    public readonly List<string> Shown = new List<string>();
    public void Awake() { instance = this; }
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) { Shown.Add(Localization.instance != null ? Localization.instance.Localize(text) : text); }
}
