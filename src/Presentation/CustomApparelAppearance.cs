/*
 * Each call to Apply gives one prefab its own recoloured look, and only when the prefab's name
 * matches the requested style. Apply clones the item's shared data so the armour material it sets
 * does not land on the original object, then sends every mesh renderer's materials through
 * MakeMaterial. MakeMaterial clones each material, repaints its colour textures with PaintTexture
 * and tints it with SetTint. Results are cached per style in Materials and Textures, so stock
 * assets used by several renderers are cloned and painted once per style. Every per-style array is
 * indexed by (int)Style, so its rows must follow the enum's order.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace HaldorExpansion.Presentation
{
    internal static class CustomApparelAppearance
    {
        internal enum Style
        {
            WoundedBeast,
            ScorchedEndurance,
            PitKing
        }

        /// <summary>
        /// Caps each side of the painted copy, so a 2048x512 source is resampled to 1024x512.
        /// </summary>
        private const int MaxTextureSize = 1024;
        private const string Suffix = "_HE_CustomApparel_";

        /// <summary>
        /// Every one of these properties that is present and holds a texture gets its texture
        /// repainted, not just the first.
        /// </summary>
        private static readonly string[] ColorTextures = { "_MainTex", "_BaseMap", "_BaseColorMap", "_ChestTex" };

        /// <summary>
        /// Reflection handle to object.MemberwiseClone, which makes a shallow copy, so lists and
        /// references inside SharedData stay shared with the original.
        /// </summary>
        private static readonly MethodInfo CloneShared = typeof(object).GetMethod(
            "MemberwiseClone",
            BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Rows follow the enum: 0 WoundedBeast, 1 ScorchedEndurance, 2 PitKing, and Midtones and
        /// Highlights below use the same order.
        /// </summary>
        private static readonly Color[] Shadows =
        {
            new Color(0.028f, 0.022f, 0.017f),
            new Color(0.059f, 0.059f, 0.075f),
            new Color(0.085f, 0.028f, 0.026f),
        };

        private static readonly Color[] Midtones =
        {
            new Color(0.170f, 0.105f, 0.060f),
            new Color(0.227f, 0.220f, 0.243f),
            new Color(0.340f, 0.125f, 0.090f),
        };

        private static readonly Color[] Highlights =
        {
            new Color(0.370f, 0.270f, 0.180f),
            new Color(0.722f, 0.694f, 0.671f),
            new Color(0.570f, 0.290f, 0.200f),
        };

        /// <summary>
        /// Keyed by the stock material for each style, so the same source always maps to one clone.
        /// Nothing here removes entries.
        /// </summary>
        private static readonly Dictionary<Material, Material>[] Materials =
        {
            new Dictionary<Material, Material>(),
            new Dictionary<Material, Material>(),
            new Dictionary<Material, Material>()
        };

        /// <summary>
        /// Keyed by the stock texture for each style, so a texture used by several materials or
        /// properties is painted only once.
        /// </summary>
        private static readonly Dictionary<Texture, Texture2D>[] Textures =
        {
            new Dictionary<Texture, Texture2D>(),
            new Dictionary<Texture, Texture2D>(),
            new Dictionary<Texture, Texture2D>()
        };

        internal static void Apply(GameObject prefab, Style style)
        {
            // Without a graphics device, the blit and readback in PaintTexture cannot run, so
            // nothing is changed.
            if (prefab == null || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                return;
            }

            string expected;
            switch (style)
            {
                case Style.WoundedBeast:     expected = "CapeWoundedBeast"; break;
                case Style.ScorchedEndurance: expected = "CapeFracturedBreath"; break;
                case Style.PitKing:          expected = "ArmorPitKingChest"; break;
                default: return;
            }

            // The prefab name must match this style's name exactly, using an ordinal comparison. A
            // mismatched prefab and style is silently ignored.
            if (!string.Equals(prefab.name, expected, System.StringComparison.Ordinal))
            {
                return;
            }

            var itemDrop = prefab.GetComponent<ItemDrop>();
            if (itemDrop?.m_itemData?.m_shared == null)
            {
                return;
            }

            // Clones the shared data first, so the m_armorMaterial assignment below changes only
            // this item's copy.
            itemDrop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)CloneShared.Invoke(itemDrop.m_itemData.m_shared, null);
            var shared = itemDrop.m_itemData.m_shared;
            shared.m_armorMaterial = MakeMaterial(shared.m_armorMaterial, style);

            // Passing true includes inactive children, so hidden parts are recoloured too.
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is not MeshRenderer && renderer is not SkinnedMeshRenderer)
                {
                    continue;
                }

                var materials = renderer.sharedMaterials;
                var changed = false;
                for (var i = 0; i < materials.Length; i++)
                {
                    var replacement = MakeMaterial(materials[i], style);
                    // MakeMaterial returns the same instance for null and for materials that are
                    // already recoloured, so running Apply twice changes nothing.
                    if (replacement == materials[i])
                    {
                        continue;
                    }

                    materials[i] = replacement;
                    changed = true;
                }

                if (changed)
                {
                    // The sharedMaterials getter returns a copy of the array, so edits take effect
                    // only when the array is assigned back.
                    renderer.sharedMaterials = materials;
                }
            }
        }

        private static Material MakeMaterial(Material source, Style style)
        {
            if (source == null)
            {
                return null;
            }

            // Gives names such as "_HE_CustomApparel_PitKing", using the enum name.
            var materialSuffix = Suffix + style;
            // The material is already a clone for this style, so it is returned as is rather than
            // being cloned again.
            if (source.name != null && source.name.EndsWith(materialSuffix, System.StringComparison.Ordinal))
            {
                return source;
            }

            var styleIndex = (int)style;
            // The null check also catches cached clones that have since been destroyed, and those
            // are rebuilt.
            if (Materials[styleIndex].TryGetValue(source, out var existing) && existing != null)
            {
                return existing;
            }

            var material = new Material(source) { name = source.name + materialSuffix };
            try
            {
                var recolorColorMaps = false;
                foreach (var property in ColorTextures)
                {
                    if (!source.HasProperty(property))
                    {
                        continue;
                    }

                    var texture = source.GetTexture(property);
                    if (texture == null)
                    {
                        continue;
                    }

                    // On a cache miss the texture is painted once, and every later lookup for this
                    // style reuses the result.
                    if (!Textures[styleIndex].TryGetValue(texture, out var recolored) || recolored == null)
                    {
                        recolored = PaintTexture(texture, style, materialSuffix);
                        Textures[styleIndex][texture] = recolored;
                    }

                    material.SetTexture(property, recolored);
                    recolorColorMaps = true;
                }

                // With a repainted texture, the tint is set to white so the ramp colours show
                // unchanged. Without one, a flat midtone tint gives the colour.
                SetTint(material, recolorColorMaps ? Color.white : Midtones[styleIndex]);
            }
            catch (System.Exception exc)
            {
                // Any failure throws away the partly built clone and replaces it with a fresh copy
                // that has only a flat tint. The fallback is cached, so the repaint is not
                // retried.
                Object.Destroy(material);
                material = new Material(source) { name = source.name + materialSuffix };
                SetTint(material, Midtones[styleIndex]);
                HaldorExpansionPlugin.Log?.LogWarning(
                    "[Apparel] Texture recolor fallback for " + source.name + ": " + exc.Message);
            }

            Materials[styleIndex][source] = material;
            return material;
        }

        private static void SetTint(Material material, Color tint)
        {
            foreach (var property in new[] { "_Color", "_BaseColor" })
            {
                if (!material.HasProperty(property))
                {
                    continue;
                }

                // Keeps each property's existing alpha, so only RGB changes and transparency stays
                // the same.
                tint.a = material.GetColor(property).a;
                material.SetColor(property, tint);
            }
        }

        /// <summary>
        /// Copies the source through the GPU, maps each pixel's luma onto this style's colour ramp,
        /// keeps the source alpha, and returns a new mipmapped texture. It throws on failure.
        /// </summary>
        private static Texture2D PaintTexture(Texture source, Style style, string suffix)
        {
            var width = Mathf.Min(source.width, MaxTextureSize);
            var height = Mathf.Min(source.height, MaxTextureSize);
            // Blitting into a temporary render texture lets even a non-readable source be read
            // back, scaled to the capped size.
            var rt = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The previously active render texture is restored in finally, even when painting
            // fails.
            var prev = RenderTexture.active;
            Texture2D texture = null;
            try
            {
                Graphics.Blit(source, rt);
                RenderTexture.active = rt;
                texture = new Texture2D(width, height, TextureFormat.RGBA32, true, false)
                {
                    name = source.name + suffix,
                    wrapMode = source.wrapMode,
                    filterMode = source.filterMode,
                    anisoLevel = source.anisoLevel
                };
                // ReadPixels copies from the active render texture, so it must come after rt is
                // made active.
                texture.ReadPixels(new Rect(0, 0, width, height), 0, 0);

                var pixels = texture.GetPixels();
                var styleIndex = (int)style;
                for (var i = 0; i < pixels.Length; i++)
                {
                    var pixel = pixels[i];
                    // Rec. 709 luma, then map into that garment's colour ramp.
                    var luma = Mathf.Clamp01(pixel.r * 0.2126f + pixel.g * 0.7152f + pixel.b * 0.0722f);
                    Color paintedColor;
                    if (style == Style.ScorchedEndurance)
                    {
                        // Turns the pixel index into a column and a row, then into u and v from 0
                        // to 1. Max(1, …) stops a division by zero when the width or height is 1.
                        var x = i % width;
                        var y = i / width;
                        var u = x / (float)Mathf.Max(1, width - 1);
                        var v = y / (float)Mathf.Max(1, height - 1);
                        // The base shade runs from shadow to midtone and is then pulled 18% back
                        // toward shadow. Highlights are reached only through the crack mask below.
                        var luminance = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.12f, 0.88f, luma));
                        paintedColor = Color.Lerp(Shadows[styleIndex], Midtones[styleIndex], luminance);
                        paintedColor = Color.Lerp(paintedColor, Shadows[styleIndex], 0.18f);

                        var lowRegion = Mathf.PerlinNoise(3.1f + u * 5f, 7.3f + v * 7f);
                        var detail = Mathf.PerlinNoise(11.4f + u * 18f, 5.2f + v * 19f);
                        var regionValue = lowRegion * 0.83f + detail * 0.17f;
                        // Two blended Perlin noise layers form cracks where their mix rises from
                        // 0.51 to 0.67. Cracks are faded out on dark pixels, then blended up to
                        // 68% toward the highlight colour.
                        var crack = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.51f, 0.67f, regionValue));
                        crack *= Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 0.75f, luma));
                        paintedColor = Color.Lerp(paintedColor, Highlights[styleIndex], crack * 0.68f);
                        // Pixels with luma below 0.45 are pulled up to a further 18% toward
                        // shadow.
                        var recess = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.18f, 0.45f, luma));
                        paintedColor = Color.Lerp(paintedColor, Shadows[styleIndex], recess * 0.18f);
                    }
                    else
                    {
                        // This is a two-segment ramp. For PitKing, a luma of 0.25 gives the
                        // shadow-midtone halfway point (0.2125, 0.0765, 0.058), and a luma of 0.75
                        // gives the midtone-highlight halfway point.
                        paintedColor = luma < 0.5f
                            ? Color.Lerp(Shadows[styleIndex], Midtones[styleIndex], luma * 2f)
                            : Color.Lerp(Midtones[styleIndex], Highlights[styleIndex], (luma - 0.5f) * 2f);
                    }

                    paintedColor.a = pixel.a;
                    pixels[i] = paintedColor;
                }
                texture.SetPixels(pixels);
                // Rebuilds the mipmaps, then makes the texture non-readable so its CPU-side pixel
                // copy is freed.
                texture.Apply(true, true);
                return texture;
            }
            catch
            {
                // Destroys the half-built texture, then rethrows so MakeMaterial can switch to its
                // flat-tint fallback.
                if (texture != null)
                {
                    Object.Destroy(texture);
                }

                throw;
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
        }
    }
}
