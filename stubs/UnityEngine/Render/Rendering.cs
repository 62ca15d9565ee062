// Stand-in for Unity's engine (UnityEngine, UnityEngine.Rendering): renderers, materials, shaders, property blocks and textures as plain data holders.
// Nothing is drawn. Materials and property blocks remember the values set on them; Shader keeps its globals; a texture keeps its pixels
// and EncodeToPNG writes them as a real PNG (screen grabs are blank); screenshots write a blank placeholder PNG.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();
        private bool _instanced;
        private Dictionary<int, MaterialPropertyBlock> _blocks;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                var next = _materials.Length > 0 ? (Material[])_materials.Clone() : new Material[1];
                next[0] = value;
                _materials = next;
                _instanced = false;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set { _materials = value != null ? (Material[])value.Clone() : Array.Empty<Material>(); _instanced = false; }
        }

        // Like Unity, the first read makes this renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                var shared = sharedMaterial;
                if (shared == null || _instanced) return shared;
                sharedMaterial = new Material(shared) { name = shared.name + " (Instance)" };
                _instanced = true;
                return _materials[0];
            }
            set { sharedMaterial = value; _instanced = true; }
        }

        // World-space box of the mesh this renderer shows (its MeshFilter's, or a skinned renderer's own).
        public Bounds bounds
        {
            get
            {
                Mesh mesh = BoundsMesh();
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                Vector3 min = local.min, max = local.max;
                var world = new Bounds(transform.TransformPoint(min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
                return world;
            }
        }

        protected virtual Mesh BoundsMesh()
        {
            var filter = GetComponent<MeshFilter>();
            return filter != null ? filter.sharedMesh : null;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            var next = _blocks != null ? new Dictionary<int, MaterialPropertyBlock>(_blocks) : new Dictionary<int, MaterialPropertyBlock>();
            if (properties == null) next.Remove(materialIndex);
            else next[materialIndex] = properties.Copy();
            _blocks = next;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (_blocks != null && _blocks.TryGetValue(-1, out var held)) properties.CopyFrom(held);
        }
    }

    public partial class MeshRenderer : Renderer
    {
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        private Transform[] _bones = Array.Empty<Transform>();

        public Mesh sharedMesh { get; set; }

        public Transform[] bones
        {
            get => (Transform[])_bones.Clone();
            set => _bones = value != null ? (Transform[])value.Clone() : Array.Empty<Transform>();
        }

        protected override Mesh BoundsMesh() => sharedMesh;
    }

    public partial class LineRenderer : Renderer
    {
        private Vector3[] _positions = Array.Empty<Vector3>();

        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }

        public int positionCount
        {
            get => _positions.Length;
            set
            {
                var next = new Vector3[Math.Max(0, value)];
                Array.Copy(_positions, next, Math.Min(_positions.Length, next.Length));
                _positions = next;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            var next = (Vector3[])_positions.Clone();
            next[index] = position;
            _positions = next;
        }
    }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
        private static readonly Dictionary<int, object> Globals = new Dictionary<int, object>();

        // Every shader name is "found" here: nothing is compiled, a material only needs something to point at.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!Found.TryGetValue(name, out var shader) || shader == null)
                Found[name] = shader = new Shader { name = name };
            return shader;
        }

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }

        public static void SetGlobalFloat(int nameID, float value) => Globals[nameID] = value;
        public static float GetGlobalFloat(int nameID) => Globals.TryGetValue(nameID, out var v) && v is float f ? f : 0f;
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
        public static void SetGlobalVector(int nameID, Vector4 value) => Globals[nameID] = value;
        public static Vector4 GetGlobalVector(int nameID) => Globals.TryGetValue(nameID, out var v) && v is Vector4 vector ? vector : Vector4.zero;

        internal static void ResetGlobals()
        {
            Globals.Clear();
            Found.Clear();
        }
    }

    public partial class Material : Object
    {
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        private Dictionary<int, object> _values = new Dictionary<int, object>();

        public Shader shader { get; set; }

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _values = new Dictionary<int, object>(source._values);
        }

        public Color color
        {
            get => GetColor(BaseColorId);
            set { SetColor(BaseColorId, value); SetColor(ColorId, value); }
        }

        // Every shader here is taken to have every property: nothing checks them against real shader code.
        public bool HasProperty(string name) => true;
        public bool HasProperty(int nameID) => true;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => _values[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        /// <summary>
        /// An unset colour falls back to fixed values here: white for the two main colour
        /// properties and black for any other. Unity returns the default that the material's shader
        /// declares.
        /// </summary>
        public Color GetColor(int nameID) =>
            _values.TryGetValue(nameID, out var v) && v is Color c ? c : nameID == BaseColorId || nameID == ColorId ? Color.white : Color.black;

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => _values[nameID] = value;

        public void SetTextureOffset(string name, Vector2 value) => _values[Shader.PropertyToID(name + "_ST.offset")] = value;
        public Vector2 GetTextureOffset(string name) => _values.TryGetValue(Shader.PropertyToID(name + "_ST.offset"), out var v) && v is Vector2 o ? o : Vector2.zero;
    }

    public partial class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        public void Clear() => _values.Clear();
        public void SetColor(int nameID, Color value) => _values[nameID] = value;
        public void SetFloat(int nameID, float value) => _values[nameID] = value;

        internal MaterialPropertyBlock Copy()
        {
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(this);
            return copy;
        }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            foreach (var pair in other._values) _values[pair.Key] = pair.Value;
        }
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3,
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Default = 7,
    }

    public partial class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public partial class Texture2D : Texture
    {
        private static Texture2D _white;
        private Color[] _pixels; // null while blank

        public TextureFormat format { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// mipChain is ignored, so no mip levels are kept for any texture in this stub.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4) { name = "UnityWhite" };
                    var white = new Color[16];
                    Array.Fill(white, Color.white);
                    _white.SetPixels(white);
                }
                return _white;
            }
        }

        private Color[] Pixels => _pixels ??= new Color[width * height];

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            Pixels[y * width + x] = color;
        }

        public void SetPixels(Color[] colors) => Array.Copy(colors, Pixels, Math.Min(colors.Length, width * height));

        public void SetPixels32(Color32[] colors)
        {
            var pixels = Pixels;
            for (int i = 0; i < pixels.Length && i < colors.Length; i++)
                pixels[i] = new Color(colors[i].r / 255f, colors[i].g / 255f, colors[i].b / 255f, colors[i].a / 255f);
        }

        public Color[] GetPixels() => _pixels != null ? (Color[])_pixels.Clone() : new Color[width * height];

        /// <summary>
        /// Nothing is uploaded, and the pixels stay readable even when makeNoLongerReadable is
        /// true. Unity drops its readable copy in that case.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        // Nothing was rendered, so what is read back from the screen or a render texture is blank.
        public void ReadPixels(Rect source, int destX, int destY)
        {
        }

        public byte[] EncodeToPNG() => Png.Encode(width, height, format != TextureFormat.RGB24, _pixels);
    }

    public partial class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        /// <summary>
        /// Create always reports success without allocating anything, and Release frees nothing,
        /// unlike Unity, where both manage memory on the graphics device.
        /// </summary>
        public bool Create() => true;

        public void Release()
        {
        }
    }

    public static partial class ScreenCapture
    {
        /// <summary>
        /// The file is written at once, after any missing folder is created. Unity writes the
        /// screenshot only at the end of the current frame.
        /// </summary>
        public static void CaptureScreenshot(string filename)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(filename));
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllBytes(filename, Png.Encode(Screen.width, Screen.height, false, null));
        }

        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
    }

    public static partial class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }

        public static void DrawWireCube(Vector3 center, Vector3 size)
        {
        }
    }

    // A minimal PNG writer (8-bit RGB or RGBA, no filtering), rows flipped since Unity's pixel (0,0) is bottom-left.
    internal static class Png
    {
        private static readonly uint[] Crc = MakeCrc();

        public static byte[] Encode(int width, int height, bool alpha, Color[] pixels)
        {
            width = Math.Max(1, width);
            height = Math.Max(1, height);
            int channels = alpha ? 4 : 3;
            var raw = new byte[(width * channels + 1) * height];
            if (pixels != null)
            {
                int at = 0;
                for (int y = height - 1; y >= 0; y--)
                {
                    raw[at++] = 0;
                    for (int x = 0; x < width; x++)
                    {
                        Color c = pixels[y * width + x];
                        raw[at++] = Byte(c.r);
                        raw[at++] = Byte(c.g);
                        raw[at++] = Byte(c.b);
                        if (alpha) raw[at++] = Byte(c.a);
                    }
                }
            }

            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Fastest, true)) z.Write(raw, 0, raw.Length);

            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var header = new byte[13];
            BigEndian(header, 0, (uint)width);
            BigEndian(header, 4, (uint)height);
            header[8] = 8;
            header[9] = (byte)(alpha ? 6 : 2);
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", packed.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static byte Byte(float v) => (byte)(Math.Clamp(v, 0f, 1f) * 255f + 0.5f);

        private static void Chunk(Stream to, string type, byte[] data)
        {
            var word = new byte[4];
            BigEndian(word, 0, (uint)data.Length);
            to.Write(word);
            var body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            Array.Copy(data, 0, body, 4, data.Length);
            to.Write(body);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in body) crc = Crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
            BigEndian(word, 0, crc ^ 0xFFFFFFFF);
            to.Write(word);
        }

        private static void BigEndian(byte[] to, int at, uint v)
        {
            to[at] = (byte)(v >> 24);
            to[at + 1] = (byte)(v >> 16);
            to[at + 2] = (byte)(v >> 8);
            to[at + 3] = (byte)v;
        }

        private static uint[] MakeCrc()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3,
    }

    public enum GraphicsDeviceType
    {
        Direct3D11 = 2,
        Null = 4,
        Metal = 16,
        OpenGLCore = 17,
        Direct3D12 = 18,
        Vulkan = 21,
    }

    public abstract partial class RenderPipelineAsset : ScriptableObject
    {
    }

    public static partial class GraphicsSettings
    {
        // No render pipeline asset is loaded here.
        public static RenderPipelineAsset currentRenderPipeline => null;
    }
}
