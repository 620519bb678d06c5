// Stand-in for the Unity engine's scene components (UnityEngine: Renderer family, Light, Camera with a real projection, Collider, Rigidbody, ParticleSystem, RenderSettings), for running the plug-in outside the game; nothing is drawn.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] _mats = new Material[0];
        bool[] _own = new bool[0];
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        // Local-space box the world bounds are computed from (a mesh's bounds in the engine).
        public Bounds localBounds { get; set; }
        /// <summary>
        /// Always false in this stub, since nothing is drawn; Unity reports true once any camera
        /// renders the renderer.
        /// </summary>
        public bool isVisible => false;

        public Material sharedMaterial
        {
            get => _mats.Length > 0 ? _mats[0] : null;
            set { if (_mats.Length == 0) sharedMaterials = new[] { value }; else { _mats = (Material[])_mats.Clone(); _mats[0] = value; _own[0] = false; } }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])_mats.Clone();
            set { _mats = value != null ? (Material[])value.Clone() : new Material[0]; _own = new bool[_mats.Length]; }
        }
        // The first access gives the renderer its own copy, as the engine does.
        public Material material
        {
            get { if (_mats.Length == 0) return null; Own(0); return _mats[0]; }
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get { for (int i = 0; i < _mats.Length; i++) Own(i); return (Material[])_mats.Clone(); }
            set => sharedMaterials = value;
        }
        void Own(int i)
        {
            if (_own[i] || _mats[i] == null) return;
            _mats = (Material[])_mats.Clone(); _own = (bool[])_own.Clone();
            _mats[i] = new Material(_mats[i]) { name = _mats[i].name + " (Instance)" }; _own[i] = true;
        }
        /// <summary>
        /// Unity takes this box from the mesh, but here it comes only from localBounds. That starts
        /// as a zero box at the local origin, so until it is set, bounds is just the transform's
        /// world position with no size. For example, a localBounds of centre (0,0,0) and size
        /// (2,2,2), under a transform at (5,0,0) turned 45° about Y, gives corners spanning about
        /// (3.59,-1,-1.41) to (6.41,1,1.41).
        /// </summary>
        public Bounds bounds
        {
            get
            {
                var t = transform; var lb = localBounds; var c = lb.center; var e = lb.extents;
                var b = new Bounds(t.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
    }
    public class TrailRenderer : Renderer { public bool emitting { get; set; } = true; }
    public class ParticleSystemRenderer : Renderer { }
    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; } = true;
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }
    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public Vector3 velocity { get; set; }
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public Color color { get; set; } = Color.white;
        public int cullingMask { get; set; } = -1;
        public LightShadows shadows { get; set; }
    }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public class Camera : Behaviour
    {
        float? _aspect;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public int cullingMask { get; set; } = -1;
        /// <summary>
        /// There is no viewport rect here, so pixelWidth and pixelHeight are always the whole
        /// target texture or screen; Unity scales them by the camera's rect.
        /// </summary>
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect { get => _aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); set => _aspect = value; }
        public void ResetAspect() => _aspect = null;
        public static Camera main
        {
            get { foreach (var c in Live<Camera>(false)) if (c.enabled && c.CompareTag("MainCamera")) return c; return null; }
        }
        // Nothing is drawn: the target only gets cleared to the background colour when the camera clears with it.
        public void Render()
        {
            if (targetTexture != null && clearFlags == CameraClearFlags.SolidColor) targetTexture.Fill(backgroundColor);
        }

        float HalfH => orthographic ? orthographicSize : (float)Math.Tan(fieldOfView * Math.PI / 360.0);
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var t = transform; var l = Quaternion.Inverse(t.rotation) * (position - t.position);
            float hh = HalfH, k = orthographic ? 1f : (Math.Abs(l.z) < 1e-12f ? 1e-12f : l.z);
            return new Vector3(0.5f + l.x / (k * hh * aspect) * 0.5f, 0.5f + l.y / (k * hh) * 0.5f, l.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 p)
        {
            float hh = HalfH, k = orthographic ? 1f : p.z;
            var l = new Vector3((p.x - 0.5f) * 2f * k * hh * aspect, (p.y - 0.5f) * 2f * k * hh, p.z);
            return transform.position + transform.rotation * l;
        }
        public Vector3 WorldToScreenPoint(Vector3 position) { var v = WorldToViewportPoint(position); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
        public Vector3 ScreenToWorldPoint(Vector3 p) => ViewportToWorldPoint(ScreenToViewportPoint(p));
        public Vector3 ScreenToViewportPoint(Vector3 p) => new Vector3(p.x / pixelWidth, p.y / pixelHeight, p.z);
        public Vector3 ViewportToScreenPoint(Vector3 p) => new Vector3(p.x * pixelWidth, p.y * pixelHeight, p.z);
        public Ray ViewportPointToRay(Vector3 p)
        {
            var o = ViewportToWorldPoint(new Vector3(p.x, p.y, nearClipPlane));
            return new Ray(o, orthographic ? transform.forward : o - transform.position);
        }
        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(ScreenToViewportPoint(p));
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static Light sun { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { OpenGL2 = 0, Direct3D9 = 1, Direct3D11 = 2, PlayStation3 = 3, Null = 4, OpenGLES2 = 8, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
