// Stand-in for UnityEngine's rendering data: meshes, renderers, lines, shaders, materials,
// textures and sprites hold what they are given; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Mesh : Object
    {
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<int[]> triangles = new List<int[]>();
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }

        public int subMeshCount
        {
            get => triangles.Count;
            // Setting a smaller count leaves the list unchanged here, whereas Unity drops the
            // extra submeshes.
            set { while (triangles.Count < value) triangles.Add(new int[0]); }
        }

        public void SetVertices(List<Vector3> list) { vertices.Clear(); vertices.AddRange(list); }
        /// <summary>
        /// Normals and UVs are discarded here, whereas Unity stores them on the mesh.
        /// </summary>
        public void SetNormals(List<Vector3> list) { }
        public void SetUVs(int channel, List<Vector2> list) { }

        public void SetTriangles(int[] list, int submesh, bool calculateBounds)
        {
            // An out-of-range index throws here; Unity logs an error instead of throwing.
            if (Array.Exists(list, i => i < 0 || i >= vertices.Count)) throw new ArgumentException("Triangle index out of range");
            triangles[submesh] = list;
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (vertices.Count == 0) { bounds = default; return; }
            Bounds b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];
        public bool useWorldSpace { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPositions(Vector3[] points) => Array.Copy(points, positions, Math.Min(points.Length, positions.Length));
        public Vector3 GetPosition(int index) => positions[index];
    }

    /// <summary>
    /// Find here returns a new shader for any name, whereas Unity returns null when no shader has
    /// that name.
    /// </summary>
    public class Shader : Object
    {
        /// <summary>Every shader name is known.</summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        private static readonly string[] Standard = { "_MainTex", "_Color", "_Metallic", "_Glossiness" };

        public Material(Shader shader) => this.shader = shader;
        public Shader shader { get; }
        public Color color { get; set; } = Color.white;
        public bool HasProperty(string name) => properties.ContainsKey(name) || Array.IndexOf(Standard, name) >= 0;
        public void SetTexture(string name, Texture2D value) => properties[name] = value;
        public void SetColor(string name, Color value) => properties[name] = value;
        public void SetFloat(string name, float value) => properties[name] = value;
    }

    public class Texture2D : Object
    {
        private byte[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false)
        {
            this.width = width;
            this.height = height;
            this.format = format;
        }

        public int width { get; }
        public int height { get; }
        public TextureFormat format { get; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; }

        public void SetPixelData(byte[] data, int mipLevel)
        {
            if (data.Length < width * height * (format == TextureFormat.RGB24 ? 3 : 4)) throw new ArgumentException("Pixel data too small");
            pixels = data;
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) pixels = null;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot is ignored here, whereas Unity keeps it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text { get; set; } = "";
    }
}
