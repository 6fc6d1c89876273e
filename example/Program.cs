// The start: builds the example scene, does the host's part frame by frame and prints what every job does.
// The season pass screen needs the status server stand-in running at STATUS_SERVER_URL (see README).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public static class Program
{
    /// <summary>
    /// The last text printed for each label, so that Changes prints a label again only once its
    /// text differs.
    /// </summary>
    static readonly Dictionary<string, string> Seen = new Dictionary<string, string>();
    /// <summary>
    /// Labels with the functions that read their current state, in the order they were added;
    /// Changes reads every one of them after each frame.
    /// </summary>
    static readonly List<(string label, Func<string> read)> Watched = new List<(string, Func<string>)>();

    /// <summary>
    /// Stamps each line with the game clock, six characters wide with two decimals (for example "[
    /// 1.24s]"), not with wall time.
    /// </summary>
    static void Say(string label, string text) => Console.WriteLine($"[{Time.time,6:F2}s] {label}: {text}");

    static void Watch(string label, Func<string> read) => Watched.Add((label, read));

    /// <summary>
    /// A label that has no entry in Seen yet is always printed, so each watch reports its state on
    /// the first frame after it is added.
    /// </summary>
    static void Changes()
    {
        foreach (var (label, read) in Watched)
        {
            string now = read();
            if (Seen.TryGetValue(label, out var before) && before == now) continue;
            Seen[label] = now;
            Say(label, now);
        }
    }

    public static void Main()
    {
        var camera = Scene.MainCamera(new Vector3(0f, 1.6f, -15f));
        Scene.Block("Ground", new Vector3(0f, -0.5f, -2f), new Vector3(40f, 1f, 36f));
        Scene.Block("Upper deck", new Vector3(0f, 5.5f, 30f), new Vector3(6f, 1f, 20f));
        Scene.Block("Lower ground", new Vector3(0f, -0.5f, 50f), new Vector3(40f, 1f, 20f));
        var local = Scene.Player("Local player", true, new Vector3(-3f, 0f, -5f));
        var remote = Scene.Player("Remote player", false, new Vector3(-6f, 0f, -3.8f));
        var players = new[] { local, remote };
        var trap = Scene.Trap(new Vector3(-6f, 0f, -5f));
        var lift = Scene.Lift(new Vector3(0f, 0f, 18f), 6f);
        Scene.Mushroom(new Vector3(0f, 0f, 42f));
        var (portal, surface, own) = Scene.Portal(new Vector3(8f, 2f, 0f));
        var view = new RiftPortalView(surface, own);
        var tunnel = Scene.Tunnel();
        var cloud = Scene.Cloud(new Vector3(0f, 30f, 0f));
        var screen = Scene.SeasonPass();

        var door = lift.doorPanels[0];
        // The door's start position is taken before any frame runs, so "closed" is measured from
        // where the scene placed it, and "open" means the door has moved exactly doorSlideDistance
        // from there, within 0.001.
        float doorClosedX = door.localPosition.x;
        Watch("doors", () => Mathf.Abs(door.localPosition.x - doorClosedX) < 0.001f ? "closed"
            : Mathf.Abs(door.localPosition.x - doorClosedX - lift.doorSlideDistance) < 0.001f ? "open" : "sliding");
        Watch("lift", () => (lift.transform.position.y < 0.01f ? "at the bottom" : lift.transform.position.y > lift.ascendHeight - 0.01f ? "at the top" : "between floors")
                         + (lift.IsPlayerAboard ? ", player aboard" : ""));
        // A hidden player is one whose first child renderer (its Body) is disabled; a frozen
        // player is one whose motor is disabled.
        Watch("trap", () => $"{trap.StateName}; hidden: {Names(players.Where(p => !p.GetComponentsInChildren<Renderer>()[0].enabled))}; " +
                            $"frozen: {Names(players.Where(p => !p.Motor.enabled))}");
        Watch("portal", () => $"texture {Texture(surface)}, rect {surface.GetVector(Shader.PropertyToID("_PortalRect"))}");
        Watch("cloud", () => cloud.enabled ? "drawn" : "hidden");

        // The vertical speed from the previous frame. A bounce is reported only when the speed is
        // above 1 m/s and has risen by more than 1 m/s within one frame; gravity only lowers it,
        // so a steady climb is not reported.
        float lastVy = 0f;
        Scene.OnFrame = () =>
        {
            // The view is updated before Changes runs, so the portal watch reads this frame's
            // texture and rect.
            view.Update(camera, portal, 2f, true, true, new Vector3(500f, 2f, 500f), Quaternion.identity);
            float vy = local.Motor.BaseVelocity.y;
            if (vy > 1f && vy - lastVy > 1f) Say("bounce", $"{local.name} launched up at {vy:F2} m/s from {local.transform.position}");
            lastVy = vy;
            Changes();
        };

        Console.WriteLine("== The Snap Bloom: the remote player stands on its pad; the local player walks on");
        Scene.Walk(local, trap.transform.position);
        Scene.RunUntil(() => trap.StateName == "Grace");
        Scene.Walk(remote, new Vector3(-9f, 0f, -8f));
        Scene.Walk(local, new Vector3(-2f, 0f, 2f));

        Console.WriteLine("== The lift: the local player walks in, rides up and steps out onto the upper deck");
        // The lift's floor spans z 16 to 20 and rises 6 m, which puts it level with the upper
        // deck's top (y 6); the deck runs from z 20 to 40, so walking to z 36 leaves the lift.
        Scene.Walk(local, lift.transform.position);
        Scene.RunUntil(() => lift.transform.position.y >= lift.ascendHeight);
        Scene.Walk(local, new Vector3(0f, 0f, 36f));
        Scene.RunUntil(() => lift.transform.position.y <= 0f);

        Console.WriteLine("== The spore mushroom: the local player walks off the deck's end onto it, then off it");
        // Walking past z 40 leaves the deck. The player falls from y 6 onto the mushroom cap,
        // whose top (y 0.5) is higher than the lower ground (y 0), so the motor stands the player
        // on the cap and the landing launches it.
        Scene.Walk(local, new Vector3(0f, 0f, 42f));
        Scene.RunUntil(() => local.Motor.BaseVelocity.y > 0f);
        Scene.RunUntil(() => local.Motor.BaseVelocity.y < 0f);
        Scene.Walk(local, new Vector3(0f, 0f, 46f));
        Scene.Run(1f);

        Console.WriteLine("== The rift tunnel");
        tunnel.Show();
        // Each call is followed by one frame so that the tunnel has run its update before the tube
        // or flash quad is read.
        Scene.Frame();
        Tube(tunnel, "Show() around the camera");
        tunnel.SetRush(1f);
        Scene.Frame();
        Tube(tunnel, "SetRush(1)");
        tunnel.Flash(1f);
        Scene.Frame();
        // The flash quad is read as the second MeshRenderer under the tunnel, and the tube as the
        // first.
        Say("tunnel", $"Flash(1): flash quad {(tunnel.GetComponentsInChildren<MeshRenderer>()[1].enabled ? "on" : "off")}");
        tunnel.Flash(0f);
        Scene.Frame();
        Say("tunnel", $"Flash(0): flash quad {(tunnel.GetComponentsInChildren<MeshRenderer>()[1].enabled ? "on" : "off")}");
        tunnel.Show(new Vector3(0f, 0f, 100f), Vector3.forward);
        Scene.Frame();
        Tube(tunnel, "Show(origin (0, 0, 100), axis forward)");
        tunnel.Hide();
        Scene.Frame();
        Say("tunnel", $"Hide(): showing {tunnel.Showing}");

        Console.WriteLine("== The portal closes");
        // This frame callback differs from the earlier one only in the fourth argument to
        // view.Update, which is now false, and it no longer reports bounces.
        Scene.OnFrame = () =>
        {
            view.Update(camera, portal, 2f, false, true, new Vector3(500f, 2f, 500f), Quaternion.identity);
            Changes();
        };
        Scene.Run(0.1f);
        Say("portal", $"_HasView {surface.GetFloat(Shader.PropertyToID("_HasView"))}");
        view.Dispose();
        // Changes is called without stepping a frame, so anything it prints was changed by Dispose
        // itself.
        Changes();

        Console.WriteLine("== The season pass screen (status server at " + Environment.GetEnvironmentVariable(MonthlyChallengeStatus.ServerSetting) + ")");
        var root = screen.GetComponent<UIDocument>();
        // Enabling the GameObject runs the screen's OnEnable, which binds the freshly built tree
        // and marks the screen as shown.
        screen.gameObject.SetActive(true);
        // The wait ends once the state label no longer shows the loading string; if that takes
        // more than 10 s of real time, RunUntil throws.
        Scene.RunUntil(() => root.rootVisualElement.Q<Label>("ChallengeState").text != L10n.Get("common.loading"));
        Scene.Run(0.5f);
        Dump(root.rootVisualElement, "shown");
        root.rootVisualElement.Q<Button>("BuyPremium").SendEvent(new ClickEvent());
        // One frame is stepped after the click so that IsBuying is not polled at the same instant
        // the button is pressed.
        Scene.Frame();
        Scene.RunUntil(() => !PremiumPassStore.IsBuying);
        Scene.Run(0.5f);
        Dump(root.rootVisualElement, "after pressing Buy");
        root.rootVisualElement.Q<NavButton>("ViewChallenge").SendEvent(new PointerDownEvent());
        Say("season pass", $"after pressing View challenge, reward reveal armed: {ChallengesScreen.PendingRewardReveal.HasValue}");
        Scene.Run(4.5f);
        Dump(root.rootVisualElement, "4.5 s later");
    }

    /// <summary>
    /// An empty set of players reads as "nobody".
    /// </summary>
    static string Names(IEnumerable<PlayerController> players) => players.Any() ? string.Join(", ", players.Select(p => p.name)) : "nobody";

    static string Texture(Material surface)
    {
        var rt = surface.GetTexture(Shader.PropertyToID("_PortalTex"));
        // A portal with no texture set reads as "none".
        return rt == null ? "none" : $"{rt.width}x{rt.height}";
    }

    static void Tube(RiftTunnel tunnel, string call)
    {
        var tube = tunnel.GetComponentsInChildren<MeshRenderer>()[0].transform;
        Say("tunnel", $"{call}: tube at {tube.position}, facing {tube.forward}, scale {tube.localScale}");
    }

    static void Dump(VisualElement root, string when)
    {
        Console.WriteLine($"-- season pass screen, {when}:");
        // Elements without a name are left out; All lists elements depth first, each parent before
        // its children.
        foreach (var e in All(root).Where(e => e.name != null))
            Console.WriteLine($"   {e.name,-14} {e.GetType().Name,-14} {(e is TextElement t ? $"\"{t.text}\"" : ""),-60} " +
                              $"[{string.Join(" ", e.GetClasses())}]{(e.enabledSelf ? "" : " disabled")}");
    }

    /// <summary>
    /// Lists the element itself, then each child's whole subtree, in child order.
    /// </summary>
    static IEnumerable<VisualElement> All(VisualElement e) => new[] { e }.Concat(e.Children().SelectMany(All));
}
