/*
 * Tests for RiftPortalView and RiftTunnel. The portal tests call the view's Update on each Frame
 * and then step the host, find the far camera by name, and check its placement, its render
 * texture, the rect and HasView values set on the surface material, and that the portal's own
 * renderers are hidden only while the far camera draws. The tunnel tests check where Show and
 * SetRush put the tube, the flash quad, the hiding and restoring of cloud renderers, and that
 * nothing is built in batch mode.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

public class RiftPortalViewTests : SceneTest
{
    static readonly int Tex = Shader.PropertyToID("_PortalTex"), Rect = Shader.PropertyToID("_PortalRect"), HasView = Shader.PropertyToID("_HasView");
    static readonly Vector3 Destination = new Vector3(500f, 2f, 500f);
    Camera _main;
    (Transform portal, Material surface, Renderer[] own) _p;
    RiftPortalView _view;

    protected override void Build()
    {
        _main = Scene.MainCamera(new Vector3(0f, 1.6f, -15f));
        _p = Scene.Portal(new Vector3(8f, 2f, 0f));
        _view = new RiftPortalView(_p.surface, _p.own);
    }

    /// <summary>
    /// Single throws on zero or several cameras with this name, so each use also asserts that
    /// exactly one far camera exists.
    /// </summary>
    Camera Far => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Single(c => c.name == "RiftPortalView");

    void Frame(bool open = true, bool destination = true, float radius = 2f)
    {
        // Update comes before the step so the far camera and material are set up for the frame
        // that is about to render.
        _view.Update(_main, _p.portal, radius, open, destination, Destination, Quaternion.identity);
        Host.Step();
    }

    [Fact]
    public void The_far_camera_renders_the_far_side_into_the_texture_the_surface_samples() => Play(() =>
    {
        Frame();
        Assert.True(Far.enabled);
        Assert.Same(Far.targetTexture, _p.surface.GetTexture(Tex));
        Assert.Equal(_main.depth - 1, Far.depth);
        // The far camera stands as far from Destination as the main camera stands from the portal.
        Assert.Equal((_main.transform.position - _p.portal.position).magnitude, (Far.transform.position - Destination).magnitude, 3);
        var rect = _p.surface.GetVector(Rect);
        var centre = _main.WorldToViewportPoint(_p.portal.position);
        // The rect holds x, y, width and height in viewport units, and the portal's centre must
        // lie inside it.
        Assert.InRange(centre.x, rect.x, rect.x + rect.z);
        Assert.InRange(centre.y, rect.y, rect.y + rect.w);
        Assert.Equal(0, Far.targetTexture.width % 32);
        Assert.Equal(1f, _p.surface.GetFloat(HasView));
        // What the main camera sees at a point of the rect, the far camera sees at the same point of its texture.
        var point = _p.portal.position + new Vector3(1f, 1.5f, 0f);
        var seen = _main.WorldToViewportPoint(point);
        var far = Far.WorldToViewportPoint(point + Destination - _p.portal.position);
        // Maps a viewport point into rect space: with rect x 0.4 and width 0.2, seen x 0.5 gives
        // 0.5 on the far texture; z is copied from far, so only x and y are compared.
        Near(new Vector3((seen.x - rect.x) / rect.z, (seen.y - rect.y) / rect.w, far.z), far);
    });

    [Theory]
    [InlineData("closed")]
    [InlineData("without destination")]
    [InlineData("beyond 1600 m")]
    [InlineData("off screen")]
    public void Is_not_live(string why) => Play(() =>
    {
        // A first live frame, so the case checks that the view is switched off, not that it never
        // started.
        Frame();
        // 1601 m back from the portal puts the camera just past the 1600 m limit named in the
        // case.
        if (why == "beyond 1600 m") _main.transform.position = _p.portal.position - new Vector3(0f, 0f, 1601f);
        // The camera at z -15 faced +z toward the portal; turned 180 degrees it faces away.
        if (why == "off screen") _main.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        Frame(why != "closed", why != "without destination", why == "beyond 1600 m" ? 200f : 2f);
        Assert.False(Far.enabled);
        Assert.Equal(0f, _p.surface.GetFloat(HasView));
    });

    [Fact]
    public void The_texture_is_rebuilt_only_when_its_size_changes_and_the_new_one_is_handed_to_the_surface() => Play(() =>
    {
        Frame();
        var first = _p.surface.GetTexture(Tex);
        Frame();
        Assert.Same(first, _p.surface.GetTexture(Tex));
        // The camera moves from about 17.1 to about 8.1 units from the portal at (8, 2, 0), so the
        // portal covers more of the screen and needs a wider texture.
        _main.transform.position += new Vector3(4f, 0f, 8f);
        Frame();
        var second = _p.surface.GetTexture(Tex);
        Assert.True(second.width > first.width);
        Assert.Same(Far.targetTexture, second);
        Assert.False(first.IsCreated());
        // Unity's overloaded equality makes a destroyed object compare equal to null.
        Assert.True(first == null);
    });

    [Fact]
    public void Own_renderers_are_hidden_from_the_far_camera_only_and_the_view_shows_to_the_main_camera_only_while_live() => Play(() =>
    {
        // A second camera at the same spot, untagged so it is not the main camera, and given depth
        // 5 so it renders last.
        var other = Scene.MainCamera(new Vector3(0f, 1.6f, -15f));
        other.tag = "Untagged";
        other.depth = 5f;
        var seen = new List<(Camera cam, bool hidden, float hasView)>();
        // At the start of each camera's render, records whether all own renderers are forced off
        // and what HasView reads at that moment.
        RenderPipelineManager.beginCameraRendering += (_, cam) => seen.Add((cam, _p.own.All(r => r.forceRenderingOff), _p.surface.GetFloat(HasView)));
        Frame();
        Assert.Contains(seen, s => s.cam == Far && s.hidden);
        Assert.Contains((_main, false, 1f), seen);
        Assert.Contains((other, false, 0f), seen);
        // After the frame, the own renderers are visible again for ordinary cameras.
        Assert.All(_p.own, r => Assert.False(r.forceRenderingOff));
        seen.Clear();
        Frame(open: false);
        Assert.Contains((_main, false, 0f), seen);
    });
}

public class RiftTunnelTests : SceneTest
{
    Camera _main;
    RiftTunnel _tunnel;

    protected override void Build()
    {
        _main = Scene.MainCamera(new Vector3(0f, 1.6f, -15f));
        _tunnel = Scene.Tunnel();
    }

    /// <summary>
    /// The order of GetComponentsInChildren is taken as tube first and flash quad second.
    /// </summary>
    Transform Tube => _tunnel.GetComponentsInChildren<MeshRenderer>()[0].transform;
    MeshRenderer FlashQuad => _tunnel.GetComponentsInChildren<MeshRenderer>()[1];

    [Fact]
    public void The_tube_wraps_the_camera_the_flash_covers_the_view_and_Hide_takes_them_down() => Play(() =>
    {
        _tunnel.Show();
        _tunnel.Flash(1f);
        Host.Step();
        Assert.True(_tunnel.Showing);
        Near(_main.transform.position - Vector3.forward * _tunnel.behindCamera, Tube.position);
        Near(Vector3.forward, Tube.forward);
        Assert.True(FlashQuad.enabled);
        // The flash quad sits 0.1 past the near clip plane, just in front of the camera.
        Near(_main.transform.position + Vector3.forward * (_main.nearClipPlane + 0.1f), FlashQuad.transform.position);
        _tunnel.Hide();
        Assert.False(_tunnel.Showing);
    });

    [Fact]
    public void Along_a_fixed_line_the_tube_is_widened_and_placed_behind_the_origin_and_the_rush_pushes_it_back() => Play(() =>
    {
        var origin = new Vector3(0f, 0f, 100f);
        _tunnel.Show(origin, Vector3.right * 2f);
        Host.Step();
        // x and y are widened to 14/9, about 1.556, while the tube's length stays 1.
        Near(new Vector3(14f / 9f, 14f / 9f, 1f), Tube.localScale);
        Near(origin - Vector3.right * 90f, Tube.position);
        Near(Vector3.right, Tube.forward);
        _tunnel.SetRush(1f);
        Host.Step();
        // A rush of 1 pushes the tube a further 320 × 0.75 = 240 back, 330 behind the origin in
        // all; the direction was passed as right × 2 and still places it by unit length.
        Near(origin - Vector3.right * (90f + 320f * 0.75f), Tube.position);
    });

    [Fact]
    public void A_near_zero_flash_turns_the_quad_off() => Play(() =>
    {
        _tunnel.Flash(0.0005f);
        Assert.False(FlashQuad.enabled);
        _tunnel.Flash(0.5f);
        Assert.True(FlashQuad.enabled);
    });

    [Fact]
    public void Cloud_renderers_are_hidden_while_the_tube_is_up_and_given_back_by_Hide() => Play(() =>
    {
        var cloud = Scene.Cloud(Vector3.zero);
        var offCloud = Scene.Cloud(Vector3.zero);
        // A cloud already off before Show must stay off after Hide, so only renderers that Show
        // turned off are turned back on.
        offCloud.enabled = false;
        var ground = Scene.Block("Ground", Vector3.zero, Vector3.one).GetComponent<MeshRenderer>();
        _tunnel.Show();
        Assert.False(cloud.enabled);
        Assert.True(ground.enabled);
        _tunnel.Hide();
        Assert.True(cloud.enabled);
        Assert.False(offCloud.enabled);
    });

    [Fact]
    public void Nothing_is_built_in_batch_mode() => Play(() =>
    {
        Application.isBatchMode = true;
        var tunnel = Scene.Tunnel();
        Assert.False(tunnel.enabled);
        Assert.Empty(tunnel.GetComponentsInChildren<MeshRenderer>());
    });
}
