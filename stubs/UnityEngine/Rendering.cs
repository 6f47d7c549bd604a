// Stand-in for the Unity engine's rendering types (stubs/): meshes, renderers, text meshes, line
// renderers, materials, shaders, textures and fonts hold their data and compute bounds and
// normals; nothing is drawn. Written from what the TORMERO plugins call. Not Unity's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
}

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    /// <summary>Triangle mesh data.</summary>
    public sealed class Mesh : Object
    {
        Vector3[] vertexArray = new Vector3[0];
        public Vector3[] vertices { get => (Vector3[])vertexArray.Clone(); set => vertexArray = (Vector3[])value.Clone(); }
        public int[] triangles { get; set; } = new int[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public Bounds bounds { get; private set; }
        public void SetVertices(List<Vector3> list) => vertices = list.ToArray();
        public void SetNormals(List<Vector3> list) => normals = list.ToArray();
        public void SetUVs(int channel, List<Vector2> list) => uv = list.ToArray();
        public void SetTriangles(List<int> list, int submesh) => triangles = list.ToArray();
        public void SetTriangles(int[] list, int submesh) => triangles = (int[])list.Clone();
        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = vertexArray[0], max = vertexArray[0];
            foreach (var v in vertexArray)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * .5f, max - min);
        }
        /// <summary>Each vertex normal is the normalised sum of its triangles' face normals.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[vertexArray.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                Vector3 face = Vector3.Cross(vertexArray[b] - vertexArray[a], vertexArray[c] - vertexArray[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }
        internal static Mesh Cube()
        {
            var m = new Mesh { name = "Cube" };
            var v = new List<Vector3>();
            foreach (int x in new[] { -1, 1 }) foreach (int y in new[] { -1, 1 }) foreach (int z in new[] { -1, 1 }) v.Add(new Vector3(x, y, z) * .5f);
            m.vertices = v.ToArray();
            m.triangles = new[] { 0, 1, 3, 0, 3, 2, 4, 6, 7, 4, 7, 5, 0, 4, 5, 0, 5, 1, 2, 3, 7, 2, 7, 6, 0, 2, 6, 0, 6, 4, 1, 5, 7, 1, 7, 3 };
            m.RecalculateNormals(); m.RecalculateBounds(); return m;
        }
        internal static Mesh Sphere()
        {
            const int rings = 8, segments = 12;
            var v = new List<Vector3>(); var t = new List<int>();
            for (int r = 0; r <= rings; r++)
                for (int s = 0; s <= segments; s++)
                {
                    float a = Mathf.PI * r / rings, b = 2 * Mathf.PI * s / segments;
                    v.Add(new Vector3(Mathf.Sin(a) * Mathf.Cos(b), Mathf.Cos(a), Mathf.Sin(a) * Mathf.Sin(b)) * .5f);
                }
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < segments; s++)
                {
                    int i = r * (segments + 1) + s, j = i + segments + 1;
                    t.AddRange(new[] { i, i + 1, j, i + 1, j + 1, j });
                }
            var m = new Mesh { name = "Sphere", vertices = v.ToArray(), triangles = t.ToArray() };
            m.RecalculateNormals(); m.RecalculateBounds(); return m;
        }
    }

    /// <summary>Holds the mesh a MeshRenderer shows.</summary>
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    /// <summary>Base of the renderers: a material and an on/off switch.</summary>
    public class Renderer : Component
    {
        internal MaterialPropertyBlock properties;
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public void SetPropertyBlock(MaterialPropertyBlock block) { properties = block?.Copy(); }
        /// <summary>Bounds in the object's own space: the text's for a TextMesh, else the mesh's.</summary>
        public Bounds localBounds
        {
            get
            {
                var text = GetComponent<TextMesh>();
                if (text != null) return text.Bounds();
                var filter = GetComponent<MeshFilter>();
                return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
            }
        }
    }

    /// <summary>Shows a MeshFilter's mesh or a TextMesh's text.</summary>
    public sealed class MeshRenderer : Renderer { }

    /// <summary>A polyline of points.</summary>
    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1;
        public float endWidth { get; set; } = 1;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 p) => points[index] = p;
        public Vector3 GetPosition(int index) => points[index];
        public void SetPositions(Vector3[] p) { for (int i = 0; i < p.Length && i < points.Length; i++) points[i] = p[i]; }
    }

    /// <summary>3D text. Its size follows fontSize × characterSize / 10 per line.</summary>
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
        public bool richText { get; set; } = true;
        public FontStyle fontStyle { get; set; }
        internal Bounds Bounds()
        {
            string[] lines = (text ?? "").Split('\n');
            float line = (fontSize == 0 ? 13 : fontSize) * characterSize * .1f;
            float width = lines.Max(l => l.Length) * line * .55f, height = lines.Length * line;
            if (string.IsNullOrEmpty(text)) width = height = 0;
            float cx = anchor is TextAnchor.UpperLeft or TextAnchor.MiddleLeft or TextAnchor.LowerLeft ? width / 2 : anchor is TextAnchor.UpperRight or TextAnchor.MiddleRight or TextAnchor.LowerRight ? -width / 2 : 0;
            float cy = anchor <= TextAnchor.UpperRight ? -height / 2 : anchor >= TextAnchor.LowerLeft ? height / 2 : 0;
            return new Bounds(new Vector3(cx, cy, 0), new Vector3(width, height, 0));
        }
    }

    /// <summary>A shader by name. The stand-in knows the built-in pipeline, URP and UI shaders,
    /// all supported; any other name is not found.</summary>
    public sealed class Shader : Object
    {
        static readonly string[] known = { "Standard", "Unlit/Color", "Unlit/Texture", "Unlit/Transparent", "UI/Default", "Sprites/Default", "Universal Render Pipeline/Lit", "Universal Render Pipeline/Unlit", "GUI/Text Shader" };
        static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();
        internal readonly HashSet<string> properties;
        internal int queue;
        Shader(string name, IEnumerable<string> properties, int queue) { this.name = name; this.properties = new HashSet<string>(properties); this.queue = queue; }
        public bool isSupported => true;
        public static Shader Find(string name)
        {
            if (!known.Contains(name)) return null;
            if (loaded.TryGetValue(name, out var s) && s != null) return s;
            bool urp = name.StartsWith("Universal");
            var props = urp ? new[] { "_BaseColor", "_BaseMap", "_Surface", "_AlphaClip", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull" } : new[] { "_Color", "_MainTex" };
            bool transparent = name is "Unlit/Transparent" or "UI/Default" or "Sprites/Default" or "GUI/Text Shader";
            if (name == "Standard") props = props.Concat(new[] { "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" }).ToArray();
            return loaded[name] = new Shader(name, props, transparent ? 3000 : 2000);
        }
    }

    /// <summary>Shader settings: colours, textures, numbers, keywords, tags and queue.</summary>
    public sealed class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        int? queue;
        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; queue = source.queue;
            foreach (var p in source.values) values[p.Key] = p.Value;
            keywords.UnionWith(source.keywords);
        }
        public Shader shader { get; }
        public int renderQueue { get => queue ?? shader.queue; set => queue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => values.TryGetValue("_MainTex", out var t) ? (Texture)t : null; set => SetTexture("_MainTex", value); }
        public bool HasProperty(string property) => shader.properties.Contains(property);
        public void SetColor(string property, Color c) => values[property] = c;
        public Color GetColor(string property) => values.TryGetValue(property, out var c) && c is Color colour ? colour : Color.white;
        public void SetTexture(string property, Texture t) => values[property] = t;
        public void SetFloat(string property, float f) => values[property] = f;
        public void SetInt(string property, int i) => values[property] = (float)i;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
    }

    /// <summary>Per-renderer colour overrides.</summary>
    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, Color> colours = new Dictionary<string, Color>();
        public void Clear() => colours.Clear();
        public void SetColor(string property, Color c) => colours[property] = c;
        public Color GetColor(string property) => colours.TryGetValue(property, out var c) ? c : default;
        internal MaterialPropertyBlock Copy() { var b = new MaterialPropertyBlock(); foreach (var p in colours) b.colours[p.Key] = p.Value; return b; }
    }

    /// <summary>Base of the textures.</summary>
    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    /// <summary>A pixel image in memory.</summary>
    public sealed class Texture2D : Texture
    {
        readonly Color[] pixels;
        static Texture2D white;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; pixels = new Color[width * height];
        }
        /// <summary>A 4×4 white texture.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null) { white = new Texture2D(4, 4) { name = "UnityWhite" }; for (int i = 0; i < 16; i++) white.pixels[i] = Color.white; }
                return white;
            }
        }
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        /// <summary>Uploads the pixels to the GPU; the stand-in has none, its pixels are already final.</summary>
        public void Apply() { }
        /// <summary>The image as an 8-bit RGBA PNG; row 0 is the bottom row, as in Unity.</summary>
        public byte[] EncodeToPNG()
        {
            var raw = new MemoryStream();
            for (int y = height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++) { var c = pixels[y * width + x]; foreach (float f in new[] { c.r, c.g, c.b, c.a }) raw.WriteByte((byte)Math.Round(Mathf.Clamp01(f) * 255)); }
            }
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Fastest, true)) z.Write(raw.ToArray());
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13]; BigEndian(header, 0, (uint)width); BigEndian(header, 4, (uint)height); header[8] = 8; header[9] = 6;
            Chunk(png, "IHDR", header); Chunk(png, "IDAT", packed.ToArray()); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }
        static void BigEndian(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }
        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8]; BigEndian(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head); s.Write(data);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in head.Skip(4).Concat(data)) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
            var tail = new byte[4]; BigEndian(tail, 0, ~crc); s.Write(tail);
        }
    }

    /// <summary>A font with its glyph atlas material.</summary>
    public sealed class Font : Object
    {
        public Font(string name) { this.name = name; material = new Material(Shader.Find("GUI/Text Shader")) { mainTexture = new Texture2D(1, 1) }; }
        public Material material { get; }
        /// <summary>The names of the font files installed on this machine.</summary>
        public static string[] GetOSInstalledFontNames()
        {
            var folders = new[] { Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts", "/usr/local/share/fonts" };
            return folders.Where(f => f.Length > 0 && Directory.Exists(f))
                .SelectMany(f => Directory.EnumerateFiles(f, "*.ttf", SearchOption.AllDirectories))
                .Select(Path.GetFileNameWithoutExtension).Distinct().ToArray();
        }
        public static Font CreateDynamicFontFromOSFont(string fontName, int size) => new Font(fontName);
    }

    /// <summary>Screen grabs. The stand-in draws nothing, so a grab is a blank frame of the screen's size.</summary>
    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height) { name = "Screenshot" };
    }

    /// <summary>Colours as HTML hex strings.</summary>
    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color c) => string.Concat(new[] { c.r, c.g, c.b }.Select(f => ((int)Math.Round(Mathf.Clamp01(f) * 255)).ToString("X2")));
        /// <summary>Reads #RGB, #RGBA, #RRGGBB or #RRGGBBAA.</summary>
        public static bool TryParseHtmlString(string s, out Color colour)
        {
            colour = Color.white;
            if (string.IsNullOrEmpty(s) || s[0] != '#') return false;
            string hex = s.Substring(1);
            if (hex.Length is 3 or 4) hex = string.Concat(hex.Select(ch => new string(ch, 2)));
            if (hex.Length is not (6 or 8) || !hex.All(Uri.IsHexDigit)) return false;
            float Part(int i) => Convert.ToInt32(hex.Substring(i * 2, 2), 16) / 255f;
            colour = new Color(Part(0), Part(1), Part(2), hex.Length == 8 ? Part(3) : 1f);
            return true;
        }
    }
}
