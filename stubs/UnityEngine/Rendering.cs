// Stand-in for the Unity engine's rendering (no Unity here): inert, nothing is drawn, but what the
// scripts set is kept so a run can read it.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        Depth = 3
    }

    [Flags]
    public enum DepthTextureMode
    {
        Depth = 1
    }

    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public enum TextureWrapMode
    {
        Clamp = 1
    }

    public class Camera : Behaviour
    {
        public RenderTexture targetTexture;
        public float fieldOfView = 60f;
        public Rect rect = new Rect(0f, 0f, 1f, 1f);
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public int cullingMask = -1;
        public bool orthographic;
        public float orthographicSize = 5f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public float depth;
        public bool useOcclusionCulling = true;
        public DepthTextureMode depthTextureMode;

        /// <summary>Nothing is drawn.</summary>
        public void Render() { }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;

        /// <summary>
        /// The depth argument is ignored and no depth buffer exists. In Unity it sets the depth
        /// buffer's bit count.
        /// </summary>
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// This always makes a new texture, where Unity may hand back a pooled one that was
        /// released earlier. ReleaseTemporary below does nothing, where Unity returns the texture
        /// to that pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0) { return new RenderTexture(width, height, depthBuffer); }

        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    /// <summary>A texture with real pixels, bottom row first as in Unity.</summary>
    public class Texture2D : Texture
    {
        private Color[] pixels;

        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// The mipChain flag is ignored and no mip levels are kept, whereas in Unity it makes the
        /// texture carry mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color[width * height];
        }

        public Color[] GetPixels() { return (Color[])pixels.Clone(); }

        public void SetPixels(Color[] colors) { pixels = (Color[])colors.Clone(); }

        public void Apply() { }

        /// <summary>Nothing is rendered, so there is nothing to read.</summary>
        public void ReadPixels(Rect source, int destX, int destY) { }

        /// <summary>No image codec stands behind the stand-in: nothing is decoded.</summary>
        public bool LoadImage(byte[] data) { return false; }

        /// <summary>No image codec stands behind the stand-in: nothing is encoded.</summary>
        public byte[] EncodeToPNG() { return null; }

        /// <summary>
        /// Unity returns the JPG-encoded bytes, but this stub returns null.
        /// </summary>
        public byte[] EncodeToJPG() { return null; }
    }

    public class Texture3D : Texture
    {
        public int depth;
        private Color[] pixels;

        public Texture3D(int width, int height, int depth, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
        }

        public void SetPixels(Color[] colors) { pixels = (Color[])colors.Clone(); }

        /// <summary>
        /// Before any SetPixels this stub has no pixel array, so GetPixels fails. In Unity it
        /// returns the texture's pixels.
        /// </summary>
        public Color[] GetPixels() { return (Color[])pixels.Clone(); }

        public void Apply() { }
    }

    public class Shader : Object
    {
        /// <summary>Any name gives a shader of that name.</summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    /// <summary>Keeps its shader, colour, textures and the values set on it.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Shader shader;
        public Color color = Color.white;
        public Texture mainTexture;
        public Vector2 mainTextureOffset;
        public Vector2 mainTextureScale = Vector2.one;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            color = source.color;
            mainTexture = source.mainTexture;
            mainTextureOffset = source.mainTextureOffset;
            mainTextureScale = source.mainTextureScale;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public void SetTexture(string propertyName, Texture value) { values[propertyName] = value; }
        public void SetFloat(string propertyName, float value) { values[propertyName] = value; }
        public void SetVector(string propertyName, Vector4 value) { values[propertyName] = value; }
        public void SetColor(string propertyName, Color value) { values[propertyName] = value; }
        public Texture GetTexture(string propertyName) { return values.TryGetValue(propertyName, out object v) ? v as Texture : null; }
        public float GetFloat(string propertyName) { return values.TryGetValue(propertyName, out object v) && v is float f ? f : 0f; }
        public Vector4 GetVector(string propertyName) { return values.TryGetValue(propertyName, out object v) && v is Vector4 f ? f : new Vector4(); }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }

        /// <summary>Nothing is drawn; true as a pass was found.</summary>
        public bool SetPass(int pass) { return true; }
    }

    public struct BoneWeight
    {
        public int boneIndex0;
        public float weight0;
    }

    /// <summary>Keeps its arrays.</summary>
    public class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        private Vector3[] normalsArray;
        private Vector4[] tangentsArray;
        private Color[] colorsArray;
        private Vector2[] uvArray;

        /// <summary>Arrays never set read back empty, as in Unity.</summary>
        public Vector3[] vertices { get { return verts; } set { verts = value ?? new Vector3[0]; } }
        /// <summary>
        /// These getters hand back the stored array itself, so writing into it changes the mesh.
        /// Unity returns a fresh copy on each read.
        /// </summary>
        public Vector3[] normals { get { return normalsArray ?? new Vector3[0]; } set { normalsArray = value; } }
        public Vector4[] tangents { get { return tangentsArray ?? new Vector4[0]; } set { tangentsArray = value; } }
        public Color[] colors { get { return colorsArray ?? new Color[0]; } set { colorsArray = value; } }
        public Vector2[] uv { get { return uvArray ?? new Vector2[0]; } set { uvArray = value; } }
        public int[] triangles = new int[0];
        public Matrix4x4[] bindposes;
        public BoneWeight[] boneWeights;
        public Bounds bounds;

        public int vertexCount { get { return verts.Length; } }

        public void Clear()
        {
            verts = new Vector3[0];
            normals = null;
            tangents = null;
            colors = null;
            uv = null;
            triangles = new int[0];
        }

        /// <summary>
        /// The submesh index is ignored and the indices replace the single triangles array. Unity
        /// sets only that submesh's triangles.
        /// </summary>
        public void SetTriangles(List<int> indices, int submesh) { triangles = indices.ToArray(); }

        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (verts.Length == 0)
            {
                bounds = new Bounds();
                return;
            }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts)
                b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>
        /// Both do nothing, so normals and tangents stay as last set. Unity computes them from the
        /// vertices and triangles.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateTangents() { }
    }

    public class MeshFilter : Component
    {
        private Mesh meshValue;

        /// <summary>A filter without a mesh makes a new one on first use, as in Unity.</summary>
        public Mesh mesh
        {
            // This returns the same Mesh as sharedMesh. Unity instead makes and assigns a copy of
            // the shared mesh on first access.
            get { return meshValue ?? (meshValue = new Mesh()); }
            set { meshValue = value; }
        }

        public Mesh sharedMesh { get { return meshValue; } set { meshValue = value; } }
    }

    public class Renderer : Component
    {
        private Material instanceMaterial;

        public bool enabled = true;
        public bool receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        public Material sharedMaterial;

        /// <summary>The renderer's own copy of the shared material, made on first use.</summary>
        public Material material
        {
            get
            {
                // sharedMaterial keeps pointing at the original here. In Unity, once the instance
                // is made, sharedMaterial returns that instance too.
                if (instanceMaterial == null)
                    instanceMaterial = sharedMaterial != null ? new Material(sharedMaterial) : new Material((Shader)null);
                return instanceMaterial;
            }
            set { instanceMaterial = value; }
        }

        /// <summary>World bounds of the mesh of the object's MeshFilter.</summary>
        public virtual Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                if (filter == null || filter.mesh == null)
                    return new Bounds(transform.position, Vector3.zero);
                return TransformBounds(filter.mesh.bounds, transform.localToWorldMatrix);
            }
        }

        internal static Bounds TransformBounds(Bounds local, Matrix4x4 m)
        {
            var result = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
            Vector3 e = local.extents;
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                result.Encapsulate(m.MultiplyPoint3x4(local.center + corner));
            }
            return result;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones;
        public Transform rootBone;
        public Bounds localBounds;
    }

    /// <summary>One copy asked of Graphics.Blit: nothing is copied, the request is kept.</summary>
    public struct BlitRecord
    {
        public Texture source;
        public RenderTexture destination;
        public Material material;
    }

    /// <summary>
    /// What the scripts asked to draw, kept for the host to read as nothing is drawn: Count is the
    /// running total, Since(count) what came after it. Only the latest entries are kept.
    /// </summary>
    public sealed class DrawLog<T>
    {
        private const int Keep = 4096;
        private readonly List<T> entries = new List<T>();
        private int dropped;

        public int Count { get { return dropped + entries.Count; } }

        public List<T> Since(int count) { return entries.GetRange(Math.Max(0, count - dropped), Count - Math.Max(count, dropped)); }

        internal void Add(T entry)
        {
            entries.Add(entry);
            if (entries.Count > 2 * Keep)
            {
                entries.RemoveRange(0, Keep);
                dropped += Keep;
            }
        }
    }

    public static class Graphics
    {
        /// <summary>The host's view: the blits asked for (nothing is copied).</summary>
        public static readonly DrawLog<BlitRecord> Blits = new DrawLog<BlitRecord>();

        public static void Blit(Texture source, RenderTexture dest) { Blit(source, dest, null); }

        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1)
        {
            Blits.Add(new BlitRecord { source = source, destination = dest, material = mat });
        }
    }

    /// <summary>Immediate-mode drawing: nothing is drawn; the vertices given are logged.</summary>
    public static class GL
    {
        public const int TRIANGLES = 4;
        public const int TRIANGLE_STRIP = 5;
        public const int LINES = 1;

        /// <summary>The host's view: the vertices given, in order.</summary>
        public static readonly DrawLog<Vector3> Vertices = new DrawLog<Vector3>();

        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Vertex(Vector3 v) { Vertices.Add(v); }
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    /// <summary>Immediate-mode GUI: nothing is drawn; the label texts are logged.</summary>
    public static class GUI
    {
        public static GUISkin skin = new GUISkin();

        /// <summary>The host's view: the label texts, in order.</summary>
        public static readonly DrawLog<string> Labels = new DrawLog<string>();

        public static void Label(Rect position, string text, GUIStyle style) { Labels.Add(text); }
    }

    /// <summary>Editor gizmos: nothing is drawn.</summary>
    public static class Gizmos
    {
        public static Color color;

        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
    }

    public class Light : Behaviour
    {
        public Color color = Color.white;
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }

    /// <summary>Plays and stops; no particles are simulated.</summary>
    public class ParticleSystem : Component
    {
        private bool playing;
        private Color startColorValue = Color.white;

        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system) { this.system = system; }

            public Color startColor { get { return system.startColorValue; } set { system.startColorValue = value; } }
        }

        public MainModule main { get { return new MainModule(this); } }

        public bool isPlaying { get { return playing; } }
        public bool isEmitting { get { return playing; } }

        public void Play() { Play(true); }
        public void Play(bool withChildren) { SetPlaying(withChildren, true); }
        public void Stop() { Stop(true); }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) { SetPlaying(withChildren, false); }

        private void SetPlaying(bool withChildren, bool value)
        {
            if (!withChildren)
            {
                playing = value;
                return;
            }
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
                ps.playing = value;
        }
    }

    /// <summary>Keeps its parameters; no animation is played.</summary>
    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();

        public void SetBool(string name, bool value) { bools[name] = value; }
        public bool GetBool(string name) { return bools.TryGetValue(name, out bool v) && v; }
    }

    public class Sprite : Object
    {
        public Rect rect;
    }

    /// <summary>A text file of the project, as the scene hands it to a script.</summary>
    public class TextAsset : Object
    {
        public TextAsset(string text) { bytes = System.Text.Encoding.UTF8.GetBytes(text); }

        public byte[] bytes { get; }
    }

    public class TerrainData : Object
    {
        public int heightmapResolution;
        /// <summary>
        /// This always returns zeros, whereas Unity returns the stored heightmap values for the
        /// given region.
        /// </summary>
        public float[,] GetHeights(int xBase, int yBase, int width, int height) { return new float[height, width]; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }

    public enum ReflectionProbeUsage
    {
        Off,
        BlendProbes
    }
}
