// Plain stand-in of the Unity engine for this project: rendering, particles, lights, audio,
// animation, physics and asset bundles. They hold what they are given and draw or play nothing;
// textures keep real pixels; physics queries find the capsule colliders.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        public bool isSupported => true;
        public int renderQueue { get; set; } = 2000;
        /// <summary>
        /// Any name gives a new shader in this stub, while Unity returns null for a shader it
        /// cannot find; isSupported is also always true here.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name) { if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = Ids.Count + 1; return id; }
        internal static string NameOf(int id) => Ids.FirstOrDefault(p => p.Value == id).Key;
        /// <summary>
        /// Global shader values are dropped in this stub, while Unity stores them for every shader
        /// to read.
        /// </summary>
        public static void SetGlobalFloat(string name, float value) { }
        public static void SetGlobalColor(string name, Color value) { }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var p in source.properties) properties[p.Key] = p.Value;
            foreach (var k in source.keywords) keywords.Add(k);
        }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public string[] shaderKeywords { get => keywords.ToArray(); set { keywords.Clear(); foreach (var k in value) keywords.Add(k); } }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => properties["_MainTex_ST.scale"] = value; }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => properties["_MainTex_ST.offset"] = value; }
        public Vector2 GetTextureScale(string name) => Get(name + "_ST.scale", Vector2.one);
        public Vector2 GetTextureOffset(string name) => Get(name + "_ST.offset", Vector2.zero);
        public bool enableInstancing { get; set; }
        /// <summary>
        /// In this stub a property exists only if it was set or is one of these three names, while
        /// Unity answers from the shader's declared properties.
        /// </summary>
        public bool HasProperty(string name) => properties.ContainsKey(name) || name == "_Color" || name == "_MainTex" || name == "_EmissionColor";
        public bool HasProperty(int id) => HasProperty(Shader.NameOf(id) ?? "");
        private T Get<T>(string name, T fallback) => properties.TryGetValue(name, out var v) && v is T t ? t : fallback;
        public Color GetColor(string name) => Get(name, Color.white);
        public Color GetColor(int id) => GetColor(Shader.NameOf(id) ?? "");
        public void SetColor(string name, Color value) => properties[name] = value;
        /// <summary>
        /// An id not made by PropertyToID is stored here under its digits, and the id getters look
        /// up an empty name instead, so they never read that value back; in Unity any id works both
        /// ways.
        /// </summary>
        public void SetColor(int id, Color value) => SetColor(Shader.NameOf(id) ?? id.ToString(), value);
        public float GetFloat(string name) => Get(name, 0f);
        public float GetFloat(int id) => GetFloat(Shader.NameOf(id) ?? "");
        public void SetFloat(string name, float value) => properties[name] = value;
        public void SetFloat(int id, float value) => SetFloat(Shader.NameOf(id) ?? id.ToString(), value);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public Vector4 GetVector(string name) => Get(name, Vector4.zero);
        public void SetVector(string name, Vector4 value) => properties[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public Texture GetTexture(int id) => GetTexture(Shader.NameOf(id) ?? "");
        public void SetTexture(string name, Texture value) => properties[name] = value;
        public void SetTexture(int id, Texture value) => SetTexture(Shader.NameOf(id) ?? id.ToString(), value);
        public string[] GetTexturePropertyNames() => properties.Where(p => p.Value is Texture).Select(p => p.Key).ToArray();
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        /// <summary>
        /// Override tags are ignored in this stub, while Unity stores them on the material.
        /// </summary>
        public void SetOverrideTag(string tag, string value) { }
        public void CopyPropertiesFromMaterial(Material m) { foreach (var p in m.properties) properties[p.Key] = p.Value; }
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetColor(string name, Color value) => values[name] = value;
        /// <summary>
        /// Values set by id are keyed by the id's digits, and renderers in this stub ignore
        /// property blocks, while Unity applies a block's values when drawing that renderer.
        /// </summary>
        public void SetColor(int id, Color value) => values[id.ToString()] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetFloat(int id, float value) => values[id.ToString()] = value;
        public void Clear() => values.Clear();
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; format = textureFormat; pixels = new Color[Math.Max(0, width * height)];
        }
        public TextureFormat format { get; private set; }
        public bool isReadable => true;
        public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4); t.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); return t; } }
        public static Texture2D blackTexture => new Texture2D(4, 4);
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public Color32[] GetPixels32() => pixels.Select(c => (Color32)c).ToArray();
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        public void SetPixels32(Color32[] colors) => pixels = colors.Select(c => (Color)c).ToArray();
        /// <summary>
        /// This stub always clamps out-of-range coordinates, while Unity clamps or repeats them
        /// according to wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        /// <summary>
        /// This stub returns the nearest pixel, with no filtering and no wrapping, while Unity
        /// blends the four pixels around the point.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(u * width), (int)(v * height));
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Reinitialize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; return true; }
        /// <summary>
        /// This stub always reads from the corner of the active render texture and ignores the
        /// rectangle's x and y, while Unity reads the area at that position.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active?.pixels;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, from != null && y * RenderTexture.active.width + x < from.Length ? from[y * RenderTexture.active.width + x] : Color.clear);
        }
        /// <summary>
        /// Nothing is decoded in this stub: any non-empty data keeps the current size (at least
        /// 1x1), blanks the pixels and returns true, while Unity decodes PNG or JPG data, resizes
        /// the texture and returns false for data it cannot read.
        /// </summary>
        public bool LoadImage(byte[] data) { if (data == null || data.Length == 0) return false; width = Math.Max(width, 1); height = Math.Max(height, 1); pixels = new Color[width * height]; return true; }
        internal Color[] RawPixels => pixels;
    }

    public class RenderTexture : Texture
    {
        internal Color[] pixels;
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { }
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { }
        public bool Create() => true;
        public void Release() { }
    }

    public static class Graphics
    {
        /// <summary>Copies the source pixels, scaled by nearest sampling, into the target.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null) return;
            var from = source as Texture2D;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = from != null && from.width > 0 && from.height > 0 ? from.GetPixel(x * from.width / dest.width, y * from.height / dest.height) : Color.clear;
        }
        /// <summary>
        /// The material is ignored in this stub, so the copy is plain, while Unity renders the
        /// source through the material's shader.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
    }

    /// <summary>A full-rect sprite: pivot in pixels, one quad as mesh (vertices in units around the pivot, uv in the texture).</summary>
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        /// <summary>
        /// The box is always centred on the origin in this stub, while Unity offsets a sprite's
        /// bounds from its pivot.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
        private Vector2[] Corners => new[] { new Vector2(0f, 0f), new Vector2(rect.width, 0f), new Vector2(rect.width, rect.height), new Vector2(0f, rect.height) };
        public Vector2[] vertices => Corners.Select(c => (c - pivot) / pixelsPerUnit).ToArray();
        public Vector2[] uv => Corners.Select(c => texture == null || texture.width == 0 || texture.height == 0 ? Vector2.zero : new Vector2((rect.x + c.x) / texture.width, (rect.y + c.y) / texture.height)).ToArray();
        public ushort[] triangles => new ushort[] { 0, 3, 2, 2, 1, 0 };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture?.name ?? "" };
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public Bounds bounds { get; set; }
        public int vertexCount => vertices.Length;
        public int blendShapeCount => 0;
        public int subMeshCount { get; set; } = 1;
        public bool isReadable => true;
        public void MarkDynamic() { }
        /// <summary>
        /// Normals, uv and colors survive Clear in this stub, while Unity clears all vertex data.
        /// </summary>
        public void Clear() { vertices = new Vector3[0]; triangles = new int[0]; }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        /// <summary>
        /// The submesh index is ignored here, and SetUVs ignores its channel too, so every call
        /// replaces the one array; Unity keeps separate submeshes and uv channels.
        /// </summary>
        public void SetTriangles(int[] t, int submesh) => triangles = t;
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void SetColors(List<Color> c) => colors = c.ToArray();
        public void SetUVs(int channel, List<Vector2> u) => uv = u.ToArray();
        /// <summary>
        /// Normals are not computed in this stub and stay as they were set.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateTangents() { }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero); foreach (var v in vertices) b.Encapsulate(v); bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// This getter returns the shared mesh itself, while Unity gives the renderer its own copy
        /// on first access.
        /// </summary>
        public Mesh mesh { get => sharedMesh ?? (sharedMesh = new Mesh()); set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        private Material[] shared = new Material[0];
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Visibility here depends only on the enabled flag and the object being active, while
        /// Unity reports whether any camera sees the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        /// <summary>
        /// A fixed unit box at the object's position stands in for the bounds that Unity computes
        /// from the mesh.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
        public Bounds localBounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set => shared = (Material[])(value ?? new Material[0]).Clone(); }
        public Material sharedMaterial { get => shared.Length > 0 ? shared[0] : null; set { if (shared.Length == 0) shared = new Material[1]; shared[0] = value; } }
        /// <summary>
        /// These return the shared materials themselves, while Unity makes copies for this
        /// renderer, so a change here reaches every renderer that shares the material.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public void SetPropertyBlock(MaterialPropertyBlock block) { }
        public void GetPropertyBlock(MaterialPropertyBlock block) { }
    }
    public class MeshRenderer : Renderer { }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> blendWeights = new Dictionary<int, float>();
        public Mesh sharedMesh { get; set; } public Transform[] bones { get; set; } = new Transform[0]; public Transform rootBone { get; set; } public bool updateWhenOffscreen { get; set; } public SkinQuality quality { get; set; }
        public float GetBlendShapeWeight(int index) => blendWeights.TryGetValue(index, out var w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) => blendWeights[index] = value;
    }
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        public Vector3 GetPosition(int index) => positions[index];
        public void SetPositions(Vector3[] values) { positions = (Vector3[])values.Clone(); }
        public int GetPositions(Vector3[] values) { Array.Copy(positions, values, Math.Min(values.Length, positions.Length)); return positions.Length; }
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
    }
    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f; public float startWidth { get; set; } = 1f; public float endWidth { get; set; } = 1f; public bool emitting { get; set; } = true; public Gradient colorGradient { get; set; } = new Gradient(); public void Clear() { }
        public float minVertexDistance { get; set; } = 0.1f; public Color startColor { get; set; } = Color.white; public Color endColor { get; set; } = Color.white;
    }
    public struct LOD { public float screenRelativeTransitionHeight; public Renderer[] renderers; public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; } }
    public class LODGroup : Component { private LOD[] lods = new LOD[0]; public LOD[] GetLODs() => (LOD[])lods.Clone(); public void SetLODs(LOD[] value) => lods = (LOD[])value.Clone(); }

    public struct Keyframe { public float time, value; public Keyframe(float time, float value) { this.time = time; this.value = value; } }
    public class AnimationCurve
    {
        public Keyframe[] keys { get; set; } = new Keyframe[0];
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));
        public static AnimationCurve EaseInOut(float t0, float v0, float t1, float v1) => Linear(t0, v0, t1, v1);
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f; if (time <= keys[0].time) return keys[0].value;
            // Keys are joined by straight lines here, so curve tangents do nothing and EaseInOut
            // equals Linear; Unity interpolates smoothly with tangents.
            for (int i = 1; i < keys.Length; i++) if (time <= keys[i].time) return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, time));
            return keys[keys.Length - 1].value;
        }
        /// <summary>
        /// A key at a time that is already used is added again here, while Unity leaves the curve
        /// unchanged and returns -1.
        /// </summary>
        public int AddKey(float time, float value) { keys = keys.Concat(new[] { new Keyframe(time, value) }).OrderBy(k => k.time).ToArray(); return Array.FindIndex(keys, k => k.time == time); }
    }
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; set; } = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        /// <summary>
        /// The colour of the nearest key is returned here, with no blending between keys and no use
        /// of alpha keys; Unity interpolates both.
        /// </summary>
        public Color Evaluate(float time) => colorKeys.Length == 0 ? Color.white : colorKeys.OrderBy(k => Mathf.Abs(k.time - time)).First().color;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemNoiseQuality { Low, Medium, High }
    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront, Depth }
    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } public float lengthScale { get; set; } = 2f; public float velocityScale { get; set; } public Mesh mesh { get; set; } public float maxParticleSize { get; set; } = 0.5f;
        public float cameraVelocityScale { get; set; } public float sortingFudge { get; set; } public ParticleSystemSortMode sortMode { get; set; }
    }
    public class ParticleSystemForceField : Behaviour { }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode; public float constant, constantMin, constantMax, curveMultiplier; public AnimationCurve curve;
            public MinMaxCurve(float constant) : this() { this.constant = constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; constant = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            public float Evaluate(float time) => mode == ParticleSystemCurveMode.Curve && curve != null ? curve.Evaluate(time) * curveMultiplier : constant;
        }
        public struct MinMaxGradient
        {
            public Color color, colorMin, colorMax; public Gradient gradient;
            public MinMaxGradient(Color color) : this() { this.color = colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { colorMin = min; colorMax = max; color = max; }
            public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
        public struct Burst { public float time; public short count; public Burst(float time, short count) { this.time = time; this.count = count; } }
        public class MainModule
        {
            public float duration { get; set; } = 5f; public bool loop { get; set; } = true; public bool playOnAwake { get; set; } = true;
            public MinMaxCurve startLifetime { get; set; } = 5f; public MinMaxCurve startSpeed { get; set; } = 5f; public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxCurve startRotation { get; set; } public MinMaxCurve startDelay { get; set; } public MinMaxCurve gravityModifier { get; set; }
            public MinMaxGradient startColor { get; set; } = Color.white; public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public ParticleSystemScalingMode scalingMode { get; set; } public int maxParticles { get; set; } = 1000; public float simulationSpeed { get; set; } = 1f;
            public ParticleSystemCullingMode cullingMode { get; set; } public bool prewarm { get; set; } public bool startSize3D { get; set; }
            public MinMaxCurve startSizeX { get; set; } = 1f; public MinMaxCurve startSizeY { get; set; } = 1f; public MinMaxCurve startSizeZ { get; set; } = 1f;
        }
        public class EmissionModule
        {
            private Burst[] bursts = new Burst[0];
            public bool enabled { get; set; } = true; public MinMaxCurve rateOverTime { get; set; } = 10f; public MinMaxCurve rateOverDistance { get; set; }
            /// <summary>
            /// Setting the multiplier replaces the whole rate with that constant in this stub,
            /// while Unity scales the rate curve.
            /// </summary>
            public float rateOverTimeMultiplier { get => rateOverTime.constant; set => rateOverTime = value; }
            public int burstCount { get => bursts.Length; set => Array.Resize(ref bursts, value); }
            public void SetBursts(Burst[] values) => bursts = (Burst[])values.Clone();
            public void SetBurst(int index, Burst burst) => bursts[index] = burst;
        }
        public class ShapeModule
        {
            public bool enabled { get; set; } = true; public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float radius { get; set; } = 1f; public float angle { get; set; } = 25f; public float arc { get; set; } = 360f; public float radiusThickness { get; set; } = 1f;
            public Vector3 scale { get; set; } = Vector3.one; public Vector3 position { get; set; } public Vector3 rotation { get; set; } public float length { get; set; } = 5f;
        }
        public class ToggleModule { public bool enabled { get; set; } }
        public class ColorOverLifetimeModule : ToggleModule { public MinMaxGradient color { get; set; } }
        public class SizeOverLifetimeModule : ToggleModule { public MinMaxCurve size { get; set; } public bool separateAxes { get; set; } public MinMaxCurve x { get; set; } public MinMaxCurve y { get; set; } public MinMaxCurve z { get; set; } }
        public class VelocityOverLifetimeModule : ToggleModule { public MinMaxCurve x { get; set; } public MinMaxCurve y { get; set; } public MinMaxCurve z { get; set; } public ParticleSystemSimulationSpace space { get; set; } public MinMaxCurve radial { get; set; } public MinMaxCurve orbitalY { get; set; } }
        public class NoiseModule : ToggleModule
        {
            public MinMaxCurve strength { get; set; } public float frequency { get; set; } public MinMaxCurve scrollSpeed { get; set; } public int octaveCount { get; set; } = 1; public ParticleSystemNoiseQuality quality { get; set; } = ParticleSystemNoiseQuality.High;
            public bool damping { get; set; } = true; public bool separateAxes { get; set; } public MinMaxCurve strengthX { get; set; } public MinMaxCurve strengthY { get; set; } public MinMaxCurve strengthZ { get; set; }
        }
        public class CollisionModule : ToggleModule { }
        public class ForceOverLifetimeModule : ToggleModule { public MinMaxCurve x { get; set; } public MinMaxCurve y { get; set; } public MinMaxCurve z { get; set; } public ParticleSystemSimulationSpace space { get; set; } }
        public class LimitVelocityOverLifetimeModule : ToggleModule { public MinMaxCurve limit { get; set; } public float dampen { get; set; } }
        public class RotationOverLifetimeModule : ToggleModule { public MinMaxCurve z { get; set; } }
        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public NoiseModule noise { get; } = new NoiseModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; } = new RotationOverLifetimeModule();
        public CollisionModule collision { get; } = new CollisionModule();
        public ForceOverLifetimeModule forceOverLifetime { get; } = new ForceOverLifetimeModule();
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get; } = new LimitVelocityOverLifetimeModule();
        public bool isPlaying { get; private set; }
        public bool isEmitting => isPlaying;
        public bool isStopped => !isPlaying;
        public int particleCount { get; private set; }
        public void Play() => Play(true);
        public void Play(bool withChildren) => isPlaying = true;
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { isPlaying = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0; }
        public void Clear() => particleCount = 0;
        public void Clear(bool withChildren) => particleCount = 0;
        /// <summary>
        /// No particles are simulated in this stub: the count only grows, is never capped by
        /// maxParticles and never drops as particles age; only Clear and a stop with clearing reset
        /// it.
        /// </summary>
        public void Emit(int count) => particleCount += count;
        public void Simulate(float t) { }
        public bool IsAlive() => isPlaying || particleCount > 0;
        public bool IsAlive(bool withChildren) => IsAlive();
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float bounceIntensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public sealed class AudioClip : Object
    {
        private float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] values, int offsetSamples) { Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels)); return true; }
        public bool GetData(float[] values, int offsetSamples) { Array.Copy(data, offsetSamples * channels, values, 0, Math.Min(values.Length, data.Length - offsetSamples * channels)); return true; }
    }
    /// <summary>
    /// The clock here is unscaled game time, while Unity uses the audio system's own clock.
    /// </summary>
    public static class AudioSettings { public static double dspTime => Time.unscaledTime; }
    public sealed class AudioListener : Behaviour { public static float volume { get; set; } = 1f; }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float time { get; set; }
        public int priority { get; set; } = 128;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool isPlaying { get; private set; }
        public int timeSamples { get; set; }
        /// <summary>
        /// Playback never ends on its own in this stub, and the delayed and scheduled variants
        /// start at once; one-shot and clip-at-point calls do nothing.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void PlayScheduled(double time) => Play();
        public void PlayDelayed(float delay) => Play();
        public void Stop() => isPlaying = false;
        public void Pause() => isPlaying = false;
        public void PlayOneShot(AudioClip c) { }
        public void PlayOneShot(AudioClip c, float volumeScale) { }
        public static void PlayClipAtPoint(AudioClip c, Vector3 position) { }
        public static void PlayClipAtPoint(AudioClip c, Vector3 position, float volume) { }
    }

    public class RuntimeAnimatorController : Object { public AnimationClip[] animationClips { get; set; } = new AnimationClip[0]; }
    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly Dictionary<string, AnimationClip> overrides = new Dictionary<string, AnimationClip>();
        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; animationClips = controller?.animationClips ?? new AnimationClip[0]; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimationClip this[string name] { get => overrides.TryGetValue(name, out var c) ? c : null; set => overrides[name] = value; }
        public AnimationClip this[AnimationClip clip] { get => this[clip.name]; set => this[clip.name] = value; }
        public int overridesCount => overrides.Count;
        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> list) { list.Clear(); foreach (var c in animationClips) list.Add(new KeyValuePair<AnimationClip, AnimationClip>(c, this[c.name])); }
        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> list) { foreach (var p in list) if (p.Key != null) overrides[p.Key.name] = p.Value; }
    }
    public class AnimationClip : Object { public float length { get; set; } = 1f; public float frameRate { get; set; } = 30f; public bool legacy { get; set; } }
    public struct AnimatorStateInfo { public int fullPathHash, shortNameHash, tagHash; public float normalizedTime, length, speed; public bool IsName(string name) => fullPathHash == Animator.StringToHash(name) || shortNameHash == Animator.StringToHash(name); public bool IsTag(string tag) => tagHash == Animator.StringToHash(tag); }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public struct AnimatorClipInfo { public AnimationClip clip { get; set; } public float weight { get; set; } }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public class AnimatorControllerParameter { public string name { get; set; } = ""; public int nameHash => Animator.StringToHash(name); public AnimatorControllerParameterType type { get; set; } public float defaultFloat { get; set; } public int defaultInt { get; set; } public bool defaultBool { get; set; } }
    public class Avatar : Object { }
    public class Animator : Behaviour
    {
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        private readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        private readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        private readonly HashSet<int> triggers = new HashSet<int>();
        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public int layerCount => 1;
        public bool keepAnimatorStateOnDisable { get; set; }
        public Avatar avatar { get; set; }
        public bool fireEvents { get; set; } = true;
        public bool logWarnings { get; set; } = true;
        /// <summary>The controller's parameters; the stand-in's controllers hold none unless given.</summary>
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
        /// <summary>
        /// The hash values differ from Unity's, so a hash computed by Unity will not match one made
        /// here.
        /// </summary>
        public static int StringToHash(string name) { unchecked { int h = 23; foreach (var c in name ?? "") h = h * 31 + c; return h; } }
        public void SetFloat(string name, float value) => floats[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => floats[id] = value;
        public void SetFloat(int id, float value, float dampTime, float deltaTime) => floats[id] = dampTime > 0f ? Mathf.Lerp(GetFloat(id), value, deltaTime / dampTime) : value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetInteger(string name, int value) => ints[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => ints[id] = value;
        public int GetInteger(string name) => ints.TryGetValue(StringToHash(name), out var v) ? v : 0;
        public int GetInteger(int id) => ints.TryGetValue(id, out var v) ? v : 0;
        public void SetBool(string name, bool value) => bools[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => bools[id] = value;
        public bool GetBool(string name) => bools.TryGetValue(StringToHash(name), out var v) && v;
        public bool GetBool(int id) => bools.TryGetValue(id, out var v) && v;
        /// <summary>
        /// No state machine consumes triggers in this stub, so a trigger stays set until
        /// ResetTrigger, while Unity clears one when a transition uses it.
        /// </summary>
        public void SetTrigger(string name) => triggers.Add(StringToHash(name));
        public void SetTrigger(int id) => triggers.Add(id);
        public void ResetTrigger(string name) => triggers.Remove(StringToHash(name));
        public void ResetTrigger(int id) => triggers.Remove(id);
        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) { }
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f) { }
        public void CrossFade(string stateName, float duration, int layer = -1, float normalizedTime = 0f) { }
        public void CrossFadeInFixedTime(string stateName, float duration, int layer = -1, float fixedTime = 0f) { }
        public void CrossFadeInFixedTime(int hash, float duration, int layer = -1, float fixedTime = 0f) { }
        public void Update(float deltaTime) { }
        public void Rebind() { }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public bool IsInTransition(int layerIndex) => false;
        // No state machine plays in the stand-in: no states, no clips playing.
        public bool HasState(int layerIndex, int stateID) => false;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];
        public void GetCurrentAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips) => clips.Clear();
        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];
        public void GetNextAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips) => clips.Clear();
        public float GetLayerWeight(int layerIndex) => 1f;
        public void SetLayerWeight(int layerIndex, float weight) { }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>
        /// This stub returns the collider's position, while Unity returns the nearest point on its
        /// surface.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position) => transform.position;
    }
    public class CapsuleCollider : Collider { public float radius { get; set; } = 0.5f; public float height { get; set; } = 2f; public Vector3 center { get; set; } }
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// The move happens at once in this stub, while Unity applies it at the next physics step;
        /// no forces or gravity are simulated.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        public void WakeUp() { }
        public void Sleep() { }
    }
    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }
    /// <summary>Queries find the capsule colliders (the only shaped colliders here) on the masked layers: a ray or sphere swept along a direction meets them nearest first.</summary>
    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        private const int DefaultMask = -5;
        private static RaycastHit[] Sweep(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var dir = direction.normalized; var hits = new List<RaycastHit>();
            foreach (var c in Object.FindObjectsOfType<CapsuleCollider>())
            {
                if (!c.enabled || (layerMask & 1 << c.gameObject.layer) == 0 || c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                Vector3 mid = c.transform.position + c.transform.rotation * c.center, half = c.transform.rotation * Vector3.up * Mathf.Max(0f, c.height / 2f - c.radius);
                Vector3 Axis(float t) => mid + half * Mathf.Clamp(Vector3.Dot(origin + dir * t - mid, half) / Mathf.Max(half.sqrMagnitude, 1e-6f), -1f, 1f);
                float Gap(float t) => Vector3.Distance(origin + dir * t, Axis(t)) - c.radius - radius;
                // Sweeps reach at most 1000 units in this stub, even when a longer or infinite
                // distance is asked for.
                float lo = 0f, hi = Mathf.Min(maxDistance, 1000f);
                for (int i = 0; i < 60; i++) { float a = lo + (hi - lo) / 3f, b = hi - (hi - lo) / 3f; if (Gap(a) <= Gap(b)) hi = b; else lo = a; }
                if (Gap(lo) > 0f) continue;
                float from = 0f, to = lo;
                if (Gap(0f) > 0f) for (int i = 0; i < 40; i++) { float m = (from + to) / 2f; if (Gap(m) > 0f) from = m; else to = m; }
                else to = 0f;
                var normal = (origin + dir * to - Axis(to)).normalized;
                hits.Add(new RaycastHit { point = Axis(to) + normal * c.radius, normal = normal, distance = to, collider = c });
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }
        private static bool First(RaycastHit[] hits, out RaycastHit hitInfo) { hitInfo = hits.FirstOrDefault(); return hits.Length > 0; }
        private static int Copy<T>(T[] found, T[] results) { int n = Math.Min(found.Length, results.Length); Array.Copy(found, results, n); return n; }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q) => First(Sweep(origin, 0f, direction, maxDistance, layerMask, q), out hitInfo);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) => First(Sweep(origin, 0f, direction, maxDistance, layerMask), out hitInfo);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) => First(Sweep(origin, 0f, direction, maxDistance, DefaultMask), out hitInfo);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => Sweep(origin, 0f, direction, maxDistance, layerMask).Length > 0;
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => Raycast(start, end - start, (end - start).magnitude, layerMask);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask) => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) => First(Sweep(origin, radius, direction, maxDistance, layerMask), out hitInfo);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q) => First(Sweep(origin, radius, direction, maxDistance, layerMask, q), out hitInfo);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => Sweep(origin, 0f, direction, maxDistance, layerMask);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) => Sweep(origin, 0f, direction, maxDistance, layerMask, q);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask) => Sweep(origin, radius, direction, maxDistance, layerMask);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) => Sweep(origin, radius, direction, maxDistance, layerMask, q);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q) => Copy(Sweep(origin, radius, direction, maxDistance, layerMask, q), results);
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction q) => Sweep(start, radius, end - start, (end - start).magnitude, layerMask, q).Length > 0;
        public static Collider[] OverlapSphere(Vector3 position, float radius) => OverlapSphere(position, radius, DefaultMask);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) => OverlapSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q) => Sweep(position, radius, Vector3.zero, 0f, layerMask, q).Select(h => h.collider).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask) => Copy(OverlapSphere(position, radius, layerMask), results);
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction q) => Copy(OverlapSphere(position, radius, layerMask, q), results);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask) => Copy(Sweep(origin, 0f, direction, maxDistance, layerMask), results);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q) => Copy(Sweep(origin, 0f, direction, maxDistance, layerMask, q), results);
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { }
    }

    public class Camera : Behaviour
    {
        public static Camera main { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        /// <summary>
        /// Points pass through unchanged in this stub, while Unity projects them through the
        /// camera.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position) => position;
        public Vector3 ScreenToWorldPoint(Vector3 position) => position;
    }


    /// <summary>Holds the assets it is given; a bundle loaded from blank bytes holds none.</summary>
    public class AssetBundle : Object
    {
        private readonly List<Object> assets = new List<Object>();
        private static readonly List<AssetBundle> loaded = new List<AssetBundle>();
        /// <summary>
        /// The bytes are ignored in this stub, so the bundle is empty until Add is called; Unity
        /// reads assets from the data and returns null for data it cannot read.
        /// </summary>
        public static AssetBundle LoadFromMemory(byte[] binary) { var b = new AssetBundle { name = "bundle" + loaded.Count }; loaded.Add(b); return b; }
        public static AssetBundle LoadFromFile(string path) => System.IO.File.Exists(path) ? LoadFromMemory(System.IO.File.ReadAllBytes(path)) : null;
        public static AssetBundle LoadFromStream(System.IO.Stream stream) => LoadFromMemory(new byte[0]);
        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => loaded.ToArray();
        public void Add(Object asset) => assets.Add(asset);
        public string[] GetAllAssetNames() => assets.Select(a => a.name).ToArray();
        public bool Contains(string name) => assets.Any(a => string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase));
        public T LoadAsset<T>(string name) where T : Object => assets.OfType<T>().FirstOrDefault(a => string.Equals(a.name, System.IO.Path.GetFileNameWithoutExtension(name), StringComparison.OrdinalIgnoreCase) || string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase));
        public Object LoadAsset(string name, Type type) => assets.FirstOrDefault(a => type.IsInstanceOfType(a) && string.Equals(a.name, System.IO.Path.GetFileNameWithoutExtension(name), StringComparison.OrdinalIgnoreCase));
        public T[] LoadAllAssets<T>() where T : Object => assets.OfType<T>().ToArray();
        /// <summary>A stand-in bundle holds the parts of one asset file, so the sub-assets are all its assets of that type.</summary>
        public T[] LoadAssetWithSubAssets<T>(string name) where T : Object => LoadAllAssets<T>();
        public Object[] LoadAllAssets(Type type) => assets.Where(type.IsInstanceOfType).ToArray();
        /// <summary>
        /// Assets are not destroyed here, even when unloadAllLoadedObjects is true, while Unity
        /// destroys them in that case.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { loaded.Remove(this); }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>();
        /// <summary>
        /// Loading always fails in this stub, while Unity returns the asset found at that path
        /// under a Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = System.IO.Path.GetFileNameWithoutExtension(path) };
    }
}

