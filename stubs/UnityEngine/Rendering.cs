// Stand-in for the Unity engine (UnityEngine): renderers, meshes, materials, shaders, textures, sprites, lights, particles; a plain stand-in so the mod's code runs (nothing is drawn); not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    // The mod's files import this namespace but use none of its types; this keeps the namespace
    // in the assembly so their using lines compile.
    internal static partial class NamespaceMarker
    {
    }
}

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        private bool m_Enabled = true;
        private Material[] m_Materials = new Material[0];
        private MaterialPropertyBlock m_Block;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }

        /// <summary>
        /// Here isVisible is true whenever the renderer is enabled, not destroyed and active in the
        /// hierarchy, with no camera involved. In Unity it is true only while some camera renders
        /// the object.
        /// </summary>
        public bool isVisible => m_Enabled && !m_Destroyed && gameObject != null && gameObject.activeInHierarchy;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0)
                {
                    m_Materials = new Material[1];
                }
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty)
            {
                m_Block = null;
                return;
            }
            // This stub merges the new block's values into the kept block, so a property set by an
            // earlier block and absent from this one stays. Unity's SetPropertyBlock replaces the
            // earlier block as a whole.
            m_Block ??= new MaterialPropertyBlock();
            m_Block.CopyFrom(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (m_Block != null)
            {
                dest.CopyFrom(m_Block);
            }
        }
    }

    public partial class MeshRenderer : Renderer
    {
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        private Mesh m_Mesh;
        private Transform[] m_Bones = new Transform[0];
        private Transform m_RootBone;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }

        public Transform[] bones
        {
            get => (Transform[])m_Bones.Clone();
            set => m_Bones = value != null ? (Transform[])value.Clone() : new Transform[0];
        }

        public Transform rootBone { get => m_RootBone; set => m_RootBone = value; }
    }

    public partial class MeshFilter : Component
    {
        private Mesh m_Mesh;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    }

    public partial struct BoneWeight
    {
        public int boneIndex0;
        public int boneIndex1;
        public int boneIndex2;
        public int boneIndex3;
        public float weight0;
        public float weight1;
        public float weight2;
        public float weight3;
    }

    public partial class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector4[] m_Tangents = new Vector4[0];
        private Vector2[] m_UV = new Vector2[0];
        private List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        private Matrix4x4[] m_Bindposes = new Matrix4x4[0];
        private BoneWeight[] m_BoneWeights = new BoneWeight[0];
        private Bounds m_Bounds;

        public Mesh()
        {
        }

        public bool isReadable { get; private set; } = true;

        public int vertexCount => m_Vertices.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set
            {
                // As in Unity, the first vertices a mesh gets set its bounds.
                bool first = m_Vertices.Length == 0;
                m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
                if (first)
                {
                    RecalculateBounds();
                }
            }
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_Normals.Clone();
            set => m_Normals = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set => m_UV = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }

        // All sub-meshes' triangles together; setting makes one sub-mesh.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] sub in m_SubMeshes)
                {
                    all.AddRange(sub);
                }
                return all.ToArray();
            }
            // This stub stores the indices without checking their range. Unity refuses a triangle
            // array that points past the vertex count and reports an error.
            set
            {
                // As in Unity, assigning triangles recalculates the bounds.
                m_SubMeshes = new List<int[]> { value != null ? (int[])value.Clone() : new int[0] };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count < value)
                {
                    m_SubMeshes.Add(new int[0]);
                }
                if (value >= 0 && m_SubMeshes.Count > value)
                {
                    m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
                }
            }
        }

        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();

        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])m_Bindposes.Clone();
            set => m_Bindposes = value != null ? (Matrix4x4[])value.Clone() : new Matrix4x4[0];
        }

        public BoneWeight[] boneWeights
        {
            get => (BoneWeight[])m_BoneWeights.Clone();
            set => m_BoneWeights = value != null ? (BoneWeight[])value.Clone() : new BoneWeight[0];
        }

        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                m_Bounds = default;
                return;
            }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices)
            {
                b.Encapsulate(v);
            }
            m_Bounds = b;
        }

        // Each vertex gets the normalised sum of the normals of the triangles around it.
        public void RecalculateNormals()
        {
            var sums = new Vector3[m_Vertices.Length];
            foreach (int[] sub in m_SubMeshes)
            {
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    Vector3 a = m_Vertices[sub[i]], b = m_Vertices[sub[i + 1]], c = m_Vertices[sub[i + 2]];
                    Vector3 n = Vector3.Cross(b - a, c - a);
                    sums[sub[i]] += n;
                    sums[sub[i + 1]] += n;
                    sums[sub[i + 2]] += n;
                }
            }
            for (int i = 0; i < sums.Length; i++)
            {
                sums[i] = sums[i].normalized;
            }
            m_Normals = sums;
        }

        // Tangents along the direction u grows, from the uvs of the triangles around each vertex.
        public void RecalculateTangents()
        {
            var tangents = new Vector4[m_Vertices.Length];
            if (m_UV.Length != m_Vertices.Length)
            {
                m_Tangents = tangents;
                return;
            }
            var sums = new Vector3[m_Vertices.Length];
            foreach (int[] sub in m_SubMeshes)
            {
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    int i0 = sub[i], i1 = sub[i + 1], i2 = sub[i + 2];
                    Vector3 e1 = m_Vertices[i1] - m_Vertices[i0];
                    Vector3 e2 = m_Vertices[i2] - m_Vertices[i0];
                    Vector2 d1 = m_UV[i1] - m_UV[i0];
                    Vector2 d2 = m_UV[i2] - m_UV[i0];
                    float det = d1.x * d2.y - d2.x * d1.y;
                    if (Math.Abs(det) < 1E-12f)
                    {
                        continue;
                    }
                    Vector3 t = (e1 * d2.y - e2 * d1.y) / det;
                    sums[i0] += t;
                    sums[i1] += t;
                    sums[i2] += t;
                }
            }
            for (int i = 0; i < sums.Length; i++)
            {
                Vector3 n = i < m_Normals.Length ? m_Normals[i] : Vector3.up;
                Vector3 t = (sums[i] - n * Vector3.Dot(n, sums[i])).normalized;
                // The w component is always 1 here. Unity stores +1 or -1 in w to give the
                // handedness of the tangent frame, so mirrored uvs come out differently.
                tangents[i] = new Vector4(t.x, t.y, t.z, 1f);
            }
            m_Tangents = tangents;
        }

        internal override Object CloneObject()
        {
            var copy = (Mesh)base.CloneObject();
            copy.m_SubMeshes = new List<int[]>(m_SubMeshes);
            return copy;
        }
    }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<int, object> Globals = new Dictionary<int, object>();

        internal readonly HashSet<int> m_Properties = new HashSet<int>();

        private Shader(string name)
        {
            this.name = name;
        }

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id))
            {
                id = Ids.Count + 1;
                Ids[name] = id;
            }
            return id;
        }

        public static Shader Find(string name)
        {
            // In this stub any name yields a shader, created and cached on first request. Unity's
            // Shader.Find returns null for a shader it cannot find.
            if (!Shaders.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader(name);
                Shaders[name] = shader;
            }
            return shader;
        }

        public static float GetGlobalFloat(int nameID) => Globals.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
        public static Vector4 GetGlobalVector(int nameID) => Globals.TryGetValue(nameID, out object v) && v is Vector4 f ? f : Vector4.zero;

        internal static void ResetGlobals()
        {
            Globals.Clear();
            Shaders.Clear();
        }
    }

    public partial class Material : Object
    {
        private Shader m_Shader;
        private Dictionary<int, object> m_Values = new Dictionary<int, object>();
        private HashSet<string> m_Keywords = new HashSet<string>();
        private int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            m_Shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get => m_Shader; set => m_Shader = value; }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            m_Shader = mat.m_Shader;
            m_Values = new Dictionary<int, object>(mat.m_Values);
            m_Keywords = new HashSet<string>(mat.m_Keywords);
            m_RenderQueue = mat.m_RenderQueue;
        }

        /// <summary>
        /// In this stub, a value set on the material makes this true even when its shader lacks the
        /// property. Unity asks only the shader.
        /// </summary>
        public bool HasProperty(int nameID) => m_Values.ContainsKey(nameID) || (m_Shader != null && m_Shader.m_Properties.Contains(nameID));

        public void SetColor(string name, Color value) => m_Values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => m_Values[nameID] = value;
        public Color GetColor(int nameID) => m_Values.TryGetValue(nameID, out object v) ? v is Color c ? c : v is Vector4 w ? (Color)w : default : default;
        public void SetFloat(string name, float value) => m_Values[Shader.PropertyToID(name)] = value;
        public float GetFloat(int nameID) => m_Values.TryGetValue(nameID, out object v) ? v is float f ? f : v is int i ? i : 0f : 0f;
        public void SetTexture(int nameID, Texture value) => m_Values[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_Values.TryGetValue(nameID, out object v) ? v as Texture : null;

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);

        internal override Object CloneObject()
        {
            var copy = (Material)base.CloneObject();
            copy.CopyPropertiesFromMaterial(this);
            return copy;
        }
    }

    public sealed partial class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

        public bool isEmpty => m_Values.Count == 0;

        public void Clear() => m_Values.Clear();

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            foreach (KeyValuePair<int, object> pair in other.m_Values)
            {
                m_Values[pair.Key] = pair.Value;
            }
        }

        public bool HasProperty(int nameID) => m_Values.ContainsKey(nameID);
        public void SetColor(int nameID, Color value) => m_Values[nameID] = value;
        public Color GetColor(int nameID) => m_Values.TryGetValue(nameID, out object v) ? v is Color c ? c : v is Vector4 w ? (Color)w : default : default;
        public void SetFloat(int nameID, float value) => m_Values[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_Values.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public partial class Texture : Object
    {
        private int m_Width;
        private int m_Height;
        private FilterMode m_FilterMode = FilterMode.Bilinear;
        private TextureWrapMode m_WrapMode = TextureWrapMode.Repeat;

        public virtual int width { get => m_Width; set => m_Width = value; }

        public virtual int height { get => m_Height; set => m_Height = value; }

        public FilterMode filterMode { get => m_FilterMode; set => m_FilterMode = value; }

        public TextureWrapMode wrapMode { get => m_WrapMode; set => m_WrapMode = value; }

    }

    public partial class Texture2D : Texture
    {
        private Color32[] m_Pixels;
        private TextureFormat m_Format;
        private bool m_MipChain;
        private bool m_Linear;
        private bool m_Readable = true;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Format = textureFormat;
            m_MipChain = mipChain;
            m_Linear = linear;
            Resize(width, height);
        }

        internal void Resize(int w, int h)
        {
            base.width = w;
            base.height = h;
            m_Pixels = new Color32[Math.Max(0, w * h)];
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != m_Pixels.Length)
            {
                throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data available in the source array.");
            }
            Array.Copy(colors, m_Pixels, colors.Length);
        }

        /// <summary>
        /// This stub ignores updateMipmaps and uploads nothing; only makeNoLongerReadable has an
        /// effect. Unity copies the pixels to the GPU and rebuilds mipmaps when asked.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable)
            {
                m_Readable = false;
            }
        }

        internal void MarkUnreadable()
        {
            m_Readable = false;
        }

        internal override Object CloneObject()
        {
            var copy = (Texture2D)base.CloneObject();
            copy.m_Pixels = (Color32[])m_Pixels.Clone();
            return copy;
        }
    }

    public static partial class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Reads the size from a PNG's IHDR; the pixels are not decoded. False for what is not a PNG.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length < 24)
            {
                return false;
            }
            for (int i = 0; i < PngSignature.Length; i++)
            {
                if (data[i] != PngSignature[i])
                {
                    return false;
                }
            }
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R')
            {
                return false;
            }
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0)
            {
                return false;
            }
            // After the resize every pixel holds the default zero colour. JPEG data returns false
            // here, though Unity's LoadImage decodes both PNG and JPEG into the texture.
            tex.Resize(w, h);
            if (markNonReadable)
            {
                tex.MarkUnreadable();
            }
            return true;
        }
    }

    public partial class Sprite : Object
    {
        private Texture2D m_Texture;
        private Rect m_Rect;
        private Vector2 m_Pivot;
        private float m_PixelsPerUnit = 100f;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        // The pivot is given as a fraction of the rect; the sprite keeps it in pixels, as Unity does.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null)
            {
                return null;
            }
            return new Sprite
            {
                m_Texture = texture,
                m_Rect = rect,
                m_Pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                m_PixelsPerUnit = pixelsPerUnit,
            };
        }

        public Texture2D texture => m_Texture;
    }

    public enum LightType
    {
        Point = 2,
    }

    public enum LightShadows
    {
        None,
    }

    public partial class Light : Behaviour
    {
        private LightType m_Type = LightType.Point;
        private Color m_Color = Color.white;
        private float m_Intensity = 1f;
        private float m_Range = 10f;
        private LightShadows m_Shadows = LightShadows.None;

        public LightType type { get => m_Type; set => m_Type = value; }
        public Color color { get => m_Color; set => m_Color = value; }
        public float intensity { get => m_Intensity; set => m_Intensity = value; }
        public float range { get => m_Range; set => m_Range = value; }
        public LightShadows shadows { get => m_Shadows; set => m_Shadows = value; }
    }

    public enum ParticleSystemShapeType
    {
        Cone = 4,
        Mesh = 6,
    }

    // Nothing is simulated: it keeps its settings and whether it plays.
    public partial class ParticleSystem : Component
    {
        private bool m_EmissionEnabled = true;
        private float m_RateOverTime = 10f;
        private ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        private Mesh m_ShapeMesh;
        private bool m_PlayOnAwake = true;
        private bool m_Playing;

        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);

        internal override void OnEngineAwake()
        {
            if (m_PlayOnAwake)
            {
                m_Playing = true;
            }
        }

        public partial struct EmissionModule
        {
            private readonly ParticleSystem m_System;

            internal EmissionModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled { get => m_System.m_EmissionEnabled; set => m_System.m_EmissionEnabled = value; }

            public float rateOverTimeMultiplier { get => m_System.m_RateOverTime; set => m_System.m_RateOverTime = value; }
        }

        public partial struct ShapeModule
        {
            private readonly ParticleSystem m_System;

            internal ShapeModule(ParticleSystem system)
            {
                m_System = system;
            }

            public ParticleSystemShapeType shapeType { get => m_System.m_ShapeType; set => m_System.m_ShapeType = value; }

            public Mesh mesh { get => m_System.m_ShapeMesh; set => m_System.m_ShapeMesh = value; }
        }

    }

    public static partial class RenderSettings
    {
        public static bool fog { get; set; } = true;
    }
}
