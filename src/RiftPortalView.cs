using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Draws the actual place on the other side of a portal, seen through the portal disc.
///
/// How it works
/// ------------
/// A second camera sits on the far side of the portal, offset from it by exactly the same
/// distance and direction the real camera is from the portal, and looks back out of it.
/// Everything it sees is rendered into a render texture, and the portal surface samples
/// that texture using its own rect on the screen - so the far scene lands in the right
/// place in the view.
///
/// Every renderer that belongs to this portal is switched off (<c>forceRenderingOff</c>)
/// while the far camera renders, and switched back on afterwards. The far camera only
/// renders while the portal is open, on screen and within range.
/// </summary>
public class RiftPortalView
{
    static readonly int TexId = Shader.PropertyToID("_PortalTex");
    static readonly int RectId = Shader.PropertyToID("_PortalRect");
    static readonly int CentreId = Shader.PropertyToID("_PortalCentre");
    static readonly int HasViewId = Shader.PropertyToID("_HasView");

    private const float MaxDistance = 1600f;

    private readonly Material _surface;
    private readonly Renderer[] _own;
    private readonly GameObject _go;
    private readonly Camera _cam;
    private RenderTexture _rt;
    private Camera _main;
    private bool _live;

    private readonly float _scale = Application.isMobilePlatform ? 0.5f : 0.75f;
    private readonly int _maxSize = Application.isMobilePlatform ? 512 : 1024;
    private readonly int _every = Application.isMobilePlatform ? 2 : 1;

    public RiftPortalView(Material surface, Renderer[] own)
    {
        _surface = surface;
        _own = own;

        _go = new GameObject("RiftPortalView") { hideFlags = HideFlags.HideAndDontSave };
        _cam = _go.AddComponent<Camera>();
        _cam.enabled = false;

        // The far camera's output is only ever something you look *through*, so there is
        // no point in it doing MSAA, shadows or post of its own.
        _cam.allowMSAA = false;
        _cam.useOcclusionCulling = false;

        var uacd = _go.AddComponent<UniversalAdditionalCameraData>();
        uacd.renderShadows = false;
        uacd.renderPostProcessing = false;
        uacd.antialiasing = AntialiasingMode.None;
        uacd.requiresColorOption = CameraOverrideOption.Off;
        uacd.SetRenderer(0);

        RenderPipelineManager.beginCameraRendering += OnBegin;
        RenderPipelineManager.endCameraRendering += OnEnd;
    }

    public void Dispose()
    {
        RenderPipelineManager.beginCameraRendering -= OnBegin;
        RenderPipelineManager.endCameraRendering -= OnEnd;
        if (_go != null) Object.Destroy(_go);
        if (_rt != null) { _rt.Release(); Object.Destroy(_rt); }
    }

    /// <summary>
    /// Places the far camera for this frame. It only depends on the portal being open,
    /// having a destination, being on screen and being near.
    /// </summary>
    public void Update(Camera main, Transform portal, float radius,
                       bool open, bool hasDestination, Vector3 destPos, Quaternion destRot)
    {
        _main = main;
        _cam.enabled = false;

        if (main == null || !open || !hasDestination)
        {
            _live = false;
            return;
        }

        // The distance test uses the live camera-to-portal vector, which is reused below as the
        // offset to mirror through the portal.
        var toMe = main.transform.position - portal.position;
        if (toMe.magnitude > MaxDistance)
        {
            _live = false;
            return;
        }

        // The screen rectangle the disc covers, in viewport space. Bounding box of the
        // quad's corners - not exact for a disc at an angle, but the window is only
        // over-allocated, never under.
        if (!ScreenRect(main, portal, radius, out var rect))
        {
            _live = false;
            return;
        }

        _surface.SetVector(CentreId, main.WorldToViewportPoint(portal.position));

        // On mobile the far camera is only refreshed every other frame once the picture is up.
        if (_live && Time.frameCount % _every != 0) return;
        // Each side is scaled, rounded up to a multiple of 32 and clamped to 64..max size; a 1920
        // px wide screen, a half-wide rect and 0.75 scale give 720, which is already a multiple of
        // 32 and stays 720.
        int w = Mathf.Clamp(Mathf.CeilToInt(main.pixelWidth  * rect.z * _scale / 32f) * 32, 64, _maxSize);
        int h = Mathf.Clamp(Mathf.CeilToInt(main.pixelHeight * rect.w * _scale / 32f) * 32, 64, _maxSize);
        // The texture is only rebuilt when its size changes, and the new one must be handed to the
        // material, or the surface keeps sampling the released one.
        if (_rt == null || _rt.width != w || _rt.height != h)
        {
            if (_rt != null) { _rt.Release(); Object.Destroy(_rt); }
            _rt = new RenderTexture(w, h, 24, main.allowHDR ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default)
            {
                name = "RiftPortalView", hideFlags = HideFlags.HideAndDontSave,
            };
            _rt.Create();
            _surface.SetTexture(TexId, _rt);
        }

        // ---- where the far camera sits - straight through the portal -------------------
        var flip  = Quaternion.Euler(0f, 180f, 0f);
        var inP   = Quaternion.Inverse(portal.rotation);
        var local = inP * toMe;
        var dRot  = inP * main.transform.rotation;

        // CopyFrom overwrites the camera's own settings, so the target, depth, MSAA and culling
        // flags are set again afterwards.
        _cam.CopyFrom(main);
        _cam.enabled = true;
        _cam.targetTexture = _rt;
        // One below the main camera, so the texture is filled before the main camera samples it in
        // the same frame.
        _cam.depth = main.depth - 1;
        _cam.allowMSAA = false;
        _cam.useOcclusionCulling = false;
        _cam.transform.SetPositionAndRotation(destPos + destRot * (flip * local), destRot * (flip * dRot));

        // Push the near clip out to just short of the destination's portal plane, so
        // nothing between the far camera and that plane is drawn.
        float portalDist = Vector3.Dot(destPos - _cam.transform.position, _cam.transform.forward);
        _cam.nearClipPlane = Mathf.Max(main.nearClipPlane, portalDist - radius * 0.35f);
        // The far plane is moved by the same amount the near plane moved, so the far camera still
        // reaches as deep past the portal as the main camera does.
        _cam.farClipPlane  = main.farClipPlane + _cam.nearClipPlane;

        // ---- off-centre lens, cropped to the disc's screen rect ------------------------
        // The lens is the main camera's, screen shape included, not the texture's, so the crop
        // below picks out exactly what the main camera sees in the rect, unstretched.
        _cam.aspect = main.aspect;
        _cam.ResetProjectionMatrix();
        float rw = rect.z;
        float rh = rect.w;
        // Centre of the rect in clip space; a rect at x 0.25 with width 0.5 has its centre at
        // 0.25*2-1+0.5 = 0.
        float cx = rect.x * 2f - 1f + rw;
        float cy = rect.y * 2f - 1f + rh;
        var crop = Matrix4x4.identity;
        // Scaling by 1/width and shifting by -centre/width maps the rect onto the whole clip
        // range, so every texel of the texture covers the disc and none is spent off it.
        crop[0, 0] = 1f / rw;
        crop[0, 3] = -cx / rw;
        crop[1, 1] = 1f / rh;
        crop[1, 3] = -cy / rh;
        _cam.projectionMatrix = crop * _cam.projectionMatrix;

        // The quad's extent on screen, which the shader turns into a texture lookup.
        _surface.SetVector(RectId, rect);
        _live = true;
    }

    /// <summary>
    /// Hides the window immediately. Called when the portal is told where to show.
    /// </summary>
    public void Release()
    {
        if (_cam != null) _cam.enabled = false;
        _live = false;
    }

    // =============================================== the screen footprint

    /// <summary>
    /// The disc's rect in viewport space, from the bounding box of its four corners.
    /// Bounding, not exact - a disc at an angle would be inscribed - and only ever
    /// over-allocated, never under.
    /// </summary>
    static bool ScreenRect(Camera main, Transform portal, float radius, out Vector4 rect)
    {
        // With no rect found, the default is the full viewport, which is what the behind-plane
        // case returns with.
        rect = new Vector4(0f, 0f, 1f, 1f);
        var right = portal.right * radius;
        var up    = portal.up    * radius;

        // The minima start at 1 and the maxima at 0, so the first corner sets both.
        float x1 = 1f, y1 = 1f, x2 = 0f, y2 = 0f;
        bool behind = false;
        foreach (var corner in new[] { right + up, right - up, -right + up, -right - up })
        {
            var vp = main.WorldToViewportPoint(portal.position + corner);
            // Corners at or behind the near plane project wrongly, so the box cannot be trusted
            // and the loop stops.
            if (vp.z <= main.nearClipPlane) { behind = true; break; }
            x1 = Mathf.Min(x1, vp.x); x2 = Mathf.Max(x2, vp.x);
            y1 = Mathf.Min(y1, vp.y); y2 = Mathf.Max(y2, vp.y);
        }

        // A corner is at or behind the near plane: the portal fills the frame, so the whole
        // screen is used as long as the portal is in front of the camera.
        if (behind)
            return Vector3.Dot(main.transform.forward, portal.position - main.transform.position) > 0f;

        x1 = Mathf.Clamp01(x1); y1 = Mathf.Clamp01(y1);
        x2 = Mathf.Clamp01(x2); y2 = Mathf.Clamp01(y2);

        // A speck has no information worth a whole extra render pass.
        if ((x2 - x1) * main.pixelWidth < 16f || (y2 - y1) * main.pixelHeight < 16f) return false;

        rect = new Vector4(x1, y1, x2 - x1, y2 - y1);
        return true;
    }

    // =============================================== the two cameras

    void OnBegin(ScriptableRenderContext context, Camera cam)
    {
        // Only this portal's far camera hides the portal; any other camera is left to the
        // shown-view flag below.
        if (cam == _cam)
        {
            // The portal's own renderers are hidden from the far camera.
            if (_own != null)
                foreach (var r in _own)
                    if (r != null) r.forceRenderingOff = true;
            return;
        }

        // The view is only shown to the main camera, and only while it is live.
        _surface.SetFloat(HasViewId, _live && cam == _main ? 1f : 0f);
    }

    void OnEnd(ScriptableRenderContext context, Camera cam)
    {
        // Turning the renderers back on here pairs with the hide in OnBegin, so the main camera
        // still draws the portal disc.
        if (cam == _cam && _own != null)
            foreach (var r in _own)
                if (r != null) r.forceRenderingOff = false;
    }
}
