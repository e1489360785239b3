/*
 * Recolors item prefabs and armor materials into a dark crimson metal look, with one variant for
 * each style. Apply walks the mesh and skinned-mesh renderers of a prefab and swaps their shared
 * materials for copies from MakeMaterial. ApplyArmorMaterial does the same for an item's armor
 * material. MakeMaterial keeps one copy for each source material and style, and marks that copy
 * with a name suffix so it is never repainted. Paint swaps the material's base textures for copies
 * that PaintTexture repaints pixel by pixel, and these are also cached for each style. Nothing
 * happens when there is no graphics device.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HaldorExpansion.Features.Berserker
{
    internal static class BerserkerAppearance
    {
        internal enum Style { Axe, Cloak, Helmet, Cuirass }
        private const string Suffix = "_HE_Berserker_";
        /// <summary>
        /// Both arrays are indexed by (int)Style and hold four dictionaries, one for each enum
        /// value, so a new Style value needs another entry here or the indexing goes out of range.
        /// </summary>
        private static readonly Dictionary<Material, Material>[] Materials = { new(), new(), new(), new() };
        private static readonly Dictionary<Texture, Texture2D>[] Textures = { new(), new(), new(), new() };

        internal static void Apply(GameObject prefab, Style style)
        {
            // A Null graphics device means a headless run, so materials and textures are left
            // untouched.
            if (prefab == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is not MeshRenderer && renderer is not SkinnedMeshRenderer) continue;
                // Unity's sharedMaterials getter returns a copy of the array, so edits only take
                // effect when the array is assigned back, and that happens only if at least one
                // slot changed.
                Material[] materials = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material replacement = MakeMaterial(materials[i], style);
                    // MakeMaterial hands back the same instance for null or already-marked
                    // materials, and in headless runs, so those slots are skipped.
                    if (replacement == materials[i]) continue;
                    materials[i] = replacement;
                    changed = true;
                }
                if (changed) renderer.sharedMaterials = materials;
            }
        }

        internal static void ApplyArmorMaterial(ItemDrop.ItemData.SharedData? shared, Style style)
        {
            if (shared == null || shared.m_armorMaterial == null) return;
            shared.m_armorMaterial = MakeMaterial(shared.m_armorMaterial, style);
        }

        private static Material MakeMaterial(Material source, Style style)
        {
            if (source == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return source;
            string marker = Suffix + style.ToString();
            // For Style.Helmet the marker is "_HE_Berserker_Helmet"; a material that already ends
            // with it is returned as is, so applying twice never stacks copies.
            if (source.name.EndsWith(marker, StringComparison.Ordinal)) return source;
            int index = (int)style;
            // The cache is keyed by the source material instance, so renderers that share a
            // material also share one painted copy.
            if (Materials[index].TryGetValue(source, out Material? cached)) return cached;

            Material material;
            try { material = Paint(source, style, marker); }
            catch (Exception ex)
            {
                HaldorExpansionPlugin.Log?.LogWarning($"[Berserker] Appearance fallback for {source.name}: {ex.Message}");
                // The fallback copy still gets the marker name and a flat dark tint, and it is
                // cached like a painted one, so a failing material is not retried.
                material = new Material(source) { name = source.name + marker };
                SetTint(material, new Color(0.2f, 0.055f, 0.07f, 1f));
            }
            Materials[index][source] = material;
            return material;
        }

        private static Material Paint(Material source, Style style, string suffix)
        {
            Material material = new(source) { name = source.name + suffix };
            bool paintedTexture = false;
            foreach (string property in new[] { "_MainTex", "_BaseMap", "_BaseColorMap" })
            {
                if (!source.HasProperty(property)) continue;
                Texture? texture = source.GetTexture(property);
                if (texture == null) continue;
                int index = (int)style;
                // The texture cache is kept for each style, so a texture used by several materials
                // is painted only once for that style.
                if (!Textures[index].TryGetValue(texture, out Texture2D? paintedTexture2D))
                {
                    paintedTexture2D = PaintTexture(texture, style, suffix);
                    Textures[index][texture] = paintedTexture2D;
                }
                material.SetTexture(property, paintedTexture2D);
                paintedTexture = true;
            }
            // Painted textures already carry the final colors, so the tint is reset to white;
            // without a texture, the dark crimson tint alone colors the material.
            SetTint(material, paintedTexture ? Color.white : new Color(0.2f, 0.055f, 0.07f, 1f));
            if (material.HasProperty("_EmissionColor"))
            {
                // Only the helmet gets a red glow; every other style has its emission set to
                // black.
                if (style == Style.Helmet)
                    material.SetColor("_EmissionColor", new Color(0.55f, 0.06f, 0.05f, 1f));
                else
                    material.SetColor("_EmissionColor", Color.black);
            }
            return material;
        }

        private static void SetTint(Material material, Color tint)
        {
            if (material.HasProperty("_Color")) material.SetColor("_Color", tint);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", tint);
        }

        /// <summary>
        /// Turns a UV position and the source brightness into a color. A coarse and a fine Perlin
        /// layer make a grain, the grain picks between dark metal and crimson, and the cloak uses
        /// lower frequencies and softer weights.
        /// </summary>
        private static Color PaintCrimsonSteel(float u, float v, float brightness, float seed, bool softCloak)
        {
            float macro = softCloak
                ? Mathf.PerlinNoise(u * 1.8f + 9.3f + seed, v * 2.2f + 4.8f)
                : Mathf.PerlinNoise(u * 5.2f + 9.3f + seed, v * 6.8f + 4.8f);
            float micro = softCloak
                ? Mathf.PerlinNoise(u * 3.4f + 2.1f, v * 4f + 8.7f + seed)
                : Mathf.PerlinNoise(u * 17.5f + 2.1f, v * 19.4f + 8.7f + seed);
            float grain = macro + (micro - 0.5f) * (softCloak ? 0.05f : 0.16f);
            float contrast = Mathf.SmoothStep(0f, 1f, softCloak
                ? Mathf.InverseLerp(0.32f, 0.68f, grain)
                : Mathf.InverseLerp(0.43f, 0.57f, grain));
            // This pulls cloak brightness toward 0.5, so an input of 1 becomes 0.7 and an input of
            // 0 becomes 0.3, which flattens the cloth.
            if (softCloak) brightness = Mathf.Lerp(0.5f, brightness, 0.4f);
            Color darkMetal = Color.Lerp(new Color(0.022f, 0.018f, 0.023f), new Color(0.12f, 0.06f, 0.072f), Mathf.Clamp01(brightness * 0.7f + micro * 0.3f));
            Color crimson = Color.Lerp(new Color(0.3f, 0.023f, 0.043f), new Color(0.73f, 0.08f, 0.115f), Mathf.Clamp01(0.22f + brightness * 0.47f + micro * 0.31f));
            // The glint is the brightest part of the fine noise: micro 0.59 gives nothing and 0.82
            // gives full strength, added at 15% on metal and 6.5% on the cloak.
            float glint = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.59f, 0.82f, micro));
            crimson = Color.Lerp(crimson, new Color(0.94f, 0.2f, 0.22f), glint * (softCloak ? 0.065f : 0.15f));
            return Color.Lerp(darkMetal, crimson, contrast);
        }

        private static Texture2D PaintTexture(Texture source, Style style, string suffix)
        {
            // The size is capped at 1024, so a 2048x512 source is painted at 1024x512.
            int width = Mathf.Min(source.width, 1024);
            int height = Mathf.Min(source.height, 1024);
            // Blitting into a temporary render texture lets ReadPixels pull the pixels back even
            // when the source texture itself cannot be read on the CPU.
            RenderTexture target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture previous = RenderTexture.active;
            Texture2D? result = null;
            try
            {
                Graphics.Blit(source, target);
                RenderTexture.active = target;
                result = new(width, height, TextureFormat.RGBA32, true, false) { name = source.name + suffix, wrapMode = source.wrapMode, filterMode = FilterMode.Bilinear };
                result.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                Color[] pixels = result.GetPixels();
                // The seed is offset by style, so each style gets a different noise pattern on the
                // same texture.
                float seed = (int)style * 3.71f;
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        int i = y * width + x;
                        Color color = pixels[i];
                        float luminance = color.r * 0.2126f + color.g * 0.7152f + color.b * 0.0722f;
                        float u = (float)x / width;
                        float v = (float)y / height;
                        Color painted = PaintCrimsonSteel(u, v, luminance, seed, style == Style.Cloak);
                        if (style == Style.Helmet)
                        {
                            // The crest mask picks red-heavy pixels: pure red (r 1, g 0) gives a
                            // value of 1 and reaches full strength, while neutral grey 0.6 gives
                            // 0.39 and is ignored.
                            float crest = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.52f, 0.82f, color.r - color.g * 0.35f));
                            crest *= Mathf.SmoothStep(0f, 1f, luminance + 0.12f);
                            Color ember = Color.Lerp(new Color(0.42f, 0.03f, 0.04f), new Color(0.95f, 0.08f, 0.06f), luminance);
                            painted = Color.Lerp(painted, ember, crest * 0.95f);
                        }
                        // The source alpha is kept, so cutouts and transparency still line up.
                        painted.a = color.a;
                        pixels[i] = painted;
                    }
                }
                result.SetPixels(pixels);
                // Apply(true, true) rebuilds the mipmaps and drops the CPU copy of the pixels, so
                // the result can no longer be read.
                result.Apply(true, true);
                return result;
            }
            catch
            {
                // A half-built texture is destroyed before the exception is rethrown to
                // MakeMaterial, which then falls back to the tint.
                if (result != null) UnityEngine.Object.Destroy(result);
                throw;
            }
            finally
            {
                // Restoring the previous active target and releasing the temporary also happens on
                // failure.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
            }
        }
    }
}
