// Stand-in for the Unity engine: cameras, materials, meshes, renderers, colliders, audio and the render pipeline's
// camera events. No pixels are drawn: the renderer is not rebuilt.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, depth;
        public bool allowHDR = true, allowMSAA = true, useOcclusionCulling = true;
        public RenderTexture targetTexture;
        Matrix4x4? _projection;

        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.isActiveAndEnabled && c.tag == "MainCamera");

        /// <summary>
        /// Without a target texture the size is fixed at 1920 by 1080, where Unity gives the size
        /// of the screen or game view.
        /// </summary>
        public int pixelWidth => targetTexture != null ? targetTexture.width : 1920;
        public int pixelHeight => targetTexture != null ? targetTexture.height : 1080;
        float? _aspect;
        public float aspect { get => _aspect ?? (float)pixelWidth / pixelHeight; set => _aspect = value; }

        public Matrix4x4 projectionMatrix
        {
            get => _projection ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            set => _projection = value;
        }

        public void ResetProjectionMatrix() => _projection = null;

        public void CopyFrom(Camera other)
        {
            (fieldOfView, nearClipPlane, farClipPlane, depth) = (other.fieldOfView, other.nearClipPlane, other.farClipPlane, other.depth);
            (allowHDR, allowMSAA, useOcclusionCulling) = (other.allowHDR, other.allowMSAA, other.useOcclusionCulling);
            (targetTexture, _projection) = (other.targetTexture, other._projection);
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }

        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            var clip = projectionMatrix * new Vector4(v.x, v.y, -v.z, 1f);
            return new Vector3(clip.x / clip.w * 0.5f + 0.5f, clip.y / clip.w * 0.5f + 0.5f, v.z);
        }
    }

    public enum RenderTextureFormat { Default, DefaultHDR }

    public class RenderTexture : Object
    {
        public readonly int width, height;
        bool _created;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
        public bool Create() => _created = true;
        public void Release() => _created = false;
        public bool IsCreated() => _created;
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        public static int PropertyToID(string name) => Ids.TryGetValue(name, out var id) ? id : Ids[name] = Ids.Count + 1;
        /// <summary>
        /// Every name gives a new shader in this stub, unlike Unity, which returns null for a
        /// shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> _values;
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; _values = new Dictionary<int, object>(); }
        public Material(Material source) { shader = source.shader; _values = new Dictionary<int, object>(source._values); }

        public void SetFloat(string name, float v) => _values[Shader.PropertyToID(name)] = v;
        public void SetFloat(int id, float v) => _values[id] = v;
        public void SetVector(int id, Vector4 v) => _values[id] = v;
        public void SetColor(int id, Color v) => _values[id] = v;
        public void SetTexture(int id, RenderTexture v) => _values[id] = v;
        public float GetFloat(int id) => Get<float>(id);
        public Vector4 GetVector(int id) => Get<Vector4>(id);
        public RenderTexture GetTexture(int id) => Get<RenderTexture>(id);
        T Get<T>(int id) => _values.TryGetValue(id, out var v) ? (T)v : default;
    }

    public class MaterialPropertyBlock
    {
        internal Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public void SetColor(string name, Color value) => colors[name] = value;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices;
        public Vector2[] uv;
        public Color[] colors;
        public int[] triangles;
        public Bounds bounds;
        public void SetTriangles(List<int> indices, int submesh) => triangles = indices.ToArray();
        /// <summary>
        /// Does nothing here, as the mesh keeps no normals, unlike Unity, which computes them from
        /// the triangles.
        /// </summary>
        public void RecalculateNormals() { }

        public void RecalculateBounds()
        {
            bounds = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) bounds.Encapsulate(v);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        MaterialPropertyBlock _block = new MaterialPropertyBlock();
        public bool enabled = true, forceRenderingOff, receiveShadows = true;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;

        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                return Bounds.InWorld(transform, mesh != null ? mesh.bounds : new Bounds());
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock block) => block.colors = new Dictionary<string, Color>(_block.colors);
        public void SetPropertyBlock(MaterialPropertyBlock block) => _block.colors = new Dictionary<string, Color>(block.colors);
    }

    public class MeshRenderer : Renderer { }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public abstract Bounds bounds { get; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds => Bounds.InWorld(transform, new Bounds(center, size));
    }

    public class ParticleSystem : Component
    {
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which starts emitting particles.
        /// </summary>
        public void Play(bool withChildren = true) { }
    }

    public static class Gizmos
    {
        public static Color color;
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawLine(Vector3 from, Vector3 to) { }
    }

    public class AudioClip : Object
    {
        public float length { get; private set; }

        internal static AudioClip FromWav(byte[] wav)
        {
            int channels = BitConverter.ToInt16(wav, 22), rate = BitConverter.ToInt32(wav, 24), bits = BitConverter.ToInt16(wav, 34);
            return new AudioClip { length = BitConverter.ToInt32(wav, 40) / (float)(channels * bits / 8) / rate };
        }
    }

    public class AudioSource : Behaviour
    {
        float _endsAt = -1f;
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend;
        public bool isPlaying => clip != null && Time.time < _endsAt;
        /// <summary>
        /// Play only sets the time the clip ends, from its length divided by the pitch. Nothing
        /// starts on its own when the component wakes, unlike Unity, where playOnAwake is on by
        /// default.
        /// </summary>
        public void Play() => _endsAt = clip == null ? -1f : Time.time + clip.length / pitch;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering, endCameraRendering;

        internal static void Render(Camera cam)
        {
            beginCameraRendering?.Invoke(default, cam);
            endCameraRendering?.Invoke(default, cam);
        }

        internal static void Clear() => beginCameraRendering = endCameraRendering = null;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None, FastApproximateAntialiasing }
    public enum CameraOverrideOption { Off, On, UsePipelineSettings }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderShadows = true, renderPostProcessing;
        public AntialiasingMode antialiasing;
        public CameraOverrideOption requiresColorOption = CameraOverrideOption.UsePipelineSettings;
        /// <summary>
        /// The index is ignored here, unlike URP, which picks the renderer from the pipeline
        /// asset's list.
        /// </summary>
        public void SetRenderer(int index) { }
    }
}
