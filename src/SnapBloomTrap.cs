using System.Collections.Generic;
using TELVOVIO.Audio;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Snap Bloom — a man-eating flower on the forest floor.
///
/// A bud of swirled glossy petals just taller than a Crumb. It stands open and
/// still; the moment a player steps onto the pad at its feet the petal tips
/// start to lift, and after a beat of warning they snap shut around that
/// player. Shut, the bud rocks gently with whatever it is holding while it
/// "digests" for a few seconds, then springs back open and is ready again.
///
/// Everyone on the pad is hidden while eaten; only the local player's
/// movement and input are suspended, and they are thrown back out on release.
/// </summary>
public class SnapBloomTrap : MonoBehaviour
{
    /// <summary>
    /// Cycle runs Open, Warning, Snapping, then Holding if anyone was caught or Opening on a whiff,
    /// then Opening, Grace and back to Open.
    /// </summary>
    private enum State { Open, Warning, Snapping, Holding, Opening, Grace }

    [Header("Timing")]
    [Min(0.1f)] public float warningTime = 1.5f;
    [Min(0.1f)] public float trapTime = 5f;
    [Min(0f)] public float graceTime = 2.5f;
    [Min(0.05f)] public float snapTime = 0.16f;
    [Min(0.1f)] public float openTime = 0.55f;

    [Tooltip("How long an empty snap stays shut before reopening.")]
    [Min(0f)] public float whiffHold = 0.7f;

    [Header("Shape")]
    public Transform[] petals;
    [Tooltip("Petal hinge angle when open (degrees above flat).")]
    public float openAngle = 8f;
    [Tooltip("Petal angle while warning (they lift towards this).")]
    public float warnAngle = 42f;
    [Tooltip("Petal angle when shut (past vertical so the tips meet).")]
    public float closedAngle = 101f;

    [Header("Detection")]
    [Tooltip("Players within this radius (metres, horizontal, before scale) of the centre are on the flower.")]
    public float triggerRadius = 1.45f;
    public float triggerHeight = 1.6f;

    [Header("Feel")]
    public Renderer glowRenderer;
    public ParticleSystem snapBurst;
    public ParticleSystem releaseBurst;
    public Color glowIdle = new Color(1f, 0.75f, 0.15f);
    public Color glowAlarm = new Color(1f, 0.15f, 0.35f);
    public float glowIdleIntensity = 0.6f;
    public float glowAlarmIntensity = 4f;
    public bool playSounds = true;

    public static event System.Action OnLocalSnapped;

    private readonly List<PlayerController> _inside = new List<PlayerController>();
    private readonly List<PlayerController> _swallowed = new List<PlayerController>();
    private readonly List<Renderer> _hidden = new List<Renderer>();

    // Who actually gets held, and how. Only the local player's controls are
    // suspended — the rest of the room cannot reach into our input graph.
    private PlayerController _frozen;
    private readonly List<InputAction> _suspended = new List<InputAction>();

    private PlayerController[] _players = new PlayerController[0];
    private float _scan;

    private State _state;
    private float _stateTime;

    // The jaw rotation actually rendered. Spring-driven — see Update.
    private float _angle;
    private float _angleVel;
    private float _seed;

    private MaterialPropertyBlock _mpb;
    private Quaternion _rootRot;

    private void Awake()
    {
        _angle = openAngle;
        _seed = Random.value * 10f;
        _rootRot = transform.localRotation;
        _mpb = new MaterialPropertyBlock();
        ApplyPetals(0f);
    }

    private void OnDisable()
    {
        ReleaseAll(false);
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        _stateTime += dt;

        // Rescans the scene for players every half second rather than every frame; anyone who
        // joins in between is not seen until the next rescan.
        if ((_scan -= dt) <= 0f)
        {
            _scan = 0.5f;
            _players = FindObjectsByType<PlayerController>(FindObjectsSortMode.None);
        }

        Sense();

        float target;
        float shiver = 0f;
        float warn01 = 0f;

        switch (_state)
        {
            case State.Open:
                target = openAngle;
                if (_inside.Count > 0)
                {
                    Enter(State.Warning);
                    if (playSounds) Sfx("trap_warn", 0.7f, 1f);
                }
                break;

            case State.Warning:
                // Ease into the snap.
                float t = Mathf.Clamp01(_stateTime / warningTime);
                target = Mathf.Lerp(openAngle, warnAngle, t * t);
                shiver = Mathf.Lerp(2f, 7f, t);
                warn01 = t;
                if (_stateTime >= warningTime) Snap();
                break;

            case State.Snapping:
                target = closedAngle;
                warn01 = 1f;
                // Hold the shut pose a beat so even a whiff reads as the plant
                // closing rather than blinking shut for one frame.
                if (_stateTime >= snapTime + (_swallowed.Count > 0 ? 0f : whiffHold))
                    Enter(_swallowed.Count > 0 ? State.Holding : State.Opening);
                break;

            case State.Holding:
                target = closedAngle;
                warn01 = 0.6f;
                HoldFrozen(); // keep the held player on the disc, every frame
                if (_stateTime >= trapTime)
                {
                    ReleaseAll(true);
                    Enter(State.Opening);
                }
                break;

            case State.Opening:
                target = openAngle;
                if (_stateTime >= openTime) Enter(State.Grace);
                break;

            default: // Grace
                target = openAngle;
                if (_stateTime >= graceTime && _inside.Count == 0) Enter(State.Open);
                else if (_stateTime >= graceTime + 1.5f) Enter(State.Open); // they never left — don't stay dead
                break;
        }

        // ---- The jaw: a damped spring, no clock -------------------------
        // Stiffer towards the snap, so it crashes together and eases apart.
        float omega = (_state == State.Snapping ? 9f : _state == State.Opening ? 3.2f : 6f) * Mathf.PI * 2f;
        // Lower damping while opening lets the petals overshoot and wobble as they part.
        float zeta = _state == State.Opening ? 0.35f : 0.6f;
        // Semi-implicit Euler steps of a damped spring that pulls _angle towards target; it is
        // driven by deltaTime and has no fixed duration. The frame is cut into steps of at most
        // 1/60 s, as a longer step makes the stiff snap spring blow up.
        int steps = Mathf.CeilToInt(dt * 60f);
        for (int i = 0; i < steps; i++)
        {
            float accel = omega * omega * (target - _angle) - 2f * zeta * omega * _angleVel;
            _angleVel += accel * (dt / steps);
            _angle += _angleVel * (dt / steps);
        }

        ApplyPetals(shiver);

        // ---- Digesting: a slow, uneasy rock with whatever is inside -----
        if (_state == State.Holding)
        {
            float sway = Time.time * 7f;
            // The rock is applied on top of the rotation captured in Awake, so the authored
            // orientation is restored once holding ends.
            transform.localRotation = _rootRot * Quaternion.Euler(
                Mathf.Sin(sway) * 4f, 0f, Mathf.Cos(sway * 1.3f) * 4f);
        }
        else
        {
            transform.localRotation = _rootRot;
        }

        // ---- Glow breathes slowly at rest and pulses fast in alarm
        if (glowRenderer != null)
        {
            // Any warning value above zero switches the breathing from 2.2 to 18 radians per
            // second; the per-instance seed keeps flowers out of step.
            float breathe = 0.5f + 0.5f * Mathf.Sin(Time.time * (warn01 > 0f ? 18f : 2.2f) + _seed);
            Color col = Color.Lerp(glowIdle, glowAlarm, warn01);
            // Breathing scales intensity between 75% and 100% of the lerped value.
            float intensity = Mathf.Lerp(glowIdleIntensity, glowAlarmIntensity, warn01) * (0.75f + 0.25f * breathe);
            glowRenderer.GetPropertyBlock(_mpb);
            _mpb.SetColor("_EmissionColor", col * intensity);
            glowRenderer.SetPropertyBlock(_mpb);
        }
    }

    private void Enter(State s)
    {
        _state = s;
        _stateTime = 0f;
    }

    private void Sense()
    {
        _inside.Clear();
        Vector3 c = transform.position;
        // Only the x scale is used, so a flower scaled unevenly keeps a circular trigger sized by
        // x.
        float r = triggerRadius * transform.lossyScale.x;

        foreach (PlayerController p in _players)
        {
            if (p == null || !p.isActiveAndEnabled) continue;
            Vector3 d = p.transform.position - c;
            // The height band runs from 0.6 below the centre up to triggerHeight above it and is
            // not scaled.
            if (d.y < -0.6f || d.y > triggerHeight) continue;
            d.y = 0f;
            if (d.sqrMagnitude <= r * r) _inside.Add(p);
        }
    }

    /// <summary>Everyone on the disc when the jaws meet goes in, not just the one who touched it first.</summary>
    private void Snap()
    {
        Enter(State.Snapping);
        _swallowed.Clear();
        // This copies the contents, so _swallowed stays fixed even though Sense clears _inside
        // every frame.
        _swallowed.AddRange(_inside);

        foreach (PlayerController p in _swallowed)
        {
            // Hide every visual so the body can't be seen poking out — the
            // petals sit over them and a player taller than the lip would stick up.
            foreach (Renderer r in p.GetComponentsInChildren<Renderer>())
            {
                // Renderers that were already off are skipped, so release does not switch on
                // anything that was hidden beforehand.
                if (!r.enabled) continue;
                r.enabled = false;
                _hidden.Add(r);
            }

            // Only the local player is frozen; everyone else caught is only hidden.
            if (p == PlayerController.Local) Freeze(p);
        }

        if (snapBurst != null) snapBurst.Play(true);
        if (playSounds) Sfx("trap_snap", 1f, 1f);
    }

    /// <summary>
    /// Where the players live while eaten: just above the pad's centre.
    /// </summary>
    private Vector3 HoldPoint => transform.position + Vector3.up * 0.05f;
    /// <summary>
    /// The release height scales with y, for example 0.45 × 2 = 0.9 above the centre at scale 2,
    /// while HoldPoint stays a fixed 0.05.
    /// </summary>
    private Vector3 ReleasePoint => transform.position + Vector3.up * (0.45f * transform.lossyScale.y);

    private void Freeze(PlayerController p)
    {
        _frozen = p;
        p.ResetAirState(false);
        OnLocalSnapped?.Invoke();

        // Only suspend actions that are currently enabled, so only those get re-enabled.
        foreach (var field in typeof(PlayerController).GetFields(
                     System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public))
        {
            if (field.FieldType != typeof(InputActionReference)) continue;
            var input = field.GetValue(p) as InputActionReference;
            if (input == null || input.action == null || !input.action.enabled) continue;
            input.action.Disable();
            _suspended.Add(input.action);
        }

        // The motor owns position. Stop it AND null its velocity so no leftover
        // launch speed snaps the body away the instant it is re-enabled.
        var motor = p.Motor;
        if (motor != null)
        {
            // Velocity is cleared before the motor is disabled, otherwise it would carry over when
            // the motor is re-enabled.
            motor.BaseVelocity = Vector3.zero;
            motor.SetPosition(HoldPoint, true);
            motor.enabled = false;
        }
    }

    private void HoldFrozen()
    {
        // The motor is disabled at this point, so the transform is set directly every frame to
        // keep the body pinned.
        if (_frozen != null) _frozen.transform.position = HoldPoint;
    }

    /// <summary>End of the bite: give them back, and optionally throw them up and out.</summary>
    private void ReleaseAll(bool popOut)
    {
        // Bring the visuals back first.
        foreach (Renderer r in _hidden) if (r != null) r.enabled = true;
        _hidden.Clear();

        if (_frozen != null)
        {
            var motor = _frozen.Motor;
            if (motor != null)
            {
                motor.enabled = true;
                motor.SetPosition(ReleasePoint, true);
                _frozen.ResetAirState(false);

                if (popOut)
                {
                    // Straight up and out.
                    _frozen.LaunchWithVelocity(Vector3.up * 6.5f);
                }
            }

            // Only actions that were disabled in Freeze are re-enabled here; the list is then
            // cleared so a second release does nothing.
            foreach (InputAction a in _suspended) if (a != null) a.Enable();
            _suspended.Clear();
            _frozen = null;
        }

        // Releasing from OnDisable passes false, so there is no burst, sound or launch.
        if (popOut && _swallowed.Count > 0)
        {
            if (releaseBurst != null) releaseBurst.Play(true);
            if (playSounds) Sfx("trap_pop", 0.8f, 1f);
        }

        _swallowed.Clear();
    }

    private void Sfx(string name, float vol, float pitch) =>
        GameplayAudio.PlayAt(name, transform.position, vol, pitch);

    /// <summary>
    /// Each petal opens radially OUTWARD about its own base hinge — that is what
    /// "opening" reads as on a flower. The warning shiver is a jitter layered on top.
    /// </summary>
    private void ApplyPetals(float shiver)
    {
        if (petals == null) return;
        for (int i = 0; i < petals.Length; i++)
        {
            Transform p = petals[i];
            if (p == null) continue;

            // Petals are spread evenly around the stem, for example 90 degrees apart when there
            // are four.
            float heading = 360f * i / petals.Length;

            // Alive while standing: each petal breathes on its own phase. A
            // mechanically synchronised plant reads as a trap model, not a flower.
            float idle = (_state == State.Open || _state == State.Grace)
                ? Mathf.Sin(Time.time * 1.6f + i * 0.9f + _seed) * 2.5f
                : 0f;
            float jitter = shiver > 0f
                ? (Mathf.PerlinNoise(Time.time * 22f, i * 3.1f + _seed) - 0.5f) * 2f * shiver
                : 0f;

            // Pitch applied AFTER the heading, so it tilts in each petal's own
            // frame — outward from the heart for every one of them.
            p.localRotation = Quaternion.Euler(0f, heading, 0f)
                            * Quaternion.Euler(-(_angle + idle + jitter), 0f, 0f);
        }
    }

    public bool IsHoldingSomeone => _state == State.Holding;
    public string StateName => _state.ToString();

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(1f, 0.3f, 0.5f, 0.8f);
        float r = triggerRadius * transform.lossyScale.x;
        Vector3 c = transform.position;
        const int Segments = 32;
        Vector3 prev = c + Vector3.right * r;
        for (int i = 1; i <= Segments; i++)
        {
            float a = i * Mathf.PI * 2f / Segments;
            Vector3 next = c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
            Gizmos.DrawLine(prev, next);
            prev = next;
        }
    }
}
