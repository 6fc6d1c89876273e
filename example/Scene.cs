// The example's scene, built in code as a scene file would join the game's components, and the host's part
// that moves the players where a person at the controls would take them.
using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

public static class Scene
{
    /// Called after every frame, to watch what changed.
    public static Action OnFrame;

    /// <summary>
    /// Steps the host once, then calls OnFrame, so watchers always see a completed step.
    /// </summary>
    public static void Frame()
    {
        Host.Step();
        OnFrame?.Invoke();
    }

    public static void Run(float seconds)
    {
        // The frame count is the time divided by 0.02, rounded up; for example, 0.03 s gives 2
        // frames.
        for (int i = Mathf.CeilToInt(seconds / 0.02f); i > 0; i--) Frame();
    }

    /// Steps frames until the condition holds; replies from servers arrive in real time.
    public static void RunUntil(Func<bool> done, float timeoutSeconds = 10f)
    {
        // The timeout counts real time, not game time. The condition is checked before each frame,
        // so a condition that already holds steps no frames.
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed.TotalSeconds > timeoutSeconds) throw new TimeoutException();
            Frame();
            // Sleeping gives real time to pass, so server replies can arrive while frames are
            // stepped.
            Thread.Sleep(1);
        }
    }

    /// Walks the player at walking speed to the point (horizontally), as the move control would.
    public static void Walk(PlayerController player, Vector3 to, float speed = 3f)
    {
        RunUntil(() =>
        {
            // Only the horizontal distance counts, so the target's y is ignored. For example,
            // going from (-3, 0, -5) to (-6, 0, -5) gives d = (-3, 0, 0) and a velocity of (-3, 0,
            // 0).
            var d = to - player.transform.position;
            d.y = 0f;
            var v = d.magnitude < 0.1f ? Vector3.zero : d.normalized * speed;
            // The vertical velocity is kept, so falling and launches carry on while the player
            // walks. Within 0.1 m of the target, the horizontal velocity is set to zero and the
            // walk ends.
            player.Motor.BaseVelocity = new Vector3(v.x, player.Motor.BaseVelocity.y, v.z);
            return v == Vector3.zero;
        });
    }

    static GameObject Make(string name, Vector3 at, Transform parent = null)
    {
        var go = new GameObject(name);
        // Objects start inactive so that their components' fields are set before Awake and
        // OnEnable run on activation; PlayerController.OnEnable, for example, reads isLocalPlayer.
        go.SetActive(false);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        return go;
    }

    static MeshRenderer Visual(GameObject go, Bounds box, Material material = null)
    {
        // The mesh holds bounds only, with no vertices.
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = go.name, bounds = box };
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = material;
        return r;
    }

    /// A solid box around the centre, seen and stood on.
    public static BoxCollider Block(string name, Vector3 centre, Vector3 size)
    {
        // The top of the box is at centre.y + size.y / 2; for example, the ground's top is -0.5 +
        // 0.5 = 0.
        var go = Make(name, centre);
        var c = go.AddComponent<BoxCollider>();
        c.size = size;
        Visual(go, new Bounds(Vector3.zero, size));
        go.SetActive(true);
        return c;
    }

    public static Camera MainCamera(Vector3 at)
    {
        var go = Make("Main Camera", at);
        go.tag = "MainCamera";
        var cam = go.AddComponent<Camera>();
        go.SetActive(true);
        return cam;
    }

    public static PlayerController Player(string name, bool local, Vector3 at)
    {
        var go = Make(name, at);
        if (local) go.tag = "Player";
        var c = go.AddComponent<BoxCollider>();
        // The box runs from the feet up to 2 m, matching the motor's pivot at the feet.
        c.center = new Vector3(0f, 1f, 0f);
        c.size = new Vector3(0.6f, 2f, 0.6f);
        Visual(Make("Body", Vector3.zero, go.transform), new Bounds(new Vector3(0f, 1f, 0f), c.size)).gameObject.SetActive(true);
        // Because of RequireComponent, adding PlayerController also adds the
        // KinematicCharacterMotor it needs.
        var p = go.AddComponent<PlayerController>();
        p.isLocalPlayer = local;
        // The actions are new and unbound; the players are moved only by Walk.
        p.moveAction = InputActionReference.Create(new InputAction("Move"));
        p.jumpAction = InputActionReference.Create(new InputAction("Jump"));
        go.SetActive(true);
        return p;
    }

    /// A lift whose floor is flush with the ground at its foot, with one door panel at its front (-z).
    public static SlidingDoorLift Lift(Vector3 at, float height)
    {
        var go = Make("Lift", at);
        var floor = go.AddComponent<BoxCollider>();
        // The floor is 0.2 m thick with its centre at -0.1, so its top is at the lift's own y,
        // flush with ground at y 0.
        floor.center = new Vector3(0f, -0.1f, 0f);
        floor.size = new Vector3(4f, 0.2f, 4f);
        var cabin = Make("Cabin", Vector3.zero, go.transform);
        Visual(cabin, new Bounds(new Vector3(0f, 1.5f, 0f), new Vector3(4f, 3f, 4f)));
        // The door sits at z -2, the front edge of the 4 m deep cabin.
        var door = Make("Door", new Vector3(0f, 1.5f, -2f), go.transform);
        Visual(door, new Bounds(Vector3.zero, new Vector3(2.4f, 3f, 0.1f)));
        cabin.SetActive(true);
        door.SetActive(true);
        var lift = go.AddComponent<SlidingDoorLift>();
        lift.doorPanels = new[] { door.transform };
        lift.cabin = cabin.transform;
        lift.ascendHeight = height;
        lift.ascendSpeed = lift.descendSpeed = 3f;
        go.SetActive(true);
        return lift;
    }

    public static SnapBloomTrap Trap(Vector3 at)
    {
        var go = Make("Snap Bloom", at);
        var trap = go.AddComponent<SnapBloomTrap>();
        trap.petals = new Transform[5];
        for (int i = 0; i < 5; i++)
        {
            var petal = Make("Petal " + i, Vector3.zero, go.transform);
            Visual(petal, new Bounds(new Vector3(0f, 0.8f, 0.4f), new Vector3(0.6f, 1.6f, 0.1f)));
            petal.SetActive(true);
            trap.petals[i] = petal.transform;
        }
        var glow = Make("Glow", new Vector3(0f, 0.3f, 0f), go.transform);
        trap.glowRenderer = Visual(glow, new Bounds(Vector3.zero, new Vector3(0.4f, 0.4f, 0.4f)), new Material(Shader.Find("Map2/Glow")));
        var burst = Make("Bursts", Vector3.zero, go.transform);
        trap.snapBurst = burst.AddComponent<ParticleSystem>();
        trap.releaseBurst = burst.AddComponent<ParticleSystem>();
        glow.SetActive(true);
        burst.SetActive(true);
        go.SetActive(true);
        return trap;
    }

    public static SporeMushroomBoost Mushroom(Vector3 at)
    {
        // The cap's top is 0.5 m above the given point. SporeMushroomBoost goes on the collider's
        // own GameObject, which is where PlayerController looks for it on landing.
        var cap = Block("Spore Mushroom", at + new Vector3(0f, 0.25f, 0f), new Vector3(2f, 0.5f, 2f));
        return cap.gameObject.AddComponent<SporeMushroomBoost>();
    }

    /// A portal disc of radius 2 facing -z, its surface material and its own renderers (disc and rim).
    public static (Transform portal, Material surface, Renderer[] own) Portal(Vector3 at)
    {
        var go = Make("Portal", at);
        // The 180° turn about y makes the disc face -z, toward the camera.
        go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        var surface = new Material(Shader.Find("Map2/RiftPortal"));
        // The 4 × 4 disc gives a radius of 2; the rim is a little wider and thicker.
        var disc = Visual(Make("Disc", Vector3.zero, go.transform), new Bounds(Vector3.zero, new Vector3(4f, 4f, 0.01f)), surface);
        var rim = Visual(Make("Rim", Vector3.zero, go.transform), new Bounds(Vector3.zero, new Vector3(4.4f, 4.4f, 0.2f)));
        disc.gameObject.SetActive(true);
        rim.gameObject.SetActive(true);
        go.SetActive(true);
        return (go.transform, surface, new Renderer[] { disc, rim });
    }

    public static RiftTunnel Tunnel()
    {
        var go = Make("Rift Tunnel", Vector3.zero);
        var tunnel = go.AddComponent<RiftTunnel>();
        tunnel.tunnelMaterial = new Material(Shader.Find("Map2/RiftTunnel"));
        tunnel.flashMaterial = new Material(Shader.Find("Map2/RiftFlash"));
        go.SetActive(true);
        return tunnel;
    }

    public static MeshRenderer Cloud(Vector3 at)
    {
        var go = Make("Cloud", at);
        var r = Visual(go, new Bounds(Vector3.zero, new Vector3(40f, 10f, 40f)), new Material(Shader.Find("Map2/VolumetricCloud")));
        go.SetActive(true);
        return r;
    }

    /// The season pass screen on its UIDocument, not shown yet: enabling its GameObject shows it.
    public static SeasonPassScreen SeasonPass()
    {
        // The GameObject is never activated here, so the screen's OnEnable waits until Program
        // enables it, by which time the document's tree asset is set.
        var go = Make("Season Pass", Vector3.zero);
        var screen = go.AddComponent<SeasonPassScreen>();
        screen.GetComponent<UIDocument>().visualTreeAsset = Resources.Load<VisualTreeAsset>("SeasonPass");
        return screen;
    }
}
