// Plain stand-in of the game (Valheim) for this project: the world's settings (Game), environment
// (EnvMan, EnvSetup) and sound volume (AudioMan, ZSFX); StandInWorld is this stand-in's own start
// of a world, in the order the game starts one: ObjectDB and ZNetScene with the vanilla items the
// plug-in names and a recipe, ZNet as server, the zone system, the environment, the HUD, the store and crafting
// windows, a local Player and Haldor.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Game : MonoBehaviour { public static float m_resourceRate = 1f; public static int m_worldLevel; }

public class AudioMan : MonoBehaviour { public static float GetSFXVolume() => AudioListener.volume; }

public class ZSFX : MonoBehaviour { public AudioClip[] m_audioClips = new AudioClip[0]; }

[System.Serializable]
public class EnvSetup
{
    public string m_name = "";
    public Color m_ambColorNight = Color.white, m_ambColorDay = Color.white;
    public Color m_fogColorNight = Color.white, m_fogColorMorning = Color.white, m_fogColorDay = Color.white, m_fogColorEvening = Color.white;
    public Color m_fogColorSunNight = Color.white, m_fogColorSunMorning = Color.white, m_fogColorSunDay = Color.white, m_fogColorSunEvening = Color.white;
    public Color m_sunColorNight = Color.white, m_sunColorMorning = Color.white, m_sunColorDay = Color.white, m_sunColorEvening = Color.white;
    public float m_lightIntensityDay = 1.2f;
    public float m_lightIntensityNight;
    public float m_rainCloudAlpha;
    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}

/// <summary>Each frame lights the world from the current environment, blended by the time of day (night, morning, day, evening a quarter day apart).</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public EnvSetup m_currentEnv;
    public Light m_dirLight;
    public void Awake()
    {
        instance = this;
        if (m_dirLight == null) { m_dirLight = new GameObject("Directional Light").AddComponent<Light>(); m_dirLight.type = LightType.Directional; m_dirLight.transform.SetParent(transform, false); }
    }
    public void OnDestroy() { if (instance == this) instance = null; }
    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    public void Update()
    {
        if ((m_currentEnv = m_currentEnv ?? m_environments.FirstOrDefault()) == null || ZNet.instance == null) return;
        float f = ZNet.instance.GetWrappedDayTimeSeconds() / 1800f;
        float Near(float at) => Mathf.Clamp01(1f - Mathf.Abs(f - at) * 4f);
        SetEnv(m_currentEnv, Near(0.5f), Mathf.Max(Near(0f), Near(1f)), Near(0.25f), Near(0.75f), Time.deltaTime);
    }
    /// <summary>
    /// Only the directional light's colour and intensity are set here, and dt is ignored. Valheim's
    /// EnvMan.SetEnv also applies fog, ambient light and other scene settings from the same
    /// EnvSetup.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        m_dirLight.color = env.m_sunColorNight * nightInt + env.m_sunColorMorning * morningInt + env.m_sunColorDay * dayInt + env.m_sunColorEvening * eveningInt;
        m_dirLight.intensity = env.m_lightIntensityDay * (dayInt + morningInt + eveningInt) + env.m_lightIntensityNight * nightInt;
    }
}

public static class StandInWorld
{
    /// <summary>Vanilla item prefabs: name, token, type, value, max stack.</summary>
    private static readonly (string name, ItemDrop.ItemData.ItemType type, int value, int stack)[] VanillaItems =
    {
        ("Coins", ItemDrop.ItemData.ItemType.Material, 1, 999),
        ("Wood", ItemDrop.ItemData.ItemType.Material, 0, 50), ("FineWood", ItemDrop.ItemData.ItemType.Material, 0, 50),
        ("RoundLog", ItemDrop.ItemData.ItemType.Material, 0, 50), ("ElderBark", ItemDrop.ItemData.ItemType.Material, 0, 50),
        ("YggdrasilWood", ItemDrop.ItemData.ItemType.Material, 0, 50), ("Blackwood", ItemDrop.ItemData.ItemType.Material, 0, 50),
        ("Copper", ItemDrop.ItemData.ItemType.Material, 0, 30), ("CopperOre", ItemDrop.ItemData.ItemType.Material, 0, 30),
        ("Tin", ItemDrop.ItemData.ItemType.Material, 0, 30), ("TinOre", ItemDrop.ItemData.ItemType.Material, 0, 30),
        ("Bronze", ItemDrop.ItemData.ItemType.Material, 0, 30), ("Iron", ItemDrop.ItemData.ItemType.Material, 0, 30),
        ("Silver", ItemDrop.ItemData.ItemType.Material, 0, 30), ("SilverOre", ItemDrop.ItemData.ItemType.Material, 0, 30),
        ("BlackMetal", ItemDrop.ItemData.ItemType.Material, 0, 30), ("BlackMetalScrap", ItemDrop.ItemData.ItemType.Material, 0, 30),
        ("FlametalNew", ItemDrop.ItemData.ItemType.Material, 0, 30), ("FlametalOreNew", ItemDrop.ItemData.ItemType.Material, 0, 30),
        ("Resin", ItemDrop.ItemData.ItemType.Material, 0, 50), ("Feathers", ItemDrop.ItemData.ItemType.Material, 0, 50),
        ("Eitr", ItemDrop.ItemData.ItemType.Material, 0, 50), ("Sap", ItemDrop.ItemData.ItemType.Material, 0, 50),
        ("Softtissue", ItemDrop.ItemData.ItemType.Material, 0, 50), ("Gold", ItemDrop.ItemData.ItemType.Material, 0, 50),
        ("TrophyDeer", ItemDrop.ItemData.ItemType.Trophy, 0, 20), ("TrophyBoar", ItemDrop.ItemData.ItemType.Trophy, 0, 20),
        ("FistFenrirClaw", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 0, 1), ("BowAshlandsStorm", ItemDrop.ItemData.ItemType.Bow, 0, 1),
        ("HelmetBerserker", ItemDrop.ItemData.ItemType.Helmet, 0, 1), ("CapeFeather", ItemDrop.ItemData.ItemType.Shoulder, 0, 1),
        ("AxeBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, 0, 1), ("BattleaxeCrystal", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 0, 1),
        ("ArmorIronChest", ItemDrop.ItemData.ItemType.Chest, 0, 1), ("Upgrader0Weapon", ItemDrop.ItemData.ItemType.Material, 0, 20),
        ("LinenThread", ItemDrop.ItemData.ItemType.Material, 0, 50), ("BeltStrength", ItemDrop.ItemData.ItemType.Utility, 0, 1),
        ("CapeLox", ItemDrop.ItemData.ItemType.Shoulder, 0, 1), ("CapeWolf", ItemDrop.ItemData.ItemType.Shoulder, 0, 1), ("CapeAsh", ItemDrop.ItemData.ItemType.Shoulder, 0, 1),
        ("HelmetFlametal", ItemDrop.ItemData.ItemType.Helmet, 0, 1), ("ArmorFlametalChest", ItemDrop.ItemData.ItemType.Chest, 0, 1), ("ArmorFenringChest", ItemDrop.ItemData.ItemType.Chest, 0, 1),
        ("CrossbowArbalest", ItemDrop.ItemData.ItemType.Bow, 0, 1), ("ArrowWood", ItemDrop.ItemData.ItemType.Ammo, 0, 100), ("BattleaxeGold_BloodLightning", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 0, 1),
    };

    public static GameObject Root { get; private set; }
    public static Trader Haldor { get; private set; }

    /// <summary>Makes an item prefab (inactive, as prefabs are) whose token is $item_ plus the lower-case name.</summary>
    public static GameObject MakeItem(string name, ItemDrop.ItemData.ItemType type, int value, int maxStack)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        prefab.AddComponent<ZNetView>();
        var drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = "$item_" + name.ToLowerInvariant(), m_description = "$item_" + name.ToLowerInvariant() + "_description",
            m_itemType = type, m_value = value, m_maxStackSize = maxStack, m_icons = new[] { Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero) },
            m_useDurability = maxStack == 1, m_maxQuality = maxStack == 1 ? 4 : 1,
            m_armorMaterial = type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Shoulder ? new Material(Shader.Find("Custom/Player")) { name = name } : null,
        };
        if (type == ItemDrop.ItemData.ItemType.Bow) { drop.m_itemData.m_shared.m_ammoType = "$ammo_arrows"; drop.m_itemData.m_shared.m_skillType = Skills.SkillType.Bows; drop.m_itemData.m_shared.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_projectileVel = 60f }; }
        if (type == ItemDrop.ItemData.ItemType.Ammo) { drop.m_itemData.m_shared.m_ammoType = "$ammo_arrows"; drop.m_itemData.m_shared.m_damages.m_pierce = 22f; }
        drop.m_itemData.m_dropPrefab = prefab;
        return prefab;
    }

    /// <summary>Starts a world: the databases awake (so the plug-in's and Jotunn's hooks run), then the player and Haldor.</summary>
    public static void Start()
    {
        Root = new GameObject("_GameMain");
        Root.SetActive(false);
        var items = new List<GameObject>();
        foreach (var (name, type, value, stack) in VanillaItems) items.Add(MakeItem(name, type, value, stack));
        foreach (var axe in new[] { "AxeBronze", "BattleaxeCrystal", "BattleaxeGold_BloodLightning" }) items.Find(i => i.name == axe).GetComponent<ItemDrop>().m_itemData.m_shared.m_skillType = Skills.SkillType.Axes;
        var db = Root.AddComponent<ObjectDB>();
        db.m_items.AddRange(items);
        // The game's recipes; an upgrade that takes the weapon idol (an upgrader resource) among them.
        var upgrade = ScriptableObject.CreateInstance<Recipe>(); upgrade.name = "Recipe_AxeBronze"; upgrade.m_item = Drop(items, "AxeBronze");
        upgrade.m_resources = new[] { new Piece.Requirement { m_resItem = Drop(items, "Bronze"), m_amount = 8 }, new Piece.Requirement { m_resItem = Drop(items, "Upgrader0Weapon"), m_amountPerLevel = 0, m_upgraderResource = true } };
        db.m_recipes.Add(upgrade);
        var scene = Root.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(items);
        // The fader's meteor: active under an inactive holder, so its clones fly while it stays out of the scene.
        var holder = new GameObject("_Prefabs"); holder.SetActive(false);
        var meteor = new GameObject("projectile_meteor"); meteor.transform.SetParent(holder.transform, false);
        meteor.AddComponent<ZNetView>(); meteor.AddComponent<Projectile>();
        scene.m_prefabs.Add(meteor);
        // The arrow the bows fire, held the same way.
        var arrow = new GameObject("bow_projectile"); arrow.transform.SetParent(holder.transform, false);
        arrow.AddComponent<ZNetView>(); arrow.AddComponent<Projectile>().m_gravity = 5f;
        scene.m_prefabs.Add(arrow);
        items.Find(i => i.name == "ArrowWood").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile = arrow;
        Root.AddComponent<ZNet>();
        Root.AddComponent<ZoneSystem>();
        Root.AddComponent<MessageHud>();
        Root.AddComponent<Hud>();
        Root.AddComponent<EnvMan>().m_environments.Add(new EnvSetup { m_name = "Clear" });
        Root.AddComponent<global::Console>();
        new ZRoutedRpc(true);
        var gui = new GameObject("Store", typeof(RectTransform));
        gui.AddComponent<Canvas>();
        gui.transform.SetParent(Root.transform, false);
        var store = gui.AddComponent<StoreGui>();
        store.m_coinPrefab = items[0].GetComponent<ItemDrop>();
        gui.AddComponent<InventoryGui>();
        Root.SetActive(true);

        var player = new GameObject("Player");
        player.AddComponent<ZNetView>();
        player.AddComponent<VisEquipment>();
        player.AddComponent<Animator>();
        Player.m_localPlayer = player.AddComponent<Player>();
        var trader = new GameObject("Haldor");
        trader.transform.position = new Vector3(0f, 0f, 2f);
        Haldor = trader.AddComponent<Trader>();
        Haldor.m_name = "$npc_haldor";
    }

    private static ItemDrop Drop(List<GameObject> items, string name) => items.First(i => i.name == name).GetComponent<ItemDrop>();

    /// <summary>The player walks up to Haldor and presses use.</summary>
    public static void OpenHaldorStore() => Haldor.Interact(Player.m_localPlayer, false, false);
}
