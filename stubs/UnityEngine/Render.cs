// Stand-in for the Unity engine (no registry serves it): renderers, meshes, materials, textures, lights,
// cameras and 3D text. Nothing is drawn; bounds, the camera's rays and the object state are real.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
        public bool isReadable { get; set; } = true;
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public int lodCount => 1;
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) return;
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// Does nothing here; Unity computes the mesh's normals from its triangles.
        /// </summary>
        public void RecalculateNormals() { }

        static readonly Dictionary<PrimitiveType, Mesh> s_Primitives = new Dictionary<PrimitiveType, Mesh>();
        internal static Mesh Primitive(PrimitiveType t)
        {
            if (s_Primitives.TryGetValue(t, out var m)) return m;
            var size = t switch
            {
                PrimitiveType.Cylinder => new Vector3(1, 2, 1),
                PrimitiveType.Capsule => new Vector3(1, 2, 1),
                PrimitiveType.Quad => new Vector3(1, 1, 0),
                PrimitiveType.Plane => new Vector3(10, 0, 10),
                _ => Vector3.one,
            };
            return s_Primitives[t] = new Mesh { name = t.ToString(), bounds = new Bounds(Vector3.zero, size) };
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Reading mesh gives the shared mesh itself. Unity gives this filter its own copy, made on
        /// first access.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// True whenever the renderer is enabled and its object is active. Unity's isVisible is
        /// true only while some camera draws the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
        /// <summary>
        /// Like materials below, this gives back the shared material itself. Unity's material and
        /// materials make per-renderer copies on first access.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public short forceMeshLod { get; set; } = -1;

        protected virtual Bounds LocalBounds
        {
            get { var f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero); }
        }

        public Bounds localBounds => LocalBounds;

        // The world box around the mesh's box, as the engine gives it.
        public Bounds bounds
        {
            get
            {
                var box = LocalBounds;
                var b = new Bounds(transform.TransformPoint(box.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) == 0 ? box.min.x : box.max.x, (i & 2) == 0 ? box.min.y : box.max.y, (i & 4) == 0 ? box.min.z : box.max.z)));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        protected override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds;
    }

    public class LineRenderer : Renderer
    {
        public int positionCount { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public void SetPosition(int i, Vector3 p) { }
        public void SetPositions(Vector3[] p) { positionCount = p.Length; }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        public static Shader Find(string name) => s_Shaders.TryGetValue(name, out var s) ? s : s_Shaders[name] = new Shader { name = name };
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> m_Props = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; color = source.color; mainTexture = source.mainTexture; m_Props = new Dictionary<string, object>(source.m_Props); }
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; } = 2000;
        public void SetFloat(string n, float v) => m_Props[n] = v;
        /// <summary>
        /// A value set by ID is stored under the ID's digits, so GetFloat by name does not find it,
        /// and SetColor by ID leaves color unchanged. In Unity an ID and its name reach the same
        /// property.
        /// </summary>
        public void SetFloat(int n, float v) => m_Props[n.ToString()] = v;
        /// <summary>
        /// If the name was last set with SetInt, this cast throws InvalidCastException here. Unity
        /// returns the integer as a float.
        /// </summary>
        public float GetFloat(string n) => m_Props.TryGetValue(n, out var v) ? (float)v : 0f;
        public void SetInt(string n, int v) => m_Props[n] = v;
        public void SetColor(string n, Color v) { m_Props[n] = v; if (n == "_Color" || n == "_BaseColor") color = v; }
        public void SetColor(int n, Color v) => m_Props[n.ToString()] = v;
        public Color GetColor(string n) => m_Props.TryGetValue(n, out var v) ? (Color)v : color;
        public void SetTexture(string n, Texture t) { m_Props[n] = t; if (n == "_MainTex") mainTexture = t; }
        /// <summary>
        /// Always true here; Unity answers from the shader's properties.
        /// </summary>
        public bool HasProperty(string n) => true;
        public void EnableKeyword(string k) { }
        public void DisableKeyword(string k) { }
        public void SetOverrideTag(string tag, string value) { }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; }
    }

    public class Texture2D : Texture
    {
        Color32[] m_Pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; m_Pixels = new Color32[width * height]; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true, bool linear = false) : this(width, height) { }
        static Texture2D s_White;
        public static Texture2D whiteTexture => s_White ??= Solid(Color.white, "white");
        public static Texture2D blackTexture => Solid(Color.black, "black");
        static Texture2D Solid(Color c, string n) { var t = new Texture2D(4, 4) { name = n }; for (int i = 0; i < 16; i++) t.m_Pixels[i] = c; return t; }
        public void SetPixel(int x, int y, Color c) => m_Pixels[y * width + x] = c;
        public Color GetPixel(int x, int y) => m_Pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixels(Color[] c) { for (int i = 0; i < c.Length && i < m_Pixels.Length; i++) m_Pixels[i] = c[i]; }
        public void SetPixels32(Color32[] c) { Array.Copy(c, m_Pixels, Math.Min(c.Length, m_Pixels.Length)); }
        public Color32[] GetPixels32() => (Color32[])m_Pixels.Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        /// <summary>
        /// Here any non-empty data counts as loaded, and the size and pixels stay as they were.
        /// Unity decodes the image into the texture, resizes it, and returns false when decoding
        /// fails.
        /// </summary>
        public bool LoadImage(byte[] data) => data != null && data.Length > 0;
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public bool Create() => true;
        public void Release() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture?.name ?? "" };
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float shadowStrength { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public static Camera main =>
            Host.AllObjects.Where(g => g && g.activeInHierarchy && g.tag == "MainCamera")
                .Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);
        public static Camera current => main;
        public static Camera[] allCameras => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        public float aspect => (float)pixelWidth / pixelHeight;
        /// <summary>
        /// Always the screen size here; Unity uses the target texture's size when one is set.
        /// </summary>
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public Rect pixelRect => new Rect(0, 0, Screen.width, Screen.height);

        // A perspective ray from the camera through a screen point (pixels, origin bottom left).
        public Ray ScreenPointToRay(Vector3 p)
        {
            var nx = p.x / pixelWidth * 2f - 1f;
            var ny = p.y / pixelHeight * 2f - 1f;
            var tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var dir = new Vector3(nx * tan * aspect, ny * tan, 1f);
            return new Ray(transform.position, transform.rotation * dir);
        }
        public Ray ViewportPointToRay(Vector3 p) => ScreenPointToRay(new Vector3(p.x * pixelWidth, p.y * pixelHeight, p.z));
        public Vector3 WorldToScreenPoint(Vector3 w)
        {
            var local = Quaternion.Inverse(transform.rotation) * (w - transform.position);
            var tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Mathf.Abs(local.z) < 1e-6f) return new Vector3(0, 0, local.z);
            var nx = local.x / (local.z * tan * aspect);
            var ny = local.y / (local.z * tan);
            return new Vector3((nx + 1f) * 0.5f * pixelWidth, (ny + 1f) * 0.5f * pixelHeight, local.z);
        }
        public Vector3 WorldToViewportPoint(Vector3 w) { var s = WorldToScreenPoint(w); return new Vector3(s.x / pixelWidth, s.y / pixelHeight, s.z); }
        public Vector3 ScreenToWorldPoint(Vector3 p) { var r = ScreenPointToRay(p); return r.GetPoint(p.z); }
    }

    public sealed class LightProbes : Object { public static void TetrahedralizeAsync() { } }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static Color ambientLight { get; set; }
        public static float ambientIntensity { get; set; } = 1f;
        public static Material skybox { get; set; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
        public static Light sun { get; set; }
    }

    public static class Graphics
    {
        /// <summary>
        /// Copies nothing here; Unity draws the source into the destination.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class Font : Object
    {
        public Material material { get; set; }
        public int fontSize { get; set; }
        public Font() { }
        public Font(string name) { this.name = name; }
        public static Font CreateDynamicFontFromOSFont(string name, int size) => new Font(name) { fontSize = size };
        /// <summary>
        /// A fixed list here; Unity lists the fonts installed on the system.
        /// </summary>
        public static string[] GetOSInstalledFontNames() => new[] { "Arial" };
    }

    // 3D text: nothing is drawn, and the runner reads the text of the active ones.
    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public float lineSpacing { get; set; } = 1f;
        public FontStyle fontStyle { get; set; }
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
        public float offsetZ { get; set; }
        public bool richText { get; set; } = true;
        public float tabSize { get; set; } = 4f;
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
}

namespace UnityEngine.Rendering.PostProcessing
{
    public sealed class PostProcessLayer : MonoBehaviour
    {
        public enum Antialiasing { None, FastApproximateAntialiasing, SubpixelMorphologicalAntialiasing, TemporalAntialiasing }
        public Antialiasing antialiasingMode;
        public LayerMask volumeLayer;
        public Transform volumeTrigger;
        public void Init(PostProcessResources resources) { }
    }
    public sealed class PostProcessVolume : MonoBehaviour
    {
        public bool isGlobal;
        public float weight = 1f;
        public float priority;
        public PostProcessProfile profile;
        public PostProcessProfile sharedProfile;
    }
    public sealed class PostProcessProfile : ScriptableObject { }
    public sealed class PostProcessResources : ScriptableObject { }
}
