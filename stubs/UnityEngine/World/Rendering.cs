// Stand-in for the Unity engine's rendering components and assets (Renderer and its kinds,
// Material, MaterialPropertyBlock, Shader, Mesh, MeshFilter, LODGroup, Camera, Light,
// ParticleSystem), written from this program's calls only: they hold their values and draw nothing.
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        bool instanced;
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        /// <summary>
        /// Only checks enabled, forceRenderingOff and active state, while in Unity isVisible is
        /// true only when some camera actually renders the renderer.
        /// </summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;
        /// <summary>
        /// The getter keeps only the size of localBounds and centres it on the transform's
        /// position, so a set centre, rotation and scale are lost; Unity works the bounds out from
        /// the mesh and transform.
        /// </summary>
        public Bounds bounds { get => new Bounds(transform.position, localBounds.size); set => localBounds = value; }
        public Bounds localBounds { get; set; }
        public int sortingOrder { get; set; }
        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set { shared = (Material[])(value ?? new Material[0]).Clone(); instanced = false; } }
        // The first read of material(s) gives this renderer its own copies, as the engine does.
        public Material material { get => materials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        public Material[] materials
        {
            get { if (!instanced) { shared = shared.Select(m => m == null ? null : new Material(m)).ToArray(); instanced = true; } return (Material[])shared.Clone(); }
            set => sharedMaterials = value;
        }
        MaterialPropertyBlock block;
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties?.Copy();
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.Clear(); if (block != null) dest.CopyFrom(block); }
    }
    public class MeshRenderer : Renderer { }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public class SkinnedMeshRenderer : Renderer
    {
        readonly Dictionary<int, float> weights = new Dictionary<int, float>();
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        public bool forceMatrixRecalculationPerRender { get; set; }
        public float GetBlendShapeWeight(int index) => weights.TryGetValue(index, out var w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) => weights[index] = value;
    }
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }
    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[2];
        public int positionCount { get => points.Length; set => System.Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < positions.Length && i < points.Length; i++) points[i] = positions[i]; }
    }
    public class TrailRenderer : Renderer { }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        /// <summary>
        /// Ids here count up from 1 in the order names are first asked for, so they are not the
        /// engine's values and depend on call order.
        /// </summary>
        public static int PropertyToID(string name) { lock (ids) { if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1; return id; } }
    }

    // Values by property id; names go through Shader.PropertyToID so both forms meet.
    internal sealed class PropertyStore
    {
        internal Dictionary<int, object> values = new Dictionary<int, object>();
        internal T Get<T>(int id, T fallback) => values.TryGetValue(id, out var v) && v is T t ? t : fallback;
    }
    public class Material : Object
    {
        readonly PropertyStore store = new PropertyStore();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Shader shader;
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            store.values = new Dictionary<int, object>(source.store.values); keywords.UnionWith(source.keywords);
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => store.values[id] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => store.Get(id, default(Color));
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => store.values[id] = value;
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int id, Vector4 value) => store.values[id] = value;
        public void SetMatrix(int id, Matrix4x4 value) => store.values[id] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => store.values[id] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => store.Get<Texture>(id, null);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }
    public sealed class MaterialPropertyBlock
    {
        Dictionary<int, object> values = new Dictionary<int, object>();
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public void Clear() => values.Clear();
        internal MaterialPropertyBlock Copy() => new MaterialPropertyBlock { values = new Dictionary<int, object>(values) };
        internal void CopyFrom(MaterialPropertyBlock b) { foreach (var kv in b.values) values[kv.Key] = kv.Value; }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        Vector3[] normals = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        // Meshes with blend shapes come from model assets, which are not shipped here.
        public int blendShapeCount => 0;
        public string GetBlendShapeName(int index) => throw new System.ArgumentOutOfRangeException(nameof(index));
        public int GetBlendShapeIndex(string name) => -1;
        public void SetVertices(List<Vector3> v) { vertices = v.ToArray(); RecalculateBounds(); }
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        /// <summary>
        /// The submesh index is ignored and the whole triangle list is replaced, while Unity sets
        /// only the given submesh.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void SetTriangles(int[] t, int submesh) => triangles = (int[])t.Clone();
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Reading mesh gives the shared mesh itself, while Unity makes an instance of it for this
        /// filter on first read.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
    }
    public class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        public void SetLODs(LOD[] value) => lods = (LOD[])value.Clone();
        /// <summary>
        /// Does nothing here; Unity recomputes the group's bounds from its renderers.
        /// </summary>
        public void RecalculateBounds() { }
    }

    public sealed class Camera : Behaviour
    {
        float? aspectSet;
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));
        public float fieldOfView { get; set; } = 60f;
        public float orthographicSize { get; set; } = 5f;
        // Physical camera: focal length in mm over a 24 mm sensor height.
        public float focalLength { get => 12f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad); set => fieldOfView = 2f * Mathf.Atan(12f / value) * Mathf.Rad2Deg; }
        public float aspect { get => aspectSet ?? (targetTexture != null ? (float)targetTexture.width / targetTexture.height : (float)Screen.width / Screen.height); set => aspectSet = value; }
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        int pixelWidth => targetTexture?.width ?? Screen.width;
        int pixelHeight => targetTexture?.height ?? Screen.height;
        public void Render() { }
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var p = transform.InverseTransformPoint(position);
            float h = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return p.z == 0 ? new Vector3(0.5f, 0.5f, 0) : new Vector3(0.5f + p.x / (p.z * h * aspect) * 0.5f, 0.5f + p.y / (p.z * h) * 0.5f, p.z);
        }
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float h = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            // The ray starts at the camera's position, while Unity's ray starts on the near clip
            // plane.
            var d = new Vector3((pos.x / pixelWidth * 2f - 1f) * h * aspect, (pos.y / pixelHeight * 2f - 1f) * h, 1f);
            return new Ray(transform.position, transform.TransformDirection(d).normalized);
        }
    }
    public sealed class Light : Behaviour { }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public sealed class ParticleSystem : Component
    {
        bool playing;
        public MainModule main => new MainModule(this);
        ParticleSystemStopAction stopAction;
        public void Play() => playing = true;
        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) => this.ps = ps;
            public ParticleSystemStopAction stopAction { get => ps.stopAction; set => ps.stopAction = value; }
        }
    }
}
