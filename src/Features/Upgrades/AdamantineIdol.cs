/*
 * Adds an adamantine variant of the regular idol and decides when chests hand it out.
 * RegisterConfig binds the synced drop settings; EnsureReady clones the regular idol prefab, gives
 * it its own shared data, recolors it through AdamantineIdolAppearance, registers it and then
 * publishes Prefab and ItemDrop. AdamantineLoot reads those two fields and the config entries to
 * add at most one stack to an eligible chest table's result list. The test console command runs
 * the same roll without spawning items, saving and restoring the random state, and
 * ItemUpgradeBalance holds per-level stat constants.
 */
using BepInEx.Configuration;
using HaldorExpansion.Features.Upgrades;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace HaldorExpansion.Features.Upgrades
{
    internal static class AdamantineIdolRegistration
    {
        internal const string PrefabName = "valrator_he_adamantine_idol";
        internal const string ItemKey = "$item_valrator_he_adamantine_idol";
        internal const string DescriptionKey = "$item_valrator_he_adamantine_idol_desc";
        internal const string LoreKey = "$item_valrator_he_adamantine_idol_lore";
        internal const string ForgeLabelKey = "$he_adamantine_forge_label";
        internal const string ForgeWarningKey = "$he_adamantine_forge_warning";
        /// <summary>
        /// Both stay null until EnsureReady gets through registration; AppendItems and the test
        /// command treat null as the variant not being available yet.
        /// </summary>
        internal static GameObject Prefab;
        internal static ItemDrop ItemDrop;
        internal static ConfigEntry<float> ChestChance;
        internal static ConfigEntry<bool> RandomizeDefaultChestChance;

        /// <summary>
        /// MemberwiseClone is protected, so it is reached by reflection to make a shallow copy of
        /// the regular idol's SharedData; reference fields in the copy still point at the same
        /// objects as the original.
        /// </summary>
        private static readonly MethodInfo CloneShared = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Invoked when the prefab is already listed in m_items but GetItemPrefab cannot find it,
        /// instead of adding the prefab a second time.
        /// </summary>
        private static readonly MethodInfo UpdateRegisters = typeof(ObjectDB).GetMethod("UpdateRegisters", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// Keeps the console command from being added again when EnsureReady runs more than once.
        /// </summary>
        private static bool commandRegistered;

        /// <summary>
        /// Chance is a percentage from 0 to 100; with both defaults kept, TryRoll draws a fresh
        /// chance between 1 and 2 percent on each roll instead of using the fixed 1.
        /// </summary>
        internal static void RegisterConfig(BepInEx.Configuration.ConfigFile config)
        {
            ChestChance = config.BindConfig("Forge of Possibilities", "Adamantine Idol chest drop chance", 1f,
                "Independent chance (%) per eligible chest; 0 disables drops. At 1, randomization below selects 1-2%. Other values remain fixed. / Независимый шанс (%) на подходящий сундук; 0 отключает выпадение. При значении 1 настройка ниже выбирает 1-2%; другие значения фиксированы.", synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 100f));
            RandomizeDefaultChestChance = config.BindConfig("Forge of Possibilities", "Randomize default Adamantine Idol chest chance", true,
                "When chance is 1%, choose an independent chance from 1-2% per eligible chest. Disable for fixed 1%. / При шансе 1% выбирать случайный шанс 1-2% для каждого подходящего сундука. Отключите для фиксированного 1%.", synced: true);
        }

        /// <summary>
        /// Returns false, with nothing changed, until both ObjectDB and the regular idol's ItemDrop
        /// exist, so it can be retried later. On later calls it finds the registered prefab, skips
        /// cloning and only reapplies Configure, so a changed sell price is picked up. Any
        /// exception is logged and reported as false.
        /// </summary>
        internal static bool EnsureReady()
        {
            ObjectDB objectDb = ObjectDB.instance;
            ItemDrop regular = IdolRegistration.ItemDrop;
            if (objectDb == null || regular == null) return false;
            try
            {
                GameObject candidate = HaldorExpansion.Integration.ItemPrefabLookup.Registered(PrefabName);
                if (candidate == null)
                {
                    candidate = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "valrator_he_idol");
                    ItemDrop clonedDrop = candidate?.GetComponent<ItemDrop>();
                    if (clonedDrop == null) return false;
                    // Gives the clone a shallow copy of the regular idol's shared data, so every
                    // field Configure leaves alone starts out equal to the regular idol's.
                    clonedDrop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)CloneShared.Invoke(regular.m_itemData.m_shared, null);
                    // Configured before Apply and AddItem so the item is registered with its own
                    // name, description and drop prefab; the call below repeats it for prefabs
                    // found already registered.
                    Configure(clonedDrop, regular, candidate);
                    // Falls back to the regular idol's current icon when
                    // IdolRegistration.NativeIcon is null.
                    AdamantineIdolAppearance.Apply(candidate, IdolRegistration.NativeIcon ?? regular.m_itemData.GetIcon());
                    // A rejected item returns false before Prefab and ItemDrop are published.
                    if (!ItemManager.Instance.AddItem(new CustomItem(candidate, fixReference: false))) return false;
                }

                ItemDrop adamantine = candidate.GetComponent<ItemDrop>();
                if (adamantine == null) return false;
                Configure(adamantine, regular, candidate);

                // When the ObjectDB lookup misses, a prefab already present in m_items by name
                // only gets UpdateRegisters invoked, while an absent one is added through
                // ItemManager; this avoids a second m_items entry with the same name.
                if (objectDb.GetItemPrefab(PrefabName) == null)
                {
                    if (objectDb.m_items.Exists(entry => entry != null && entry.name == PrefabName)) UpdateRegisters.Invoke(objectDb, null);
                    else ItemManager.Instance.RegisterItemInObjectDB(candidate);
                }
                Prefab = candidate;
                ItemDrop = adamantine;
                if (!commandRegistered)
                {
                    CommandManager.Instance.AddConsoleCommand(new AdamantineLootTestCommand());
                    commandRegistered = true;
                }
                return true;
            }
            catch (Exception ex)
            {
                HaldorExpansionPlugin.Log?.LogError("[Adamantine Idol] Registration failed: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Runs on every EnsureReady pass, so the configured sell price (default 2500) is read
        /// again each time. Upgrade chance follows the regular idol, while break chance and break
        /// return amount are fixed whatever the source holds. Pointing m_dropPrefab at the prefab
        /// makes item data cloned from it refer to the adamantine prefab.
        /// </summary>
        private static void Configure(ItemDrop drop, ItemDrop source, GameObject prefab)
        {
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = ItemKey;
            shared.m_description = DescriptionKey;
            shared.m_value = HaldorExpansion.Configuration.SellPriceConfiguration.GetConfiguredHaldorSellPrice(PrefabName, 2500);
            shared.m_upgradeChance = source.m_itemData.m_shared.m_upgradeChance;
            shared.m_breakChance = -1f; shared.m_breakReturnIngreientsAmount = 0f;
            drop.m_itemData.m_dropPrefab = prefab;
        }
    }

    /// <summary>
    /// Recolors a prefab's materials, lights and icon into either the adamantine palette or, with
    /// adamantine false, a brown and orange palette. Does nothing when there is no graphics device,
    /// since the texture blits need one; any failure is logged as a warning and leaves whatever was
    /// already changed.
    /// </summary>
    internal static class AdamantineIdolAppearance
    {
        private static readonly Color Dark = new Color32(37, 46, 58, 255);
        private static readonly Color Steel = new Color32(73, 98, 121, 255);
        private static readonly Color Silver = new Color32(168, 193, 209, 255);
        private static readonly Color Turquoise = new Color32(48, 216, 230, 255);
        private static readonly Color Ice = new Color32(197, 255, 255, 255);
        /// <summary>
        /// Maps each material this class created back to the material it was copied from, so a
        /// second Apply copies from that source instead of stacking a recolor on an already
        /// recolored copy.
        /// </summary>
        private static readonly Dictionary<Material, Material> Originals = new();

        internal static void Apply(GameObject prefab, Sprite sourceIcon, bool adamantine = true)
        {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            try
            {
                // Per-call cache so materials sharing one texture also share one recolored copy.
                Dictionary<Texture, Texture2D> recolored = new();
                foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    // sharedMaterials hands back a copy of the array, which is why the edited
                    // array is assigned back after the loop.
                    Material[] materials = renderer.sharedMaterials;
                    for (int i = 0; i < materials.Length; i++)
                    {
                        if (materials[i] == null) continue;
                        Material source = Originals.TryGetValue(materials[i], out Material original) ? original : materials[i];
                        Material material = new Material(source) { name = source.name + (adamantine ? "_he_adamantine" : "_he_haldor") };
                        Originals[material] = source;
                        materials[i] = material;
                        // Textured materials get the recolored texture with a white tint so the
                        // old tint does not shift the new colors; untextured ones get a flat dark
                        // tint instead.
                        if (material.HasProperty("_MainTex") && material.GetTexture("_MainTex") != null)
                        {
                            Texture texture = material.GetTexture("_MainTex");
                            if (!recolored.TryGetValue(texture, out Texture2D copy)) { copy = Recolor(texture, adamantine); recolored.Add(texture, copy); }
                            material.SetTexture("_MainTex", copy);
                            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
                        }
                        else if (material.HasProperty("_Color")) material.SetColor("_Color", adamantine ? Dark : (Color)new Color32(73, 45, 30, 255));
                        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", adamantine ? 0.8f : 0.65f);
                        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", adamantine ? 0.55f : 0.35f);
                        if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", (adamantine ? Turquoise : new Color(1f, 0.48f, 0.1f)) * 0.18f);
                    }
                    renderer.sharedMaterials = materials;
                }
                // Lights take the accent color and are capped at 0.35 intensity; weaker lights
                // keep their intensity.
                foreach (Light light in prefab.GetComponentsInChildren<Light>(true)) { light.color = adamantine ? Turquoise : new Color(1f, 0.48f, 0.1f); light.intensity = Mathf.Min(light.intensity, 0.35f); }
                if (sourceIcon != null)
                {
                    // The whole source texture is recolored because a sprite can cover only part
                    // of a larger atlas; the sprite's own triangles are then rasterized into a
                    // texture the size of its rect, and the recolored copy is destroyed
                    // afterwards.
                    Texture2D copy = Recolor(sourceIcon.texture, adamantine);
                    Sprite icon;
                    try
                    {
                        int width = Mathf.RoundToInt(sourceIcon.rect.width), height = Mathf.RoundToInt(sourceIcon.rect.height);
                        Vector2[] vertices = sourceIcon.vertices;
                        // Sprite vertices are in units relative to the pivot; scaling by
                        // pixelsPerUnit and adding the pivot gives pixel positions in the rect,
                        // e.g. with 100 pixels per unit and pivot (32, 32), vertex (-0.32, -0.32)
                        // becomes (0, 0).
                        for (int i = 0; i < vertices.Length; i++) vertices[i] = vertices[i] * sourceIcon.pixelsPerUnit + sourceIcon.pivot;
                        Texture2D output = new(width, height, TextureFormat.RGBA32, false);
                        output.SetPixels(IdolIconRasterizer.Render(width, height, vertices, sourceIcon.triangles, sourceIcon.uv, copy.GetPixels(), copy.width, copy.height));
                        output.wrapMode = TextureWrapMode.Clamp; output.filterMode = FilterMode.Bilinear; output.Apply();
                        // The pivot is converted from pixels to the 0..1 form Sprite.Create
                        // expects, e.g. 32 in a 64-wide rect gives 0.5.
                        icon = Sprite.Create(output, new Rect(0, 0, width, height), new Vector2(sourceIcon.pivot.x / width, sourceIcon.pivot.y / height), sourceIcon.pixelsPerUnit);
                    }
                    finally { UnityEngine.Object.Destroy(copy); }
                    icon.name = adamantine ? "he_adamantine_idol_icon" : "he_haldor_idol_icon";
                    // Replaces the whole icon array with the single new sprite.
                    prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { icon };
                }
            }
            catch (Exception ex) { HaldorExpansionPlugin.Log?.LogWarning("[HE Idol] Appearance could not be fully recolored: " + ex); }
        }

        /// <summary>
        /// Blitting into a temporary render texture and reading it back lets textures be recolored
        /// even when their pixels are not CPU-readable; the previous active render target is
        /// restored and the temporary released even if reading fails.
        /// </summary>
        private static Texture2D Recolor(Texture source, bool adamantine)
        {
            RenderTexture temporary = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
            RenderTexture previous = RenderTexture.active;
            try
            {
                Graphics.Blit(source, temporary);
                RenderTexture.active = temporary;
                Texture2D output = new(source.width, source.height, TextureFormat.RGBA32, false) { name = source.name + (adamantine ? "_he_adamantine" : "_he_haldor") };
                output.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
                Color[] pixels = output.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color pixel = pixels[i];
                    // value is the brightest channel and saturation the spread between brightest
                    // and dimmest; only these two feed the new color, so the source hue is
                    // dropped.
                    float value = Mathf.Max(pixel.r, Mathf.Max(pixel.g, pixel.b));
                    float saturation = value - Mathf.Min(pixel.r, Mathf.Min(pixel.g, pixel.b));
                    Color dark = adamantine ? Dark : (Color)new Color32(73, 45, 30, 255);
                    Color steel = adamantine ? Steel : (Color)new Color32(156, 99, 48, 255);
                    // For the adamantine palette the highlight stays Silver until value passes
                    // 0.97 and reaches only 30% of the way to Ice at value 1.
                    Color highlight = adamantine ? Color.Lerp(Silver, Ice, Mathf.Max(0f, value - 0.97f) * 10f) : (Color)new Color32(225, 180, 107, 255);
                    // Two-segment ramp: value 0.325 lands halfway between half-strength dark and
                    // steel, and value 0.825 halfway between steel and highlight.
                    Color color = value < 0.65f ? Color.Lerp(dark * 0.5f, steel, value / 0.65f) : Color.Lerp(steel, highlight, (value - 0.65f) / 0.35f);
                    // Bright, clearly colored pixels are pulled toward the accent color, up to 35%
                    // at value 1; e.g. value 0.95 gives a 17.5% blend.
                    if (saturation > 0.25f && value > 0.9f) color = Color.Lerp(color, adamantine ? Turquoise : new Color(1f, 0.48f, 0.1f), 0.35f * (value - 0.9f) / 0.1f);
                    // Restoring the source alpha also undoes the halving that dark * 0.5 applies
                    // to alpha.
                    color.a = pixel.a; pixels[i] = color;
                }
                output.SetPixels(pixels);
                output.wrapMode = source.wrapMode;
                output.filterMode = source.filterMode;
                output.Apply();
                return output;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temporary);
            }
        }
    }

    /// <summary>
    /// Software rasterizer that copies a sprite's triangles out of an atlas pixel array into a new
    /// pixel array, sampling the nearest texel at each pixel center. Pixels no triangle covers stay
    /// transparent black, and where triangles overlap the later one wins.
    /// </summary>
    internal static class IdolIconRasterizer
    {
        internal static Color[] Render(int width, int height, Vector2[] vertices, ushort[] triangles, Vector2[] uv, Color[] atlas, int atlasWidth, int atlasHeight)
        {
            Color[] output = new Color[width * height];
            for (int i = 0; i < triangles.Length; i += 3)
            {
                int indexA = triangles[i], indexB = triangles[i + 1], indexC = triangles[i + 2];
                Vector2 a = vertices[indexA], b = vertices[indexB], c = vertices[indexC];
                // Signed doubled area; dividing the weights by it makes either winding order work,
                // and near-zero triangles are skipped to avoid dividing by almost nothing.
                float area = Cross(b - a, c - a);
                if (Mathf.Abs(area) < 0.00001f) continue;
                // The bounding box is clamped to the output so pixels outside the rect are never
                // written.
                int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x))));
                int maxX = Mathf.Min(width - 1, Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x))));
                int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y))));
                int maxY = Mathf.Min(height - 1, Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y))));
                for (int y = minY; y <= maxY; y++)
                for (int x = minX; x <= maxX; x++)
                {
                    Vector2 p = new(x + 0.5f, y + 0.5f);
                    // wa is the barycentric weight of vertex B and wb that of C, leaving wc for A;
                    // at p equal to a both are 0 and the sample comes from A's uv.
                    float wa = Cross(p - a, c - a) / area;
                    float wb = Cross(b - a, p - a) / area;
                    float wc = 1f - wa - wb;
                    // The small negative tolerance keeps pixels whose centers lie exactly on an
                    // edge.
                    if (wc < -0.00001f || wa < -0.00001f || wb < -0.00001f) continue;
                    Vector2 coordinate = uv[indexA] * wc + uv[indexB] * wa + uv[indexC] * wb;
                    // A uv of 1 maps to atlasWidth, which the clamp pulls back to the last texel.
                    int u = Mathf.Clamp(Mathf.FloorToInt(coordinate.x * atlasWidth), 0, atlasWidth - 1);
                    int v = Mathf.Clamp(Mathf.FloorToInt(coordinate.y * atlasHeight), 0, atlasHeight - 1);
                    output[y * width + x] = atlas[v * atlasWidth + u];
                }
            }
            return output;
        }

        private static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;
    }

    /// <summary>
    /// Chest-side roll for the adamantine idol. A drop table is eligible when any entry is an item
    /// IdolRegistration.IsNativeIdol accepts.
    /// </summary>
    internal static class AdamantineLoot
    {
        internal static bool Eligible(DropTable table)
        {
            if (table?.m_drops == null) return false;
            foreach (DropTable.DropData drop in table.m_drops) if (IdolRegistration.IsNativeIdol(drop.m_item)) return true;
            return false;
        }
        /// <summary>
        /// NaN or non-positive chances never succeed and 100 or more always does; otherwise the
        /// roll in 0..1 is compared with the chance as a fraction, e.g. 1.5% succeeds for any roll
        /// below 0.015.
        /// </summary>
        internal static bool Roll(float chancePercent, float roll) => !float.IsNaN(chancePercent) && chancePercent > 0f && (chancePercent >= 100f || roll < chancePercent / 100f);
        /// <summary>
        /// True when the chance is exactly 1 and randomization is on; with no config bound yet,
        /// both fallbacks make it true.
        /// </summary>
        internal static bool RandomizeDefault => (AdamantineIdolRegistration.ChestChance?.Value ?? 1f) == 1f && (AdamantineIdolRegistration.RandomizeDefaultChestChance?.Value ?? true);
        internal static bool TryRoll()
        {
            float chance = AdamantineIdolRegistration.ChestChance?.Value ?? 1f;
            if (float.IsNaN(chance) || chance <= 0f) return false;
            // Float Range may return either end, so the drawn chance lies in 1..2 percent
            // inclusive.
            if (RandomizeDefault) chance = UnityEngine.Random.Range(1f, 2f);
            return Roll(chance, UnityEngine.Random.value);
        }

        internal static void AppendItems(DropTable table, List<ItemDrop.ItemData> result)
        {
            // Besides a registered item and an eligible table, the table must be the default item
            // table of the container IdolContainerScopePatch.Current reports, so other drop tables
            // that list idols get nothing.
            if (AdamantineIdolRegistration.ItemDrop == null || result == null || !Eligible(table) || IdolContainerScopePatch.Current?.m_defaultItems != table) return;
            if (!TryRoll()) return;
            ItemDrop.ItemData item = AdamantineIdolRegistration.ItemDrop.m_itemData.Clone();
            // Stack size comes from IdolLootAmount.Roll; a roll of zero or less adds nothing.
            item.m_dropPrefab = AdamantineIdolRegistration.Prefab; item.m_stack = IdolLootAmount.Roll(2); item.m_worldLevel = (byte)Game.m_worldLevel;
            if (item.m_stack > 0) result.Add(item);
        }
    }

    /// <summary>
    /// Console command measuring TryRoll's success rate and listing eligible chest prefabs without
    /// spawning anything.
    /// </summary>
    internal sealed class AdamantineLootTestCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name => "he_adamantinetest";
        public override string Help => "[HE TEST] he_adamantinetest [1..1000000 rolls] [chest prefab filter]; no items spawned.";
        public override void Run(string[] args, Terminal terminal)
        {
            int iterations = 100000;
            // Accepts zero to two arguments; a first argument that is not an integer from 1 to
            // 1,000,000 prints the help instead.
            if (args.Length > 2 || (args.Length > 0 && (!int.TryParse(args[0], out iterations) || iterations < 1 || iterations > 1_000_000))) { terminal?.AddString(Help); return; }
            if (ZNetScene.instance == null || AdamantineIdolRegistration.Prefab == null) { terminal?.AddString("[HE Adamantine Test] Enter a world first."); return; }
            // The random state is saved here and restored in finally so the test rolls leave the
            // game's random sequence where it was. An empty filter matches every prefab because
            // IndexOf with an empty string returns 0.
            string filter = args.Length > 1 ? args[1] : ""; UnityEngine.Random.State state = UnityEngine.Random.state;
            try
            {
                string configured = AdamantineLoot.RandomizeDefault ? "random 1..2" : (AdamantineIdolRegistration.ChestChance?.Value ?? 1f).ToString();
                int successes = 0, eligible = 0;
                for (int i = 0; i < iterations; i++) if (AdamantineLoot.TryRoll()) successes++;
                // Skips prefabs listed more than once in m_prefabs.
                HashSet<GameObject> seen = new();
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    if (prefab == null || !seen.Add(prefab) || prefab.name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (AdamantineLoot.Eligible(prefab.GetComponent<Container>()?.m_defaultItems)) { eligible++; terminal?.AddString("[HE Adamantine Test] Eligible chest: " + prefab.name); }
                }
                // For example, 1500 successes in 100000 rolls prints 1.500%.
                terminal?.AddString($"[HE Adamantine Test] {successes}/{iterations} = {100d * successes / iterations:F3}%; configured={configured}%; eligible chests={eligible}. No items spawned; random state restored.");
            }
            finally { UnityEngine.Random.state = state; }
        }
    }

    internal static class ItemUpgradeBalance
    {
        /// <summary>
        /// Quality 1 or lower gives the base 150; each level above adds 15, so quality 3 gives 180.
        /// </summary>
        internal static float CarryWeight(int quality) => Brisingamen.BaseCarryWeight + Math.Max(0, quality - 1) * Brisingamen.CarryWeightPerLevel;
        internal static class BerserkerAxe { internal const float BaseDurability = 550f; internal const float SlashPerLevel = 10f; internal const float DurabilityPerLevel = 120f; }
        internal static class BerserkerCloak { internal const float BaseDurability = 1000f; internal const float ArmorPerLevel = 2f; internal const float DurabilityPerLevel = 120f; }
        internal static class BerserkerHelmet { internal const float BaseDurability = 1000f; internal const float DurabilityPerLevel = 200f; internal const float ArmorPerLevel = 2f; }
        internal static class BoneCrushers { internal const float BaseDurability = 900f; internal const float BluntPerLevel = 3f; internal const float LightningPerLevel = 1f; internal const float DurabilityPerLevel = 110f; }
        internal static class Brisingamen { internal const float BaseCarryWeight = 150f; internal const float CarryWeightPerLevel = 15f; }
        internal static class DelayedDoomChest { internal const float BaseDurability = 1000f; internal const float DurabilityPerLevel = 200f; internal const float ArmorPerLevel = 2f; }
        internal static class HelOath { internal const float BaseDurability = 600f; internal const float PiercePerLevel = 2f; internal const float LightningPerLevel = 4f; internal const float FrostPerLevel = 2f; internal const float DurabilityPerLevel = 90f; }
        internal static class HelheimPelt { internal const float BaseDurability = 600f; internal const float ArmorPerLevel = 1f; internal const float DurabilityPerLevel = 50f; }
        internal static class PitKingChest { internal const float BaseDurability = 1000f; internal const float DurabilityPerLevel = 200f; internal const float ArmorPerLevel = 2f; }
        internal static class ScorchedEnduranceCloak { internal const float BaseDurability = 1000f; internal const float ArmorPerLevel = 1f; internal const float DurabilityPerLevel = 90f; }
        internal static class ShadowCrossbow { internal const float BaseDurability = 200f; internal const float PiercePerLevel = 16f; internal const float DurabilityPerLevel = 30f; }
        internal static class WoundedBeastCloak { internal const float BaseDurability = 950f; internal const float DurabilityPerLevel = 60f; }
    }
}
