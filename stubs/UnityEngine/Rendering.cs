// Stand-in for UnityEngine's rendering types (Renderer, Material, Shader, textures, LODs, lights, probes, particles, camera): settings holders, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] shared = Array.Empty<Material>();
        bool instanced;
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => (Material[])shared.Clone();
            set { shared = value == null ? Array.Empty<Material>() : (Material[])((Material[])value).Clone(); instanced = false; }
        }
        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set { if (shared.Length == 0) shared = new Material[1]; else shared = (Material[])shared.Clone(); shared[0] = value; instanced = false; }
        }
        // Like Unity, the first access to `material` gives this renderer its own copies.
        public Material material
        {
            get { Instance(); return sharedMaterial; }
            set { sharedMaterial = value; instanced = true; }
        }
        void Instance()
        {
            if (instanced) return;
            shared = shared.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
            instanced = true;
        }

        internal virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
        public Bounds localBounds => BoundsMesh?.bounds ?? new Bounds();
        /// World-space box around the mesh bounds' eight corners.
        public Bounds bounds
        {
            get
            {
                var lb = localBounds;
                var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var e = lb.extents;
                    b.Encapsulate(m.MultiplyPoint3x4(lb.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                }
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public enum MaterialGlobalIlluminationFlags { None = 0, EmissiveIsBlack = 4 }

    public class Material : Object
    {
        Dictionary<string, object> props = new();
        HashSet<string> keywords = new();
        Dictionary<string, string> tags = new();
        HashSet<string> disabledPasses = new();
        int queue = -1;
        // What the two lit shaders declare (anything set later counts too); other shaders get the common colour/texture pair.
        static readonly string[] urpLit = { "_BaseColor", "_BaseMap", "_Color", "_MainTex", "_Metallic", "_Smoothness", "_MetallicGlossMap",
            "_EmissionColor", "_EmissionMap", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull", "_EnvironmentReflections" };
        static readonly string[] standard = { "_Color", "_MainTex", "_Glossiness", "_Metallic", "_MetallicGlossMap", "_EmissionColor",
            "_EmissionMap", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cutoff" };
        static readonly string[] other = { "_Color", "_MainTex" };
        string[] Declared => shader?.name switch { "Universal Render Pipeline/Lit" => urpLit, "Standard" => standard, _ => other };

        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }
        /// <summary>
        /// Until a queue is set, this reads 2000 for any shader, whereas Unity reports the queue
        /// that the shader itself declares.
        /// </summary>
        public int renderQueue { get => queue >= 0 ? queue : 2000; set => queue = value; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        bool UsesBase => shader != null && shader.name.StartsWith("Universal Render Pipeline", StringComparison.Ordinal);
        public Color color { get => GetColor(UsesBase ? "_BaseColor" : "_Color"); set => SetColor(UsesBase ? "_BaseColor" : "_Color", value); }

        public bool HasProperty(string name) => props.ContainsKey(name) || Array.IndexOf(Declared, name) >= 0;
        T Get<T>(string n, T fallback) => props.TryGetValue(n, out var v) && v is T t ? t : fallback;
        public void SetColor(string name, Color value) => props[name] = value;
        // Unset colours read as the shaders' defaults: black emission, white otherwise.
        public Color GetColor(string name) => Get(name, name == "_EmissionColor" ? new Color(0, 0, 0, 1) : Color.white);
        public void SetFloat(string name, float value) => props[name] = value;
        public void SetTexture(string name, Texture value) => props[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);

        public void SetOverrideTag(string tag, string val) => tags[tag] = val;
        public void SetShaderPassEnabled(string passName, bool enabled) { if (enabled) disabledPasses.Remove(passName); else disabledPasses.Add(passName); }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            props = new Dictionary<string, object>(mat.props);
            keywords = new HashSet<string>(mat.keywords);
            tags = new Dictionary<string, string>(mat.tags);
            disabledPasses = new HashSet<string>(mat.disabledPasses);
            queue = mat.queue;
            globalIlluminationFlags = mat.globalIlluminationFlags;
        }
        internal override void AfterCopy() => CopyPropertiesFromMaterial(this);
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> byName = new();
        Shader(string n) { name = n; }

        /// Every name gives the same Shader object for that name (no shader library to miss).
        public static Shader Find(string name)
        {
            // Any non-empty name here creates and caches a Shader, unlike Unity, which returns
            // null for a name it has no shader for.
            if (string.IsNullOrEmpty(name)) return null;
            lock (byName)
            {
                if (!byName.TryGetValue(name, out var s) || s == null) byName[name] = s = new Shader(name);
                return s;
            }
        }
        internal override void MarkDestroyed() { base.MarkDestroyed(); lock (byName) byName.Remove(name); }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            // The format and mip-chain arguments are ignored here, unlike Unity, where they set
            // the texture's format and mipmap count.
            this.width = width; this.height = height;
            pixels = new Color[width * height];
            name = "";
        }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        public void Apply() { }
        internal override void AfterCopy() => pixels = (Color[])pixels.Clone();
    }

    public struct Rect
    {
        /// <summary>
        /// All four arguments are discarded and this Rect stores nothing, unlike Unity's, which
        /// keeps its position and size.
        /// </summary>
        public Rect(float x, float y, float width, float height) { }
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// Only the name is kept: the rect, pivot and pixels-per-unit are ignored and no texture is
        /// stored, unlike Unity, whose sprite keeps all of them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new() { name = texture?.name ?? "" };
    }

    // Unity's LOD is a struct holding an array; the interop layer makes such structs reference types.
    public class LOD : Il2CppSystem.Object, Cloner.ICloneOnInstantiate
    {
        object Cloner.ICloneOnInstantiate.CloneForInstantiate(Func<object, object> copy)
            => new LOD(screenRelativeTransitionHeight, (Il2CppReferenceArray<Renderer>)copy(renderers));
        public float screenRelativeTransitionHeight;
        public Il2CppReferenceArray<Renderer> renderers;
        public LOD(float screenRelativeTransitionHeight, Il2CppReferenceArray<Renderer> renderers)
        { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
    }

    public class LODGroup : Component
    {
        LOD[] lods = Array.Empty<LOD>();
        // Unity hands out copies: changes count only once given back through SetLODs.
        public Il2CppReferenceArray<LOD> GetLODs() => lods.Select(Copy).ToArray();
        public void SetLODs(Il2CppReferenceArray<LOD> scriptingLODs) => lods = ((LOD[])scriptingLODs).Select(Copy).ToArray();
        static LOD Copy(LOD l) => new(l.screenRelativeTransitionHeight, l.renderers == null ? null : (Renderer[])((Renderer[])l.renderers).Clone());
    }

    public enum LightType { Spot = 0, Point = 2 }
    public enum LightShadows { None }
    public enum LightRenderMode { ForcePixel = 1 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
    }

    public class ReflectionProbe : Behaviour
    {
        static int nextRender;
        readonly Dictionary<int, int> renders = new();
        public ReflectionProbeMode mode { get; set; } = ReflectionProbeMode.Baked;
        public ReflectionProbeRefreshMode refreshMode { get; set; }
        public ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; }
        public ReflectionProbeClearFlags clearFlags { get; set; } = ReflectionProbeClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public int resolution { get; set; } = 128;
        public bool hdr { get; set; } = true;
        public bool boxProjection { get; set; }
        public Vector3 size { get; set; } = new(10, 10, 10);
        public Vector3 center { get; set; }
        public int importance { get; set; } = 1;
        public int cullingMask { get; set; } = -1;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        /// Starts a render; with no GPU it counts as done from the next frame on.
        public int RenderProbe() { int id = ++nextRender; renders[id] = Time.frameCount; return id; }
        public bool IsFinishedRendering(int renderId) => !renders.TryGetValue(renderId, out var f) || Time.frameCount > f;
    }

    public static class RenderSettings
    {
        public static Color fogColor { get; set; } = new(0.5f, 0.5f, 0.5f, 1f);
        internal static void Reset() => fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
    }

    public sealed class ParticleSystem : Component
    {
        Color start = Color.white;
        public MainModule main => new(this);

        /// Writes through to the system, as Unity's module structs do.
        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxGradient startColor { get => new(ps.start); set => ps.start = value.color; }
        }

        public struct MinMaxGradient
        {
            /// <summary>
            /// Only a single colour is held here, whereas Unity's MinMaxGradient also has gradient
            /// and two-value modes.
            /// </summary>
            public Color color { get; set; }
            public MinMaxGradient(Color color) { this.color = color; }
        }
    }

    public class Camera : Behaviour
    {
        /// The first enabled camera tagged MainCamera, as Unity finds it.
        public static Camera main => Engine.Live<Camera>(false).FirstOrDefault(c => c.enabled && c.tag == "MainCamera");
        public float nearClipPlane { get; set; } = 0.3f;
        public int cullingMask { get; set; } = -1;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, ShadowsOnly = 3 }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeMode { Baked, Realtime }
    public enum ReflectionProbeRefreshMode { ViaScripting = 2 }
    public enum ReflectionProbeTimeSlicingMode { IndividualFaces = 1 }
    public enum ReflectionProbeClearFlags { Skybox = 1, SolidColor = 2 }
    public enum BlendMode { Zero, One, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off, Front }
}
