// Plain stand-in of the game (Valheim) for this project: items, inventories, recipes, loot tables
// (DropTable, CharacterDrop, Container) and the item database.
// Game classes sit in the global namespace with the game's names; everything is public.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(Utils.GetPrefabName(gameObject)) ?? gameObject;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadFromZDO(ItemData itemData, ZDO zdo, int index = 0)
    {
        itemData.m_durability = zdo.GetFloat("durability", itemData.m_durability);
        itemData.m_stack = zdo.GetInt("stack", itemData.m_stack);
        itemData.m_quality = zdo.GetInt("quality", itemData.m_quality);
        itemData.m_variant = zdo.GetInt("variant", itemData.m_variant);
        itemData.m_crafterID = zdo.GetLong("crafterID", itemData.m_crafterID);
        itemData.m_crafterName = zdo.GetString("crafterName", itemData.m_crafterName);
    }

    public static void SaveToZDO(ItemData itemData, ZDO zdo)
    {
        zdo.Set("durability", itemData.m_durability); zdo.Set("stack", itemData.m_stack); zdo.Set("quality", itemData.m_quality);
        zdo.Set("variant", itemData.m_variant); zdo.Set("crafterID", itemData.m_crafterID); zdo.Set("crafterName", itemData.m_crafterName);
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var go = Instantiate(item.m_dropPrefab, position, rotation);
        go.SetActive(true); // prefabs are kept inactive here; the dropped item lies live in the world
        var drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone(); drop.m_itemData.m_stack = amount > 0 ? amount : item.m_stack; drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_pickedUp;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos;
        public bool m_equipped;
        public float m_lastAttackTime;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
        public bool IsEquipable() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.Shield || m_shared.m_itemType == ItemType.Helmet || m_shared.m_itemType == ItemType.Chest || m_shared.m_itemType == ItemType.Legs || m_shared.m_itemType == ItemType.Shoulder || m_shared.m_itemType == ItemType.Utility || m_shared.m_itemType == ItemType.Torch || m_shared.m_itemType == ItemType.Tool || m_shared.m_itemType == ItemType.Trinket;
        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.Torch;
        public bool IsTwoHanded() => m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Bow;
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetArmor() => GetArmor(m_quality, m_worldLevel);
        /// <summary>
        /// worldLevel is ignored in this stub, so armor depends only on quality. Valheim adds a
        /// per-world-level bonus on top.
        /// </summary>
        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);
        /// <summary>
        /// worldLevel is ignored in this stub, so damage grows only with quality through
        /// m_damagesPerLevel. Valheim also raises it with the world level.
        /// </summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel) { var d = m_shared.m_damages.Clone(); d.Add(m_shared.m_damagesPerLevel, Mathf.Max(0, quality - 1)); return d; }
        public float GetWeight() => GetWeight(m_stack);
        public float GetWeight(int stackOverride) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);
        public int GetValue() => m_shared.m_value * m_stack;
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        public float GetBaseBlockPower() => GetBaseBlockPower(m_quality);
        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool hideDescription = false)
        {
            // This stub's tooltip lists only the description, value, weight, quality, durability
            // and armor. Valheim's also lists damage, block power, food values, set bonuses and
            // more.
            var shared = item.m_shared;
            var text = hideDescription ? "" : shared.m_description + "\n";
            if (shared.m_value > 0) text += "\n$item_value: <color=orange>" + item.GetValue() + "</color>";
            text += "\n$item_weight: <color=orange>" + item.GetWeight(stackOverride).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "</color>";
            if (shared.m_maxQuality > 1 && !crafting) text += "\n$item_quality: <color=orange>" + qualityLevel + "</color>";
            if (shared.m_useDurability) text += "\n$item_durability: <color=orange>" + Mathf.CeilToInt(item.m_durability) + "/" + Mathf.CeilToInt(item.GetMaxDurability(qualityLevel)) + "</color>";
            if (shared.m_armor > 0f) text += "\n$item_armor: <color=orange>" + item.GetArmor(qualityLevel, worldLevel) + "</color>";
            return text;
        }
        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride);

        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9, Customization = 10,
            Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20,
            Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24
        }
        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod, Crossbow, Knives, Staves, Greatsword, MagicItem, DualAxes }
        public enum AiTarget { Enemy, FriendHurt, Friend }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_dlc = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_attachOverride;
            public string m_description = "";
            public int m_maxStackSize = 1;
            public bool m_autoStack = true;
            public int m_maxQuality = 1;
            public float m_scaleByQuality;
            public float m_weight = 1f;
            public float m_scaleWeightByQuality;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public float m_equipDuration = 1f;
            public int m_variants;
            public Vector2Int m_trophyPos;
            public PieceTable m_buildPieces;
            public bool m_centerCamera;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public float m_eitrRegenModifier;
            public float m_movementModifier;
            public float m_homeItemsStaminaModifier;
            public float m_heatResistanceModifier;
            public float m_jumpStaminaModifier;
            public float m_attackStaminaModifier;
            public float m_blockStaminaModifier;
            public float m_dodgeStaminaModifier;
            public float m_swimStaminaModifier;
            public float m_sneakStaminaModifier;
            public float m_runStaminaModifier;
            public Material m_armorMaterial;
            public bool m_helmetHideHair;
            public bool m_helmetHideBeard;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public float m_perfectBlockStaminaRegen;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public bool m_useDurability;
            public bool m_destroyBroken = true;
            public bool m_canBeReparied = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_useDurabilityDrain = 1f;
            public float m_durabilityDrain;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public bool m_dodgeable;
            public bool m_blockable;
            public bool m_tamedOnly;
            public bool m_alwaysRotate;
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1f;
            public StatusEffect m_consumeStatusEffect;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public string m_ammoType = "";
            public float m_aiAttackRange = 2f;
            public float m_aiAttackInterval = 2f;
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_blockEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_trailStartEffect = new EffectList();
            public EffectList m_equipEffect = new EffectList();
            public AnimationState m_animationState;
            public float m_upgradeChance = 1f;
            public float m_breakChance;
            public float m_breakReturnIngreientsAmount;
        }
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static Vector2i zero => new Vector2i(0, 0);
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => x * 7919 + y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
}

public class PieceTable : MonoBehaviour { public List<GameObject> m_pieces = new List<GameObject>(); }

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly string m_name;
    private readonly int m_width, m_height;
    public Action m_onChanged;
    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(i => i.m_equipped).ToList();
    public int NrOfItems() => m_inventory.Count;
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItem(string name) => m_inventory.FirstOrDefault(i => i.m_shared.m_name == name);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) => m_inventory.Where(i => (name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);
    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => i.m_shared.m_name == name);
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => HaveEmptySlot() || FreeStackSpace(item.m_shared.m_name) >= (stack < 0 ? item.m_stack : stack);
    private int FreeStackSpace(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_maxStackSize > 1)
        {
            foreach (var existing in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality && i.m_stack < i.m_shared.m_maxStackSize))
            {
                int moved = Mathf.Min(item.m_stack, existing.m_shared.m_maxStackSize - existing.m_stack);
                existing.m_stack += moved; item.m_stack -= moved;
                if (item.m_stack == 0) { Changed(); return true; }
            }
        }
        var slot = FindEmptySlot();
        if (slot.x < 0) { Changed(); return false; }
        return AddItem(item, item.m_stack, slot.x, slot.y, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool allowSwap = false)
    {
        // An occupied slot refuses the item in this stub, even when it holds the same item with
        // room on its stack, and allowSwap is never read. Valheim merges matching stacks at that
        // slot and swaps items there when allowSwap is set.
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || GetItemAt(x, y) != null) return false;
        item.m_stack = amount; item.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(item); Changed(); return true;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false)
    {
        var prefab = ObjectDB.instance?.GetItemPrefab(name);
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab; item.m_quality = quality; item.m_variant = variant; item.m_crafterID = crafterID; item.m_crafterName = crafterName;
        item.m_durability = item.GetMaxDurability(); item.m_pickedUp = pickedUp; item.m_stack = stack;
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item) { bool removed = m_inventory.Remove(item); if (removed) Changed(); return removed; }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(); return true;
    }
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            int take = Mathf.Min(item.m_stack, amount); item.m_stack -= take; amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
            if (amount <= 0) break;
        }
        Changed();
    }
    public void RemoveAll() { m_inventory.Clear(); Changed(); }
    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++) for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed(bool countChanged = true, bool weightChanged = true) => m_onChanged?.Invoke();
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public float m_qualityResultAmountMultiplier = 1f;
    public int m_listSortWeight = 100;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public bool m_noCraftOnlyUpgrade;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + (quality - 1);
    public CraftingStation GetRequiredStation(int quality) => m_craftingStation;
}

public class ScriptableObject : UnityEngine.Object
{
    public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_discoverRange = 4f;
    public float m_rangeBuild = 10f;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire = true;
    public bool m_upgrader;
    public EffectList m_craftItemDoneEffects = new EffectList();
    public EffectList m_craftItemDoneFailEffects = new EffectList();
    /// <summary>
    /// The level is fixed at 1 in this stub, however many extensions stand nearby. Valheim's
    /// station gains one level per connected extension in range, so recipes here never find a
    /// higher station level.
    /// </summary>
    public int GetLevel(bool checkExtensions = true) => 1;
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;
        /// <summary>An upgrader resource (an idol) costs m_amount for every level; others m_amount to craft, m_amountPerLevel per level above.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 || m_upgraderResource ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var item in m_items) if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = other.m_items; m_recipes = other.m_recipes; m_StatusEffects = other.m_StatusEffects;
        UpdateRegisters();
    }

    public bool IsValid() => m_items.Count != 0;
    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out var go) && go != null) return go;
        // Items added to m_items after Awake are found too, as the game does once it re-registers.
        go = m_items.FirstOrDefault(i => i != null && i.name.GetStableHashCode() == hash);
        if (go != null) m_itemByHash[hash] = go;
        return go;
    }
    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith) =>
        m_items.Select(i => i.GetComponent<ItemDrop>()).Where(d => d != null && d.m_itemData.m_shared.m_itemType == type && d.name.StartsWith(startWith)).ToList();
    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
}

/// <summary>A loot table: each roll picks a row by weight and gives a stack between its bounds.</summary>
[Serializable]
public class DropTable
{
    [Serializable] public struct DropData { public GameObject m_item; public int m_stackMin; public int m_stackMax; public float m_weight; public bool m_dontScale; }
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;
    public bool IsEmpty() => m_drops.Count == 0;
    private List<DropData> Roll()
    {
        var rolled = new List<DropData>();
        var rows = new List<DropData>(m_drops);
        if (UnityEngine.Random.value > m_dropChance) return rolled;
        for (int n = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1); n > 0 && rows.Count > 0; n--)
        {
            float pick = UnityEngine.Random.Range(0f, rows.Sum(r => r.m_weight));
            var row = rows.FirstOrDefault(r => (pick -= r.m_weight) <= 0f);
            if (row.m_item == null) row = rows[0];
            rolled.Add(row);
            if (m_oneOfEach) rows.Remove(row);
        }
        return rolled;
    }
    private static int Stack(DropData row, int max) { int min = Mathf.Max(1, row.m_stackMin); max = Mathf.Max(min, max); int n = UnityEngine.Random.Range(min, max + 1); return row.m_dontScale ? n : Mathf.Max(1, Mathf.RoundToInt(n * Game.m_resourceRate)); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList() => Roll().SelectMany(r => Enumerable.Repeat(r.m_item, Stack(r, r.m_stackMax))).ToList();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        var items = new List<ItemDrop.ItemData>();
        foreach (var row in Roll())
        {
            var item = row.m_item.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = row.m_item; item.m_worldLevel = Game.m_worldLevel;
            item.m_stack = Stack(row, Mathf.Min(row.m_stackMax, item.m_shared.m_maxStackSize));
            items.Add(item);
        }
        return items;
    }
}

/// <summary>A creature's loot: each row drops with its chance (times the level multiplier) an amount between its bounds.</summary>
public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop { public GameObject m_prefab; public int m_amountMin = 1; public int m_amountMax = 1; public float m_chance = 1f; public bool m_onePerPlayer; public bool m_levelMultiplier = true; public bool m_dontScale; }
    public List<Drop> m_drops = new List<Drop>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        var character = GetComponent<Character>();
        int levelFactor = character != null ? Mathf.Max(1, (int)Mathf.Pow(2f, character.GetLevel() - 1)) : 1;
        foreach (var drop in m_drops)
        {
            if (drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance * (drop.m_levelMultiplier ? levelFactor : 1)) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, Mathf.Max(drop.m_amountMin, drop.m_amountMax) + 1);
            if (!drop.m_dontScale) amount = Mathf.RoundToInt(amount * Game.m_resourceRate);
            if (drop.m_levelMultiplier) amount *= levelFactor;
            if (drop.m_onePerPlayer) amount = Player.GetAllPlayers().Count;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, Mathf.Min(amount, 100)));
        }
        return list;
    }
}

/// <summary>A chest: its inventory is filled from m_defaultItems when it first wakes.</summary>
public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public DropTable m_defaultItems = new DropTable();
    private Inventory m_inventory;
    /// <summary>
    /// Default items are rolled into a fresh inventory on every Awake in this stub. Valheim loads a
    /// container's saved contents and adds its defaults only once per container, recording in its
    /// networked data that it has done so.
    /// </summary>
    public void Awake() { m_inventory = new Inventory(m_name, null, m_width, m_height); AddDefaultItems(); }
    public Inventory GetInventory() => m_inventory;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddDefaultItems() { foreach (var item in m_defaultItems.GetDropListItems()) m_inventory.AddItem(item); }
}
