// Plain stand-in of the game (Valheim) for this project: StandInWorld is this stand-in's own start
// of a world, in the order the game starts one: ObjectDB and ZNetScene with the vanilla items the
// plug-in names, ZNet as server, the zone system, the store window, a local Player and Haldor.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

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
        ("Bone_crushers", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 0, 1), ("BowHelOath", ItemDrop.ItemData.ItemType.Bow, 0, 1),
        ("HelmetBerserker", ItemDrop.ItemData.ItemType.Helmet, 0, 1), ("CapeFeather", ItemDrop.ItemData.ItemType.Shoulder, 0, 1),
        ("AxeBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, 0, 1), ("BattleaxeCrystal", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 0, 1),
        ("ArmorIronChest", ItemDrop.ItemData.ItemType.Chest, 0, 1), ("Upgrader0Weapon", ItemDrop.ItemData.ItemType.Material, 0, 20),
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
        };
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
        var db = Root.AddComponent<ObjectDB>();
        db.m_items.AddRange(items);
        var scene = Root.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(items);
        Root.AddComponent<ZNet>();
        Root.AddComponent<ZoneSystem>();
        Root.AddComponent<MessageHud>();
        Root.AddComponent<global::Console>();
        new ZRoutedRpc(true);
        var gui = new GameObject("Store", typeof(RectTransform));
        gui.AddComponent<Canvas>();
        gui.transform.SetParent(Root.transform, false);
        var store = gui.AddComponent<StoreGui>();
        store.m_coinPrefab = items[0].GetComponent<ItemDrop>();
        Root.SetActive(true);

        var player = new GameObject("Player");
        player.AddComponent<ZNetView>();
        Player.m_localPlayer = player.AddComponent<Player>();
        var trader = new GameObject("Haldor");
        trader.transform.position = new Vector3(0f, 0f, 2f);
        Haldor = trader.AddComponent<Trader>();
        Haldor.m_name = "$npc_haldor";
    }

    /// <summary>The player walks up to Haldor and presses use.</summary>
    public static void OpenHaldorStore() => Haldor.Interact(Player.m_localPlayer, false, false);
}
