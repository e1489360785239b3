/*
 * Turns a character's materials into tinted, alpha-blended ghost copies and drives how much they
 * show, along with an attached aura effect. CopyMaterials maps each original material to one
 * cached copy, carrying over the main texture and normal map. For materials with chest and legs
 * textures, it bakes skin and clothing into one composite texture, held in a static cache that
 * counts its users. Copies start fully transparent, and SetFade later sets their alpha and
 * emission each time it is called. Call AddAura before SetFade so a released aura can be rebuilt.
 * Dispose destroys the copies, returns clothing leases and disposes the aura.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HaldorExpansion.Features.HelOath
{
    internal sealed class HelOathGhostAppearance : IDisposable
    {
        /// <summary>
        /// Keyed by the original material, so the same original appearing twice, in one call or
        /// across calls, reuses one copy. Dispose destroys every copy held here.
        /// </summary>
        private readonly Dictionary<Material, Material> copies = new Dictionary<Material, Material>();
        /// <summary>
        /// Static, so instances with identical texture sets share one baked texture. An entry is
        /// removed and destroyed once its user count drops to zero.
        /// </summary>
        private static readonly Dictionary<ClothingKey, ClothingEntry> clothingCache = new Dictionary<ClothingKey, ClothingEntry>();
        /// <summary>
        /// Gets one element per acquisition, so an entry can appear several times. ReleaseClothing
        /// decrements once per occurrence, which keeps the shared count balanced.
        /// </summary>
        private readonly List<ClothingEntry> clothingLeases = new List<ClothingEntry>();
        private HelOathGhostAura aura = new HelOathGhostAura();
        /// <summary>
        /// Kept so SetFade can rebuild a released aura under the same parent and owner.
        /// </summary>
        private Transform auraParent, auraOwner;
        /// <summary>
        /// Returns an array of the same length, leaving null slots where an original is null.
        /// Throws InvalidOperationException when none of the candidate shaders is found and
        /// supported.
        /// </summary>
        internal Material[] CopyMaterials(Material[] originals)
        {
            Material[] values = new Material[originals.Length];
            for (int i = 0; i < values.Length; i++)
            {
                Material original = originals[i];
                if (original == null) continue;
                if (!copies.TryGetValue(original, out Material copy))
                {
                    // Each fallback is tried only if the previous shader is missing or unsupported
                    // on this platform.
                    Shader shader = SupportedShader("Standard") ?? SupportedShader("Legacy Shaders/Transparent/Diffuse") ?? SupportedShader("Sprites/Default");
                    if (shader == null) throw new InvalidOperationException("No supported transparent ghost shader.");
                    copy = new Material(shader) { name = "HE_Ghost_" + original.name };
                    copies.Add(original, copy);
                    // Skin materials without _MainTex fall back to _SkinTex as the source of the
                    // copy's main texture.
                    string texture = original.HasProperty("_MainTex") ? "_MainTex" : original.HasProperty("_SkinTex") ? "_SkinTex" : null;
                    if (texture != null && copy.HasProperty("_MainTex"))
                    {
                        copy.mainTexture = original.GetTexture(texture);
                        copy.mainTextureScale = original.GetTextureScale(texture);
                        copy.mainTextureOffset = original.GetTextureOffset(texture);
                    }
                    if (original.HasProperty("_BumpMap") && copy.HasProperty("_BumpMap"))
                    {
                        Texture normal = original.GetTexture("_BumpMap");
                        if (normal != null) { copy.SetTexture("_BumpMap", normal); copy.EnableKeyword("_NORMALMAP"); }
                    }
                    // Overrides the main texture assigned above with the baked composite. The bake
                    // covers the whole texture, so scale and offset are reset to identity.
                    if (original.HasProperty("_ChestTex") && original.HasProperty("_LegsTex"))
                    {
                        copy.mainTexture = AcquireClothedBody(original);
                        copy.mainTextureScale = Vector2.one; copy.mainTextureOffset = Vector2.zero;
                    }
                    // Switches the copy to alpha-blended rendering without depth writes, with
                    // cutout and premultiplied-alpha keywords off, so the body can fade.
                    if (copy.HasProperty("_Mode")) copy.SetFloat("_Mode", 2f);
                    if (copy.HasProperty("_SrcBlend")) copy.SetInt("_SrcBlend", 5);
                    if (copy.HasProperty("_DstBlend")) copy.SetInt("_DstBlend", 10);
                    if (copy.HasProperty("_ZWrite")) copy.SetInt("_ZWrite", 0);
                    if (copy.HasProperty("_Metallic")) copy.SetFloat("_Metallic", 0f);
                    if (copy.HasProperty("_Glossiness")) copy.SetFloat("_Glossiness", 0.12f);
                    copy.DisableKeyword("_ALPHATEST_ON"); copy.DisableKeyword("_ALPHAPREMULTIPLY_ON"); copy.EnableKeyword("_ALPHABLEND_ON");
                    copy.SetOverrideTag("RenderType", "Transparent"); copy.renderQueue = 3000;
                    if (copy.HasProperty("_EmissionColor"))
                    {
                        copy.EnableKeyword("_EMISSION");
                        copy.SetColor("_EmissionColor", HelOathGhostVisualSettings.BodyEmission);
                    }
                    if (copy.HasProperty("_Color"))
                    {
                        // Alpha starts at zero, so the copy stays invisible until SetFade raises
                        // it.
                        Color tint = HelOathGhostVisualSettings.BodyTint; tint.a = 0f;
                        copy.SetColor("_Color", tint);
                    }
                }
                values[i] = copy;
            }
            return values;
        }

        // Creates one shared opaque skin+clothing composite per character
        // texture set and uses it as the main texture of the transparent copy.
        private Texture2D AcquireClothedBody(Material source)
        {
            // Two materials sharing the same skin, chest and legs texture objects, skin color and
            // clamped size give equal keys, so only the first one triggers a bake.
            ClothingKey key = new ClothingKey(source);
            if (!clothingCache.TryGetValue(key, out ClothingEntry entry))
            {
                entry = new ClothingEntry { Key = key, Texture = BakeClothedBody(source) };
                clothingCache.Add(key, entry);
            }
            entry.Users++;
            clothingLeases.Add(entry);
            return entry.Texture;
        }

        private void ReleaseClothing()
        {
            foreach (ClothingEntry entry in clothingLeases)
            {
                if (--entry.Users == 0)
                {
                    clothingCache.Remove(entry.Key);
                    if (entry.Texture != null) UnityEngine.Object.Destroy(entry.Texture);
                }
            }
            clothingLeases.Clear();
        }

        private Texture2D BakeClothedBody(Material source)
        {
            Texture skin = source.HasProperty("_MainTex") ? source.GetTexture("_MainTex") : null;
            // Size is the skin size clamped to 32..1024, so 2048 becomes 1024 and 16 becomes 32.
            // With no skin texture it is 256×256.
            int width = skin != null ? Mathf.Clamp(skin.width, 32, 1024) : 256;
            int height = skin != null ? Mathf.Clamp(skin.height, 32, 1024) : 256;
            Color[] output = ReadPixels(skin, width, height);
            Color skinColor = source.HasProperty("_SkinColor") ? source.GetColor("_SkinColor") : Color.white;
            // Multiplies the skin by the skin color and forces full opacity, so the composite is
            // opaque before any clothing is laid over it.
            for (int i = 0; i < output.Length; i++) { Color c = output[i]; c.r *= skinColor.r; c.g *= skinColor.g; c.b *= skinColor.b; c.a = 1f; output[i] = c; }
            foreach (string propertyName in new[] { "_ChestTex", "_LegsTex" })
            {
                Texture overlay = source.GetTexture(propertyName);
                if (overlay == null) continue;
                Color[] overlayPixels = ReadPixels(overlay, width, height);
                for (int i = 0; i < output.Length; i++)
                {
                    // Alpha-over blend: overlay alpha 0 keeps the pixel underneath and alpha 1
                    // replaces it. Legs are applied after chest, so they win where both are
                    // opaque.
                    Color c = Color.Lerp(output[i], overlayPixels[i], overlayPixels[i].a);
                    c.a = 1f;
                    output[i] = c;
                }
            }
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, true, false) { name = "HE_GhostClothing", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Repeat };
            // If upload fails, the half-built texture is destroyed before the exception
            // propagates, so nothing leaks.
            try { texture.SetPixels(output); texture.Apply(true, true); return texture; }
            catch { UnityEngine.Object.Destroy(texture); throw; }
        }

        private static Color[] ReadPixels(Texture texture, int width, int height)
        {
            // A missing texture reads as solid white, the neutral value for the skin-color
            // multiply.
            if (texture == null) { Color[] white = new Color[width * height]; for (int i = 0; i < white.Length; i++) white[i] = Color.white; return white; }
            // Blitting into a temporary target resamples the texture to the requested size and
            // makes it readable. The finally block restores the previously active target and frees
            // both temporaries, even on failure.
            RenderTexture temporary = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture previous = RenderTexture.active; Texture2D readable = null;
            try { Graphics.Blit(texture, temporary); RenderTexture.active = temporary; readable = new Texture2D(width, height, TextureFormat.RGBA32, false, false); readable.ReadPixels(new Rect(0, 0, width, height), 0, 0); readable.Apply(false, false); return readable.GetPixels(); }
            finally { RenderTexture.active = previous; RenderTexture.ReleaseTemporary(temporary); if (readable != null) UnityEngine.Object.Destroy(readable); }
        }

        /// <summary>
        /// Returns null both when the shader is not found and when the GPU does not support it,
        /// which lets callers chain fallbacks with ??.
        /// </summary>
        private static Shader SupportedShader(string name) { Shader shader = Shader.Find(name); return shader != null && shader.isSupported ? shader : null; }
        internal void AddAura(Transform root, Transform owner) { auraParent = root; auraOwner = owner; aura.Initialize(root, owner); }
        internal void StartEffects() { aura.Start(); }
        internal void PlaySoulSwapAura() { aura.FlashSwap(0.2f, 1.05f); }
        /// <summary>
        /// Textures compare by reference, while skin color and size compare by value. GetHashCode
        /// combines the same six fields with a factor of 31, matching Equals.
        /// </summary>
        private struct ClothingKey : IEquatable<ClothingKey>
        {
            private readonly Texture skin;
            private readonly Texture chest;
            private readonly Texture legs;
            private readonly Color skinColor;
            private readonly int width;
            private readonly int height;

            internal ClothingKey(Material source)
            {
                skin = source.HasProperty("_MainTex") ? source.GetTexture("_MainTex") : null;
                chest = source.GetTexture("_ChestTex");
                legs = source.GetTexture("_LegsTex");
                skinColor = source.HasProperty("_SkinColor") ? source.GetColor("_SkinColor") : Color.white;
                width = skin != null ? Mathf.Clamp(skin.width, 32, 1024) : 256;
                height = skin != null ? Mathf.Clamp(skin.height, 32, 1024) : 256;
            }
            public bool Equals(ClothingKey other)
            {
                return ReferenceEquals(skin, other.skin) && ReferenceEquals(chest, other.chest) && ReferenceEquals(legs, other.legs) && skinColor.Equals(other.skinColor) && width == other.width && height == other.height;
            }
            public override bool Equals(object obj) { return obj is ClothingKey && Equals((ClothingKey)obj); }
            public override int GetHashCode() { return ((((((skin == null ? 0 : skin.GetHashCode()) * 31 + (chest == null ? 0 : chest.GetHashCode())) * 31 + (legs == null ? 0 : legs.GetHashCode())) * 31 + skinColor.GetHashCode()) * 31 + width) * 31 + height); }
        }
        private sealed class ClothingEntry { internal ClothingKey Key; internal Texture2D Texture; internal int Users; }
        /// <summary>
        /// Amount is clamped to 0..1. Pulse is 1 − move + move·sin(time·speed + 2·index), so with
        /// move 0.025 it stays between 0.95 and 1.0. Each index shifts the phase by 2 radians. At
        /// amount 1 and a sine of 0, alpha is 0.36 × 0.975 ≈ 0.351. A negative auraAmount means the
        /// aura follows amount.
        /// </summary>
        internal void SetFade(float amount, float time, int index, bool ending, float auraAmount = -1f)
        {
            amount = Mathf.Clamp01(amount);
            float move = Mathf.Clamp(HelOathGhostVisualSettings.BodyPulseAmount, 0f, 0.5f);
            float pulse = 1f - move + move * Mathf.Sin(time * HelOathGhostVisualSettings.BodyPulseSpeed + index * 2f);
            foreach (Material material in copies.Values)
            {
                if (material.HasProperty("_Color")) { Color color = HelOathGhostVisualSettings.BodyTint; color.a = Mathf.Clamp01(HelOathGhostVisualSettings.BodyOpacity) * amount * pulse; material.SetColor("_Color", color); }
                if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", HelOathGhostVisualSettings.BodyEmission * amount);
            }
            // A released aura is replaced with a fresh one, built from the stored parent and
            // owner, but only while not ending.
            if (!ending && aura.Released)
            {
                aura = new HelOathGhostAura(); aura.Initialize(auraParent, auraOwner); aura.Start();
            }
            aura.SetFade(auraAmount < 0f ? amount : auraAmount, ending);
        }
        public void Dispose()
        {
            // Copies are destroyed before the clothing leases are returned, then the aura is
            // disposed.
            foreach (Material copy in copies.Values) if (copy != null) UnityEngine.Object.Destroy(copy);
            copies.Clear(); ReleaseClothing(); aura.Dispose();
        }
    }
}
