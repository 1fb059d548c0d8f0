// Stand-in for UnityEngine's rendering assets and components (textures, materials, shaders, meshes, renderers, cameras, lights, fonts, particles).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, BGRA32 = 14 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    // Pixels are kept in memory (row 0 at the bottom, as in Unity); Apply has no GPU to upload to.
    public class Texture2D : Texture
    {
        private Color32[] _px;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = Math.Max(1, width); this.height = Math.Max(1, height);
            _px = new Color32[this.width * this.height];
        }
        private static Texture2D _white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white != null) return _white;
                _white = new Texture2D(4, 4) { name = "UnityWhite", hideFlags = HideFlags.HideAndDontSave };
                for (int i = 0; i < _white._px.Length; i++) _white._px[i] = Color.white;
                return _white;
            }
        }
        private int Index(int x, int y)
        {
            x = wrapMode == TextureWrapMode.Repeat ? ((x % width) + width) % width : Mathf.Clamp(x, 0, width - 1);
            y = wrapMode == TextureWrapMode.Repeat ? ((y % height) + height) % height : Mathf.Clamp(y, 0, height - 1);
            return y * width + x;
        }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) _px[y * width + x] = color; }
        public Color GetPixel(int x, int y) => _px[Index(x, y)];
        /// <summary>
        /// A shorter array fills only the first pixels and keeps the rest, and a longer one is cut
        /// off. Unity rejects an array whose length is not width times height.
        /// </summary>
        public void SetPixels32(Color32[] colors) { Array.Copy(colors, _px, Math.Min(colors.Length, _px.Length)); }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        /// <summary>
        /// The pivot is kept as passed, in the 0 to 1 range of the rect, while Unity's Sprite.pivot
        /// gives it in pixels. A pivot of (0.5, 0.5) on a 64 by 64 rect reads back as (0.5, 0.5)
        /// here and as (32, 32) in Unity.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
    }

    // A shader is known by its name: Find gives one shader object per name.
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any non-empty name yields a shader, where Unity's Find gives null for a name that no
            // shader has.
            if (!Found.TryGetValue(name, out var s) || s == null) Found[name] = s = new Shader { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            return s;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _v = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var kv in source._v) _v[kv.Key] = kv.Value;
        }
        private T Get<T>(string n, T fallback) => _v.TryGetValue(n, out var v) && v is T t ? t : fallback;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// True only once the property has been set on this material or copied from its source.
        /// Unity answers from the shader's declared properties.
        /// </summary>
        public bool HasProperty(string name) => _v.ContainsKey(name);
        public void SetColor(string name, Color value) => _v[name] = value;
        public Color GetColor(string name) => Get(name, Color.white);
        public void SetFloat(string name, float value) => _v[name] = value;
        public void SetInt(string name, int value) => _v[name] = (float)value;
        public void SetTexture(string name, Texture value) => _v[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> _v = new Dictionary<string, object>();
        public void SetColor(string name, Color value) => _v[name] = value;
        public Color GetColor(string name) => _v.TryGetValue(name, out var v) && v is Color c ? c : default;
    }

    public sealed class Mesh : Object
    {
        public int subMeshCount { get; set; } = 1;
        public Bounds bounds { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        private Material[] _mats = new Material[0];
        private bool _enabled = true;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get => _mats.Length > 0 ? _mats[0] : null; set => _mats = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])_mats.Clone(); set => _mats = value ?? new Material[0]; }
        // The first read of material gives the renderer its own copy, as Unity does.
        private bool _own;
        public Material material
        {
            get
            {
                if (!_own && sharedMaterial != null) { _mats[0] = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" }; _own = true; }
                return sharedMaterial;
            }
            set { sharedMaterial = value; _own = true; }
        }
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        // World bounds: the mesh's bounds moved by the transform, or a point at the transform without a mesh.
        public virtual Bounds bounds
        {
            get
            {
                var mesh = this is SkinnedMeshRenderer s ? s.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                var lb = mesh.bounds; var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(lb.min), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? lb.min.x : lb.max.x, (i & 2) == 0 ? lb.min.y : lb.max.y, (i & 4) == 0 ? lb.min.z : lb.max.z)));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _points = new Vector3[0];
        public int positionCount { get => _points.Length; set => Array.Resize(ref _points, Math.Max(0, value)); }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public void SetPosition(int index, Vector3 position) => _points[index] = position;
        public Vector3 GetPosition(int index) => _points[index];
        public void SetPositions(Vector3[] positions) { positionCount = positions.Length; Array.Copy(positions, _points, positions.Length); }
    }

    public enum LightType { Spot, Directional, Point, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    // A plain perspective camera: the view is the transform's, the projection the field of view and aspect.
    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;
        public static Camera current => null; // only set while a camera renders, and nothing renders here
        // The first enabled camera tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (var c in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        private float TanHalf => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        // z is the depth along the view axis (negative behind the camera).
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = l.z * TanHalf;
            if (h == 0f) h = 1e-6f;
            return new Vector3(l.x / (h * aspect) * 0.5f + 0.5f, l.y / h * 0.5f + 0.5f, l.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float z = position.z;
            var l = new Vector3((position.x * 2f - 1f) * z * TanHalf * aspect, (position.y * 2f - 1f) * z * TanHalf, z);
            return transform.position + transform.rotation * l;
        }
        public Vector3 ScreenToViewportPoint(Vector3 position) => new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z);
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));
        public Ray ViewportPointToRay(Vector3 pos)
        {
            var origin = ViewportToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            return new Ray(origin, (origin - transform.position).normalized);
        }
        public Ray ScreenPointToRay(Vector3 pos) => ViewportPointToRay(ScreenToViewportPoint(pos));
    }

    // Nothing is drawn: there is no renderer behind the stand-in.
    public static class Graphics
    {
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, bool castShadows, bool receiveShadows, bool useLightProbes) { }
    }

    // A dynamic font made from an OS font name; glyph textures are not built, so textureRebuilt never fires.
    public sealed class Font : Object
    {
        public string[] fontNames { get; set; }
        public int fontSize { get; private set; }
        public bool dynamic { get; private set; }
        public static event Action<Font> textureRebuilt { add { } remove { } }
        public Font() { }
        public Font(string name) { this.name = name; }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
            => new Font(fontname) { fontNames = new[] { fontname }, fontSize = size, dynamic = true };
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
            => new Font(fontnames.Length > 0 ? fontnames[0] : "") { fontNames = fontnames, fontSize = size, dynamic = true };
        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal) { }
    }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha; public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum CullMode { Off, Front, Back }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
}

namespace UnityEngine
{
    // Every live object counts as loaded; there are no asset files behind Load.
    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(System.Type type) => Object.Find<Object>(type, true, false).ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Find<T>(typeof(T), true, false).ToArray();
        public static Object Load(string path) => null;
        public static T Load<T>(string path) where T : Object => null;
    }
}
