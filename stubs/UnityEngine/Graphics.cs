// Stand-in for Unity's rendering API (renderers, meshes, materials, shaders, textures, lights, particles,
// UnityEngine.Rendering): only the members the game calls. Mesh keeps its data for real; the rest stores what is set.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        MaterialPropertyBlock m_Block;
        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public Rendering.LightProbeUsage lightProbeUsage { get; set; } = Rendering.LightProbeUsage.BlendProbes;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; } = Rendering.ReflectionProbeUsage.BlendProbes;
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; else m_Materials = (Material[])m_Materials.Clone(); m_Materials[0] = value; }
        }
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_Block = properties == null ? null : properties.Copy();
        public bool HasPropertyBlock() => m_Block != null && !m_Block.isEmpty;
        /// <summary>World AABB of the MeshFilter's mesh bounds under this transform (a point at the position without one).</summary>
        public Bounds bounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                var mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                return ServicesGeometry.WorldBounds(transform, mesh.bounds.min, mesh.bounds.max);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; } }
    }

    /// <summary>Mesh data kept for real: vertex channels, per-submesh indices with base vertex, bounds.</summary>
    public class Mesh : Object
    {
        class SubMesh { public int[] indices = new int[0]; public int baseVertex; }

        List<Vector3> m_Vertices = new List<Vector3>();
        List<Vector3> m_Normals = new List<Vector3>();
        List<Color> m_Colors = new List<Color>();
        List<Vector2>[] m_UVs = new List<Vector2>[8];
        List<SubMesh> m_SubMeshes = new List<SubMesh> { new SubMesh() };

        public Bounds bounds { get; set; }
        public Rendering.IndexFormat indexFormat { get; set; } = Rendering.IndexFormat.UInt16;
        /// <summary>
        /// Always true here; in Unity a mesh imported without Read/Write enabled reports false.
        /// </summary>
        public bool isReadable => true;
        public bool isDynamic { get; private set; }
        public int vertexCount => m_Vertices.Count;

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new SubMesh());
            }
        }

        public void MarkDynamic() => isDynamic = true;

        /// <summary>Drops every vertex channel and index; one empty submesh is left, as after `new Mesh()`.</summary>
        public void Clear()
        {
            m_Vertices.Clear(); m_Normals.Clear(); m_Colors.Clear();
            for (int i = 0; i < m_UVs.Length; i++) m_UVs[i] = null;
            m_SubMeshes.Clear(); m_SubMeshes.Add(new SubMesh());
            bounds = default(Bounds);
        }

        int MaxIndex()
        {
            int max = -1;
            foreach (var s in m_SubMeshes) foreach (var i in s.indices) max = Math.Max(max, i + s.baseVertex);
            return max;
        }

        static void Resize<T>(List<T> list, int count)
        {
            if (list == null || list.Count == 0) return;
            if (list.Count > count) list.RemoveRange(count, list.Count - count);
            while (list.Count < count) list.Add(default(T));
        }

        // Unity refuses fewer vertices than the indices reference; other channels follow the new count.
        public void SetVertices(List<Vector3> inVertices)
        {
            if (inVertices.Count <= MaxIndex())
            {
                Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                return;
            }
            m_Vertices.Clear(); m_Vertices.AddRange(inVertices);
            Resize(m_Normals, m_Vertices.Count); Resize(m_Colors, m_Vertices.Count);
            foreach (var uv in m_UVs) Resize(uv, m_Vertices.Count);
        }

        bool CheckCount(int count, string what)
        {
            if (count == 0 || count == m_Vertices.Count) return true;
            Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return false;
        }

        public void SetNormals(List<Vector3> inNormals) { if (CheckCount(inNormals.Count, "normals")) { m_Normals.Clear(); m_Normals.AddRange(inNormals); } }
        public void SetColors(List<Color> inColors) { if (CheckCount(inColors.Count, "colors")) { m_Colors.Clear(); m_Colors.AddRange(inColors); } }
        public void SetColors(List<Color32> inColors)
        {
            var list = new List<Color>(inColors.Count);
            foreach (var c in inColors) list.Add(new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f));
            SetColors(list);
        }
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel < 0 || channel >= m_UVs.Length) throw new ArgumentOutOfRangeException(nameof(channel));
            if (CheckCount(uvs.Count, "uv")) m_UVs[channel] = new List<Vector2>(uvs);
        }

        public void SetTriangles(List<int> triangles, int submesh, bool updateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            if (triangles.Count % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return;
            }
            foreach (var i in triangles)
                if (i < 0 || i + baseVertex >= m_Vertices.Count)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return;
                }
            m_SubMeshes[submesh] = new SubMesh { indices = triangles.ToArray(), baseVertex = baseVertex };
            if (updateBounds) RecalculateBounds();
        }

        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(m_Vertices); }
        public void GetNormals(List<Vector3> normals) { normals.Clear(); normals.AddRange(m_Normals); }
        public void GetTriangles(List<int> triangles, int submesh, bool applyBaseVertex = true)
        {
            triangles.Clear();
            var s = m_SubMeshes[submesh];
            foreach (var i in s.indices) triangles.Add(applyBaseVertex ? i + s.baseVertex : i);
        }
        public uint GetIndexCount(int submesh) => (uint)m_SubMeshes[submesh].indices.Length;

        public Vector3[] vertices => m_Vertices.ToArray();
        public Color32[] colors32
        {
            get
            {
                var result = new Color32[m_Colors.Count];
                for (int i = 0; i < result.Length; i++)
                {
                    var c = m_Colors[i];
                    result[i] = new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
                }
                return result;
            }
        }
        static byte Byte(float v) => (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);

        public void RecalculateBounds()
        {
            if (m_Vertices.Count == 0) { bounds = default(Bounds); return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        /// <summary>A blank placeholder shader (the game has no shader assets).</summary>
        public Shader(string name) { this.name = name; }
        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out var id)) s_Ids[name] = id = s_Ids.Count + 1;
                return id;
            }
        }
        /// <summary>
        /// Global shader properties set here are dropped and cannot be read back, whereas Unity
        /// stores them for every shader to use.
        /// </summary>
        public static void SetGlobalColor(int nameID, Color value) { }
        public static void SetGlobalVector(int nameID, Vector4 value) { }
        public static void SetGlobalTexture(int nameID, Texture value) { }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        T Get<T>(string name) => m_Values.TryGetValue(name, out var v) && v is T t ? t : default(T);
        public Color GetColor(string name) => Get<Color>(name);
        public void SetColor(string name, Color value) => m_Values[name] = value;
        public void SetVector(string name, Vector4 value) => m_Values[name] = value;
        public void SetTexture(string name, Texture value) => m_Values[name] = value;
    }

    public class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();
        public bool isEmpty => m_Values.Count == 0;
        public void SetColor(string name, Color value) => m_Values[name] = value;
        internal MaterialPropertyBlock Copy() { var copy = new MaterialPropertyBlock(); copy.CopyFrom(this); return copy; }
        internal void CopyFrom(MaterialPropertyBlock other) { foreach (var pair in other.m_Values) m_Values[pair.Key] = pair.Value; }
    }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, R8 = 16 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public struct RenderTextureDescriptor
    {
        public int width, height, depthBufferBits, msaaSamples;
        public RenderTextureFormat colorFormat;
        public bool useMipMap;
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
        {
            this.width = width; this.height = height; this.colorFormat = colorFormat; this.depthBufferBits = depthBufferBits;
            msaaSamples = 1; useMipMap = false;
        }
    }

    public class RenderTexture : Texture
    {
        bool m_Created;
        /// <summary>
        /// Only width and height are taken from the descriptor; the color format, depth bits, MSAA
        /// and mip settings are dropped, unlike Unity's RenderTexture, which keeps them.
        /// </summary>
        public RenderTexture(RenderTextureDescriptor desc) { width = desc.width; height = desc.height; }
        /// <summary>
        /// Always reports success here; Unity's Create returns false when the texture cannot be
        /// created on the device.
        /// </summary>
        public bool Create() => m_Created = true;
        public void Release() => m_Created = false;
        /// <summary>
        /// A new texture is made on every call; Unity may hand back a pooled texture released
        /// earlier with matching settings.
        /// </summary>
        public static RenderTexture GetTemporary(RenderTextureDescriptor desc) { var t = new RenderTexture(desc); t.Create(); return t; }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.Release(); }
    }

    public static class Graphics
    {
        /// <summary>
        /// Nothing is copied or rendered into dest here; Unity draws source into dest through the
        /// material (or a plain copy when mat is null).
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) { }
        /// <summary>
        /// The buffer is ignored here; Unity runs its recorded commands at once.
        /// </summary>
        public static void ExecuteCommandBuffer(Rendering.CommandBuffer buffer) { }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Every format is reported as supported here; in Unity the answer depends on the graphics
        /// device.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    // ---- Particles: settings are stored; Emit keeps the particles it makes (capped by main.maxParticles), which never age. ----
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        // Modules are classes owned by the system, so `var main = system.main; main.loop = true;` writes through.
        public class MainModule
        {
            public bool playOnAwake { get; set; } = true;
            public bool loop { get; set; } = true;
            public int maxParticles { get; set; } = 1000;
            public MinMaxCurve gravityModifier { get; set; } = 0f;
            public ParticleSystemSimulationSpace simulationSpace { get; set; } = ParticleSystemSimulationSpace.Local;
            public ParticleSystemScalingMode scalingMode { get; set; } = ParticleSystemScalingMode.Local;
        }
        public class EmissionModule { public bool enabled { get; set; } = true; }
        public class ShapeModule { public bool enabled { get; set; } = true; }
        public class ColorOverLifetimeModule { public bool enabled { get; set; } public MinMaxGradient color { get; set; } }
        public class SizeOverLifetimeModule { public bool enabled { get; set; } public MinMaxCurve size { get; set; } = 1f; }
        public class LimitVelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve limit { get; set; } = 1f;
            public MinMaxCurve drag { get; set; } = 0f;
            public bool multiplyDragByParticleSize { get; set; } = true;
            public bool multiplyDragByParticleVelocity { get; set; } = true;
        }

        public struct MinMaxCurve
        {
            public float constant;
            public AnimationCurve curve;
            public float curveMultiplier;
            public MinMaxCurve(float constant) { this.constant = constant; curve = null; curveMultiplier = 0f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constant = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Gradient gradient) { color = default(Color); this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        /// <summary>Per-particle overrides for Emit; each particle Emit makes keeps them.</summary>
        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
        }

        readonly MainModule m_Main = new MainModule();
        readonly EmissionModule m_Emission = new EmissionModule();
        readonly ShapeModule m_Shape = new ShapeModule();
        readonly ColorOverLifetimeModule m_Color = new ColorOverLifetimeModule();
        readonly SizeOverLifetimeModule m_Size = new SizeOverLifetimeModule();
        readonly LimitVelocityOverLifetimeModule m_Limit = new LimitVelocityOverLifetimeModule();
        public MainModule main => m_Main;
        public EmissionModule emission => m_Emission;
        public ShapeModule shape => m_Shape;
        public ColorOverLifetimeModule colorOverLifetime => m_Color;
        public SizeOverLifetimeModule sizeOverLifetime => m_Size;
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => m_Limit;

        /// <summary>Particles emitted since the last Clear (they never age here), at most main.maxParticles.</summary>
        public int particleCount => m_Particles.Count;
        public bool isPlaying { get; private set; } = true; // main.playOnAwake defaults to true

        public void Play(bool withChildren = true) => isPlaying = true;
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) Clear();
        }
        public void Clear(bool withChildren = true) => m_Particles.Clear();
        public void Emit(EmitParams emitParams, int count)
        {
            if (count <= 0) return;
            // Every particle from one call is the same copy of emitParams; Unity's Emit also
            // applies the system's start settings and shape to each particle and then simulates
            // it.
            var particle = new Particle { m_Emit = emitParams };
            for (int i = 0; i < count && m_Particles.Count < m_Main.maxParticles; i++) m_Particles.Add(particle);
        }

        /// <summary>One live particle: the EmitParams it was emitted with (they never age here).</summary>
        public struct Particle
        {
            internal EmitParams m_Emit;
            public Color32 startColor => m_Emit.startColor;
        }

        readonly System.Collections.Generic.List<Particle> m_Particles = new System.Collections.Generic.List<Particle>();

        /// <summary>Copies the live particles into the array; returns how many were copied.</summary>
        public int GetParticles(Particle[] particles)
        {
            // Copies at most the array's length; Unity returns the same count but also fills in
            // each particle's simulated state.
            int n = Math.Min(particles.Length, m_Particles.Count);
            m_Particles.CopyTo(0, particles, 0, n);
            return n;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; set; } = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone();
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    /// <summary>Keys evaluated piecewise-linearly (Unity uses Hermite tangents; only linear curves are made here).</summary>
    public class AnimationCurve
    {
        public Keyframe[] keys { get; set; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }

    /// <summary>Records nothing; nothing is drawn.</summary>
    public class CommandBuffer : System.IDisposable
    {
        public string name { get; set; } = "";
        public void Clear() { }
        public void SetRenderTarget(RenderTexture rt) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1) { }
        public void Release() => Clear();
        public void Dispose() => Release();
    }
}
