// Stand-in for the Unity engine (assembly UnityEngine): shaders, materials, textures, meshes and command
// buffers. Nothing reaches pixels: textures and materials keep what is set on them, buffers what they draw.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32, R8, RG16, RGBAFloat }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32, ARGBFloat }
    public enum RenderTextureReadWrite { Default, Linear }
    public enum CubemapFace { Unknown = -1, PositiveX, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }
    public enum MeshTopology { Triangles }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<int, Vector4> globals = new Dictionary<int, Vector4>();
        private readonly string[] properties;

        // A shader of this name declaring these properties.
        public Shader(string name, params string[] properties) { this.name = name; this.properties = properties; }

        /// <summary>
        /// Always true here; in Unity it is false where the shader cannot run on the current
        /// graphics device.
        /// </summary>
        public bool isSupported => true;
        public int FindPropertyIndex(string propertyName) => Array.IndexOf(properties, propertyName);
        internal bool Declares(int id) => properties.Any(p => PropertyToID(p) == id);

        /// <summary>
        /// Hands out 1, 2, 3 and so on in the order names are first asked for, so an ID depends on
        /// call order; Unity assigns its own IDs and need not follow this order.
        /// </summary>
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1;
            return id;
        }

        public static void SetGlobalFloat(string name, float value) => globals[PropertyToID(name)] = new Vector4(value, 0f, 0f, 0f);
        public static Vector4 GetGlobalVector(int id) => globals.TryGetValue(id, out var v) ? v : default;
        public static float GetGlobalFloat(int id) => GetGlobalVector(id).x;
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public Shader shader { get; set; }
        public string[] shaderKeywords { get; set; } = new string[0];

        public Material(Shader shader) { this.shader = shader; }

        public bool IsKeywordEnabled(string keyword) => Array.IndexOf(shaderKeywords, keyword) >= 0;
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int id) => shader != null && shader.Declares(id);

        private T Get<T>(int id) => values.TryGetValue(id, out var v) && v is T t ? t : default;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => Get<float>(id);
        public Color GetColor(string name) => Get<Color>(Shader.PropertyToID(name));
        public Vector4 GetVector(string name) => Get<Vector4>(Shader.PropertyToID(name));
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name));

        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int id, Vector4 value) => values[id] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => values[id] = value;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    // Keeps what is loaded or set into it, even once it is no longer readable, so that a run can look.
    public sealed class Texture2D : Texture
    {
        private byte[] raw;
        private Color[] pixels;

        /// <summary>
        /// The format, mipChain and linear arguments are ignored.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true, bool linear = false)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Both are 4×4 with no pixels set, so GetPixel on them fails here, while Unity's hold
        /// white and black texels.
        /// </summary>
        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4) { name = "white" };
        public static Texture2D blackTexture { get; } = new Texture2D(4, 4) { name = "black" };

        public void LoadRawTextureData(byte[] data) => raw = (byte[])data.Clone();
        public byte[] GetRawTextureData() => raw;
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        /// <summary>
        /// Indexes the array as it is: coordinates outside the texture throw rather than being
        /// clamped or repeated by wrapMode as in Unity, and data given only through
        /// LoadRawTextureData is never seen here.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public sealed class Cubemap : Texture
    {
        private readonly Color[] pixels;

        public Cubemap(int width, TextureFormat format, bool mipChain)
        {
            this.width = height = width;
            pixels = new Color[6 * width * width];
        }

        public void SetPixel(CubemapFace face, int x, int y, Color color) => pixels[((int)face * height + y) * width + x] = color;
        public void Apply() { }
    }

    public sealed class RenderTexture : Texture
    {
        public bool useMipMap { get; set; }

        /// <summary>
        /// The depth, format and readWrite arguments are ignored, and Create below always reports
        /// success.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width;
            this.height = height;
        }

        public bool Create() => true;
        public void Release() { }
    }

    // Counts of what it holds: its vertices and its sub-meshes' indices.
    public sealed class Mesh : Object
    {
        private SubMeshDescriptor[] subMeshes = new SubMeshDescriptor[1];
        public Bounds bounds { get; set; }
        public int vertexCount { get; private set; }

        public Vector3[] vertices { set => vertexCount = value.Length; }
        public int[] triangles { set => subMeshes[0] = new SubMeshDescriptor(0, value.Length); }
        public int subMeshCount { get => subMeshes.Length; set => Array.Resize(ref subMeshes, value); }

        public void Clear()
        {
            vertexCount = 0;
            subMeshes = new SubMeshDescriptor[1];
        }

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes) => this.vertexCount = vertexCount;
        /// <summary>
        /// Vertex and index data are dropped, and the count given to SetIndexBufferParams is not
        /// kept: only SetSubMesh and the triangles setter change what GetIndexCount reports.
        /// </summary>
        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = 0) { }
        public void SetIndexBufferParams(int indexCount, IndexFormat format) { }
        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = 0) { }
        /// <summary>
        /// The flags are ignored, so indices are never validated and bounds never recalculated;
        /// Unity does both unless the flags tell it not to.
        /// </summary>
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = 0) => subMeshes[index] = desc;
        public uint GetIndexCount(int submesh) => (uint)subMeshes[submesh].indexCount;
    }

    // A placeholder bundle: a text file whose first line starts "# placeholder bundle" and whose other lines
    // name the shaders it holds; any other file gives null.
    public sealed class AssetBundle : Object
    {
        private string[] shaders;

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var lines = File.ReadAllLines(path);
            if (lines.Length == 0 || !lines[0].StartsWith("# placeholder bundle", StringComparison.Ordinal)) return null;
            return new AssetBundle { name = Path.GetFileName(path), shaders = lines.Skip(1).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray() };
        }

        /// <summary>
        /// Each call makes new shaders that declare no properties, so a Material built on one
        /// reports HasProperty false for every name.
        /// </summary>
        public T[] LoadAllAssets<T>() where T : Object
            => typeof(T) == typeof(Shader) ? shaders.Select(n => (T)(Object)new Shader(n)).ToArray() : new T[0];

        public void Unload(bool unloadAllLoadedObjects) { }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Settable here so a run can pick the device; Unity's is read-only.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.OpenGLCore;
        public static bool usesReversedZBuffer => graphicsDeviceType != GraphicsDeviceType.OpenGLCore;
    }

    public static class GL
    {
        // Reversed depth, from 1 at the near plane to 0 at the far one, wherever the device uses it.
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture)
        {
            if (!SystemInfo.usesReversedZBuffer) return proj;
            for (var c = 0; c < 4; c++)
            {
                proj[2, c] = -0.5f * proj[2, c] + 0.5f * proj[3, c];
                if (renderIntoTexture) proj[1, c] = -proj[1, c];
            }
            return proj;
        }
    }

    public static class Graphics
    {
        public static readonly List<CommandBuffer> executed = new List<CommandBuffer>(); // this frame's
        public static void ExecuteCommandBuffer(CommandBuffer buffer) => executed.Add(buffer);
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static Color ambientLight { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { BeforeForwardOpaque, AfterDepthTexture, BeforeReflections }
    public enum GraphicsDeviceType { OpenGLCore, Direct3D11, Direct3D12, Metal, Vulkan }
    public enum BuiltinRenderTextureType { CameraTarget, Depth }
    public enum AmbientMode { Skybox, Trilight, Flat, Custom }
    public enum IndexFormat { UInt16, UInt32 }
    public enum VertexAttribute { Position }
    public enum VertexAttributeFormat { Float32 }

    [Flags]
    public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute;
        public VertexAttributeFormat format;
        public int dimension, stream;
        public VertexAttributeDescriptor(VertexAttribute attribute, VertexAttributeFormat format, int dimension, int stream)
        {
            this.attribute = attribute;
            this.format = format;
            this.dimension = dimension;
            this.stream = stream;
        }
    }

    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount;
        public MeshTopology topology;
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            this.topology = topology;
        }
    }

    public struct RenderTargetIdentifier
    {
        private readonly string target;
        private RenderTargetIdentifier(string target) { this.target = target; }
        public static implicit operator RenderTargetIdentifier(RenderTexture texture) => new RenderTargetIdentifier("'" + texture.name + "'");
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type.ToString());
        public override string ToString() => target;
    }

    // Records what it draws, and into what; the camera's own target unless it is set.
    public sealed class CommandBuffer
    {
        public readonly List<(Mesh mesh, Material material, string target)> draws = new List<(Mesh, Material, string)>();
        private string target = "CameraTarget";
        public string name { get; set; }

        public void Clear()
        {
            draws.Clear();
            target = "CameraTarget";
        }

        public void Release() => Clear();
        public void SetRenderTarget(RenderTargetIdentifier rt) => target = rt.ToString();
        /// <summary>
        /// Only the mesh, material and current target are kept; the matrix, sub-mesh index and pass
        /// are ignored.
        /// </summary>
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass)
            => draws.Add((mesh, material, target));
    }

    // Red, green and blue, nine coefficients each, the basis constants folded in: the light toward n is
    // c0 + c1 y + c2 z + c3 x + c4 xy + c5 yz + c6 (3z² − 1) + c7 xz + c8 (x² − y²).
    public unsafe struct SphericalHarmonicsL2
    {
        private fixed float c[27];

        public float this[int rgb, int coefficient] { get => c[rgb * 9 + coefficient]; set => c[rgb * 9 + coefficient] = value; }

        public void AddAmbientLight(Color color)
        {
            this[0, 0] += color.r;
            this[1, 0] += color.g;
            this[2, 0] += color.b;
        }

        // A light from the direction, as a diffuse surface takes it: the clamped cosine's first three bands.
        public void AddDirectionalLight(Vector3 direction, Color color, float intensity)
        {
            var d = direction.normalized;
            float[] basis =
            {
                0.25f, 0.5f * d.y, 0.5f * d.z, 0.5f * d.x, 0.9375f * d.x * d.y, 0.9375f * d.y * d.z,
                0.078125f * (3f * d.z * d.z - 1f), 0.9375f * d.x * d.z, 0.234375f * (d.x * d.x - d.y * d.y)
            };
            for (var i = 0; i < 9; i++)
            {
                this[0, i] += basis[i] * color.r * intensity;
                this[1, i] += basis[i] * color.g * intensity;
                this[2, i] += basis[i] * color.b * intensity;
            }
        }
    }
}
