// Stand-in for Unity's renderer, light and camera components: not the real UnityEngine.
using System;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum RenderQueue { Geometry = 2000 }
}

namespace UnityEngine
{
    public enum LightType { Point = 2 }
    public enum LightShadows { None }
    public enum CameraType { Game = 1 }

    /// Holds what would be drawn; nothing is drawn. Backing fields are serialized so Instantiate copies them.
    public partial class Renderer : Component
    {
        [SerializeField] private Material[] materials_ = new Material[0];
        private MaterialPropertyBlock block;
        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        [field: SerializeField] public bool receiveShadows { get; set; } = true;
        [field: SerializeField] public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;

        public Material[] sharedMaterials { get => (Material[])materials_.Clone(); set => materials_ = value == null ? new Material[0] : (Material[])value.Clone(); }
        public Material sharedMaterial
        {
            get => materials_.Length > 0 ? materials_[0] : null;
            set { if (materials_.Length == 0) materials_ = new Material[1]; materials_[0] = value; }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties == null ? null : new MaterialPropertyBlock(properties);
    }

    public partial class MeshRenderer : Renderer { }

    public partial class SkinnedMeshRenderer : Renderer
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
        [field: SerializeField] public Transform rootBone { get; set; }
        [SerializeField] private Transform[] bones_ = new Transform[0];
        public Transform[] bones { get => (Transform[])bones_.Clone(); set => bones_ = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        [field: SerializeField] public Bounds localBounds { get; set; }
    }

    public sealed partial class MeshFilter : Component
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
    }

    public sealed partial class LineRenderer : Renderer
    {
        [SerializeField] private Vector3[] positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };
        [field: SerializeField] public bool useWorldSpace { get; set; } = true;
        [field: SerializeField] public bool loop { get; set; }
        [field: SerializeField] public float widthMultiplier { get; set; } = 1f;
        [field: SerializeField] public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        [field: SerializeField] public Color startColor { get; set; } = Color.white;
        [field: SerializeField] public Color endColor { get; set; } = Color.white;
        [field: SerializeField] public int numCornerVertices { get; set; }

        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, Math.Max(0, value)); }
        /// <summary>
        /// An index outside 0 to positionCount - 1 throws IndexOutOfRangeException here; Unity logs
        /// an out-of-bounds error instead.
        /// </summary>
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        /// Unity copies at most positionCount points and never grows the line here.
        public void SetPositions(Vector3[] points) => Array.Copy(points, positions, Math.Min(points.Length, positions.Length));
    }

    public sealed partial class TrailRenderer : Renderer
    {
        [field: SerializeField] public float time { get; set; } = 5f;
        [field: SerializeField] public float startWidth { get; set; } = 1f;
        [field: SerializeField] public float endWidth { get; set; } = 1f;
        [field: SerializeField] public Color startColor { get; set; } = Color.white;
        [field: SerializeField] public Color endColor { get; set; } = Color.white;
        [field: SerializeField] public float minVertexDistance { get; set; } = 0.1f;
        [field: SerializeField] public int numCornerVertices { get; set; }
        [field: SerializeField] public bool emitting { get; set; } = true;
        /// Trail points are not recorded (nothing renders), so there is nothing to drop.
        public void Clear() { }
    }

    public sealed partial class Light : Behaviour
    {
        [field: SerializeField] public LightType type { get; set; } = LightType.Point;
        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public float range { get; set; } = 10f;
        [field: SerializeField] public float intensity { get; set; } = 1f;
        [field: SerializeField] public LightShadows shadows { get; set; }
    }

    public sealed partial class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        /// Raised by whoever renders (a host or test) before each camera culls.
        public static CameraCallback onPreCull;
        [field: SerializeField] public CameraType cameraType { get; set; } = CameraType.Game;
        [field: SerializeField] public float farClipPlane { get; set; } = 1000f;
    }

    public static class Graphics
    {
        /// Queues a draw in Unity; nothing renders here.
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows) { }
    }
}
