using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// The in-between space you travel through while crossing a rift: a tube laid either
/// around the camera or along a fixed line, plus a full-screen entry flash.
///
/// While the tube is up, <see cref="SetRush"/> pushes it back behind the camera so the
/// travel reads as being pulled down the tube.
/// </summary>
public class RiftTunnel : MonoBehaviour
{
    static readonly int FadeId  = Shader.PropertyToID("_Fade");
    static readonly int ColorId = Shader.PropertyToID("_Color");

    public Material tunnelMaterial;
    public Material flashMaterial;

    public float radius = 9f;
    public float length = 320f;

    [Tooltip("How far behind the camera the tube starts (m).")]
    public float behindCamera = 12f;

    [Tooltip("Laid along a fixed line: the tube's radius (m), and how far behind the origin it starts. " +
             "Wider than the camera-wrapped tube, so a camera circling the runner never comes near the walls.")]
    public float fixedRadius = 14f;
    public float behindOrigin = 90f;

    // =============================================== the passage

    private Transform _tube, _flash;
    private MeshRenderer _tubeRenderer, _flashRenderer;
    private Material _tubeInstance, _flashInstance;
    private Mesh _tubeMesh, _flashMesh;
    private float _rush;      // 0 = travel speed in the tunnel, 1 = full rush
    private float _flashAlpha;
    private bool _fixed;
    private Vector3 _origin, _axis;
    private readonly List<Renderer> _hidden = new List<Renderer>();
    /// <summary>
    /// True only once Awake has built the tube and it has been shown.
    /// </summary>
    public bool Showing => _tubeRenderer != null && _tubeRenderer.enabled;

    // =============================================== built at runtime

    void Awake()
    {
        // Nothing is ever seen in batch mode, so skip building the tube and flash.
        if (Application.isBatchMode) { enabled = false; return; }

        _tube = new GameObject("Tube").transform;
        _tube.SetParent(transform, false);
        _tube.gameObject.AddComponent<MeshFilter>().sharedMesh = _tubeMesh = BuildTube(56);
        _tubeRenderer = _tube.gameObject.AddComponent<MeshRenderer>();
        _tubeRenderer.shadowCastingMode = ShadowCastingMode.Off;
        _tubeRenderer.receiveShadows = false;
        if (tunnelMaterial != null)
        {
            // A material copy keeps the fade and length set here off the shared asset.
            _tubeRenderer.sharedMaterial = _tubeInstance = new Material(tunnelMaterial);
            // The shader is told the tube's length.
            _tubeInstance.SetFloat("_Length", length);
        }
        _tubeRenderer.enabled = false;

        _flash = new GameObject("Flash").transform;
        _flash.SetParent(transform, false);
        _flash.gameObject.AddComponent<MeshFilter>().sharedMesh = _flashMesh = BuildQuad();
        _flashRenderer = _flash.gameObject.AddComponent<MeshRenderer>();
        _flashRenderer.shadowCastingMode = ShadowCastingMode.Off;
        _flashRenderer.receiveShadows = false;
        if (flashMaterial != null)
        {
            _flashRenderer.sharedMaterial = _flashInstance = new Material(flashMaterial);
            _flashInstance.SetFloat("_Falloff", 0.5f);
            _flashInstance.SetFloat("_Ragged", 0f);
        }
        _flashRenderer.enabled = false;
    }

    void OnEnable()  => RenderPipelineManager.beginCameraRendering += Place;
    void OnDisable() => RenderPipelineManager.beginCameraRendering -= Place;

    // =============================================== the cadence

    public void Show()
    {
        _fixed = false;
        _tube.localScale = Vector3.one;
        _rush = 0f;
        SetFade(1f);
        _tubeRenderer.enabled = true;
        HideOverdraw();
    }

    /// <summary>
    /// Lay the tube along a fixed line instead of around the camera, widened to
    /// <see cref="fixedRadius"/>.
    /// </summary>
    public void Show(Vector3 origin, Vector3 axis)
    {
        _fixed = true;
        _origin = origin;
        _axis = axis.normalized;
        // The mesh is built at radius, so the X and Y scale fixedRadius/radius turns it into the
        // wider tube: 14/9 makes about 1.56. The 0.1 floor keeps a zero radius from dividing by
        // zero.
        float s = fixedRadius / Mathf.Max(0.1f, radius);
        _tube.localScale = new Vector3(s, s, 1f);
        _rush = 0f;
        SetFade(1f);
        _tubeRenderer.enabled = true;
        HideOverdraw();
    }

    public void Hide()
    {
        _tubeRenderer.enabled = false;
        // Give back whatever HideOverdraw hid.
        foreach (var r in _hidden) if (r != null) r.enabled = true;
        _hidden.Clear();
    }

    private void OnDestroy()
    {
        foreach (var r in _hidden) if (r != null) r.enabled = true;
        // The material copies and meshes built in Awake are this tunnel's own and go with it.
        if (_tubeInstance != null) Destroy(_tubeInstance);
        if (_flashInstance != null) Destroy(_flashInstance);
        if (_tubeMesh != null) Destroy(_tubeMesh);
        if (_flashMesh != null) Destroy(_flashMesh);
    }

    /// <summary>
    /// Hides every enabled volumetric cloud renderer while the tube is up, so none draws
    /// over it. Restored on Hide().
    /// </summary>
    private void HideOverdraw()
    {
        // Disabled renderers are skipped, so something switched off before Show is not switched on
        // by Hide.
        foreach (var r in FindObjectsByType<MeshRenderer>(FindObjectsInactive.Exclude))
        {
            var m = r.sharedMaterial;
            if (!r.enabled || m == null || m.shader == null) continue;
            if (m.shader.name != "Map2/VolumetricCloud") continue;
            r.enabled = false;
            _hidden.Add(r);
        }
    }

    /// <summary>0 = travel speed in the tunnel, 1 = full rush.</summary>
    public void SetRush(float rush) => _rush = Mathf.Clamp01(rush);

    public void SetFade(float fade)
    {
        if (_tubeInstance != null) _tubeInstance.SetFloat(FadeId, fade);
    }

    public void Flash(float alpha)
    {
        _flashAlpha = Mathf.Clamp01(alpha);
        // A near-zero alpha turns the quad off, so a faded flash costs no draw.
        _flashRenderer.enabled = _flashAlpha > 0.001f;
        if (_flashInstance != null)
            _flashInstance.SetColor(ColorId, new Color(3f, 2.8f, 3.2f, _flashAlpha));
    }

    // Keeping the tube around the camera is a cosmetic job, so it belongs to the MAIN camera: each
    // extra camera would otherwise re-place the same object.
    void Place(ScriptableRenderContext context, Camera cam)
    {
        // Without this check every camera, the portal's far camera included, would move the tube
        // to its own view.
        if (cam != Camera.main) return;

        var camTransform = cam.transform;
        if (_tubeRenderer.enabled)
        {
            // The rush pushes the tube further back along its axis.
            float push = _rush * _rush * (length * 0.75f);
            if (_fixed)
            {
                // LookRotation needs an up that is not parallel to the axis, so a near-vertical
                // axis uses forward instead.
                Vector3 up = Mathf.Abs(Vector3.Dot(_axis, Vector3.up)) > 0.98f ? Vector3.forward : Vector3.up;
                _tube.SetPositionAndRotation(
                    _origin - _axis * (behindOrigin + push),
                    Quaternion.LookRotation(_axis, up));
            }
            else
            {
                _tube.SetPositionAndRotation(
                    camTransform.position - camTransform.forward * (behindCamera + push),
                    Quaternion.LookRotation(camTransform.forward, camTransform.up));
            }
        }

        if (_flashRenderer.enabled)
        {
            // Just past the near plane, so the quad is never clipped and sits in front of the
            // scene.
            float d = cam.nearClipPlane + 0.1f;
            _flash.SetPositionAndRotation(
                camTransform.position + camTransform.forward * d,
                Quaternion.LookRotation(camTransform.forward, camTransform.up));
            // v is the view height at distance d; 2*0.4*tan(30°) is about 0.46 for a 60° FOV and
            // 0.3 near plane. Aspect and 3.2 make sure the quad overfills the whole screen.
            float v = 2f * d * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            _flash.localScale = Vector3.one * v * Mathf.Max(1f, cam.aspect) * 3.2f;
        }
    }

    // A cylinder of the given number of sides along +z, closed at both ends by a fan
    // around the end's centre.
    private Mesh BuildTube(int sides)
    {
        var mesh = new Mesh { name = "RiftTunnel" };
        // One extra ring vertex repeats the first at u = 1, so the texture seam wraps without
        // sampling backwards.
        int count = sides + 1;
        var verts = new Vector3[count * 2 + 2];
        var uvs = new Vector2[verts.Length];

        for (int i = 0; i < count; i++)
        {
            float a = (i / (float)sides) * Mathf.PI * 2f;
            var p = new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, 0f);
            verts[i] = p;  uvs[i] = new Vector2(i / (float)sides, 0f);
            verts[count + i] = p + Vector3.forward * length;
            uvs[count + i] = new Vector2(i / (float)sides, 1f);
        }

        int farCentre = count * 2, nearCentre = count * 2 + 1;
        verts[farCentre]  = Vector3.forward * length; uvs[farCentre]  = new Vector2(0.5f, 1f);
        verts[nearCentre] = Vector3.zero;             uvs[nearCentre] = new Vector2(0.5f, 0f);

        var tris = new List<int>();
        for (int i = 0; i < sides; i++)
        {
            // wall
            tris.Add(i);         tris.Add(count + i); tris.Add(i + 1);
            tris.Add(i + 1);     tris.Add(count + i); tris.Add(count + i + 1);
            // far cap
            tris.Add(count + i); tris.Add(farCentre); tris.Add(count + i + 1);
            // near cap
            tris.Add(i);         tris.Add(i + 1);     tris.Add(nearCentre);
        }

        mesh.vertices = verts;
        mesh.uv = uvs;
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        // The bounds are set by hand to the cylinder's box, a 2r by 2r cross-section running from
        // z 0 to length.
        mesh.bounds = new Bounds(Vector3.forward * length * 0.5f, new Vector3(radius * 2f, radius * 2f, length));
        return mesh;
    }

    // The entry flash is a unit quad, faced at the camera in Place().
    private static Mesh BuildQuad()
    {
        var mesh = new Mesh { name = "RiftFlash" };
        mesh.vertices = new[]
        {
            new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
            new Vector3(-0.5f, 0.5f, 0f),  new Vector3(0.5f, 0.5f, 0f),
        };
        mesh.uv = new[]
        {
            new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f),
        };
        mesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
        mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
        mesh.RecalculateBounds();
        return mesh;
    }
}
