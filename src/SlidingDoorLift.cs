using UnityEngine;
using KinematicCharacterController;

/// <summary>
/// A lift with sliding doors that lifts the player up when they're inside.
///
/// ── How it works ────────────────────────────────────────────────────────
///  • DOORS: each entry in doorPanels is a panel transform that slides along
///    doorSlideLocalDir (a LOCAL direction) doorSlideDistance units when open.
///  • DETECTION: the doors open when the player is within openRadius of the cabin's
///    centre, and close when they are further away.
///  • ASCEND: when the player is inside the cabin's footprint (XZ, insideInset shrinks
///    it) for ascendDelay seconds, the lift rises by ascendHeight at ascendSpeed, moved
///    by the PhysicsMover.
///  • DESCEND: when they step back out, it lowers at descendSpeed.
///
/// ── Setup in Unity ──────────────────────────────────────────────────────
///  • SlidingDoorLift.cs + Kinematic Character Controller's PhysicsMover on the cabin.
///  • doorPanels = the door transform(s); cabin = the cabin's visual root (for footprint).
/// </summary>
[RequireComponent(typeof(PhysicsMover))]
public class SlidingDoorLift : MonoBehaviour, IMoverController, IRideablePlatform
{
    [Header("Doors")]
    [Tooltip("Door panels that slide open. For a single panel, just one entry.")]
    public Transform[] doorPanels;
    [Tooltip("Local-space direction each panel slides to open.")]
    public Vector3 doorSlideLocalDir = Vector3.right;
    [Tooltip("How far (world units) each panel slides to fully open. ~ the door's width.")]
    public float doorSlideDistance = 2.4f;
    [Tooltip("Seconds for the doors to fully open/close.")]
    public float doorOpenTime = 1f;
    [Tooltip("Player within this distance of the cabin centre opens the doors.")]
    public float openRadius = 6f;

    [Tooltip("How high the lift rises when the player is inside, in world units.")]
    public float ascendHeight = 200f;
    [Tooltip("Ascend speed (units/second).")]
    public float ascendSpeed = 25f;
    [Tooltip("Descend speed (units/second).")]
    public float descendSpeed = 25f;
    [Tooltip("Seconds the player must be inside before it starts rising.")]
    public float ascendDelay = 0.5f;

    [Header("Ascend / descend")]
    [Tooltip("Reference used for the cabin footprint (inside test). Leave empty to use all renderers.")]
    public Transform cabin;
    [Header("Inside detection")]
    [Tooltip("Shrinks the cabin footprint for the inside test (0 = full, 0.3 = 30% smaller).")]
    [Range(0f, 0.9f)] public float insideInset = 0.2f;
    [Tooltip("Vertical slack below the cabin floor still counted as inside.")]
    public float insideHeightMargin = 1f;

    [Header("Player")]
    public string playerTag = "Player";
    [Tooltip("Carry the player up/down with the lift (recommended).")]
    public bool carryPlayer = true;

    private Vector3 _startPos;
    private Vector3[] _doorClosedLocal;
    private float _doorAmount;          // 0 closed .. 1 open
    private bool _goingUp;
    private bool _playerInside;
    private float _insideTimer;
    private Transform _player;
    private Collider _playerCol;
    private PhysicsMover _mover;
    private Vector3 _goalPos;

    private void Awake()
    {
        // Both heights are measured from this start, so the lift must sit at its lowest point when
        // play begins.
        _startPos = transform.position;
        _goalPos = _startPos;
        _mover = GetComponent<PhysicsMover>();
        _mover.MoverController = this;

        if (doorPanels != null)
        {
            // Closed positions are taken once, and each open pose is an offset from them, so
            // moving panels in play does not build up drift.
            _doorClosedLocal = new Vector3[doorPanels.Length];
            for (int i = 0; i < doorPanels.Length; i++)
                if (doorPanels[i] != null)
                    _doorClosedLocal[i] = doorPanels[i].localPosition;
        }
    }

    private void Update()
    {
        float dt = Time.deltaTime;

        if (_player == null)
        {
            // The player is searched for each frame until found, and again after being destroyed.
            GameObject playerObj = GameObject.FindGameObjectWithTag(playerTag);
            if (playerObj != null)
            {
                _player = playerObj.transform;
                _playerCol = playerObj.GetComponent<Collider>();
            }
        }

        // The footprint is rebuilt each frame from renderer bounds, so it rises with the cabin.
        Bounds footprint = new Bounds();
        bool haveFootprint = false;
        if (cabin != null)
        {
            foreach (Renderer r in cabin.GetComponentsInChildren<Renderer>())
            {
                if (r == null) continue;
                if (!haveFootprint) { footprint = r.bounds; haveFootprint = true; }
                else footprint.Encapsulate(r.bounds);
            }
        }
        if (!haveFootprint)
        {
            // Fall back to all non-door renderers.
            foreach (Renderer r in GetComponentsInChildren<Renderer>())
            {
                if (r == null) continue;
                bool isDoor = false;
                if (doorPanels != null)
                    foreach (Transform d in doorPanels)
                        if (d != null && (r.transform == d || r.transform.IsChildOf(d))) isDoor = true;
                if (isDoor) continue;
                if (!haveFootprint) { footprint = r.bounds; haveFootprint = true; }
                else footprint.Encapsulate(r.bounds);
            }
        }

        // Doors: open near the cabin centre, close when the player leaves.
        bool shouldOpen = false;
        bool inside = false;
        if (_player != null && _playerCol != null && haveFootprint)
        {
            Vector3 playerPos = _playerCol.bounds.center;
            shouldOpen = (playerPos - footprint.center).magnitude <= openRadius;

            // Inside = horizontally within the shrunken footprint, vertically at/above the floor.
            float halfX = footprint.size.x * insideInset * 0.5f;
            float halfZ = footprint.size.z * insideInset * 0.5f;
            float feetY = _playerCol.bounds.min.y;
            inside = playerPos.x >= footprint.min.x + halfX && playerPos.x <= footprint.max.x - halfX
                  && playerPos.z >= footprint.min.z + halfZ && playerPos.z <= footprint.max.z - halfZ
                  && feetY >= footprint.min.y - insideHeightMargin
                  && feetY <= footprint.max.y;
        }

        float targetDoor = shouldOpen ? 1f : 0f;
        // The step is a fraction of the full travel per second, so 1 s of doorOpenTime covers
        // closed to open; the 0.01 floor guards against zero.
        _doorAmount = Mathf.MoveTowards(_doorAmount, targetDoor, dt / Mathf.Max(0.01f, doorOpenTime));
        if (doorPanels != null && _doorClosedLocal != null)
        {
            Vector3 slide = doorSlideLocalDir.normalized * doorSlideDistance * _doorAmount;
            for (int i = 0; i < doorPanels.Length; i++)
                if (doorPanels[i] != null)
                    doorPanels[i].localPosition = _doorClosedLocal[i] + slide;
        }

        _playerInside = inside;

        // Ascend / descend around the cabin's own start position.
        if (inside)
        {
            _insideTimer += dt;
            // Once inside long enough the lift climbs; leaving resets the timer and sends it back
            // down.
            if (_insideTimer >= ascendDelay) _goingUp = true;
        }
        else
        {
            _insideTimer = 0f;
            _goingUp = false;
        }
    }

    /// <summary>
    /// IRideablePlatform - true while the player is inside and the lift is still moving
    /// towards its target.
    /// </summary>
    public bool IsPlayerAboard
    {
        get
        {
            if (!_playerInside) return false;
            Vector3 target = _goingUp ? _startPos + Vector3.up * ascendHeight : _startPos;
            // 0.0004 is 0.02 m squared, so the player stops counting as aboard within 2 cm of the
            // target.
            return (_goalPos - target).sqrMagnitude > 0.0004f;
        }
    }

    /// <summary>IMoverController: steps the lift's goal towards the ascend/descend target; the mover handles the per-frame movement.</summary>
    public void UpdateMovement(out Vector3 goalPosition, out Quaternion goalRotation, float deltaTime)
    {
        Vector3 targetPos = _goingUp ? _startPos + Vector3.up * ascendHeight : _startPos;
        float speed = _goingUp ? ascendSpeed : descendSpeed;
        _goalPos = Vector3.MoveTowards(_goalPos, targetPos, Mathf.Max(0f, speed) * deltaTime);
        goalPosition = _goalPos;
        // Rotation is kept as it is; only height changes.
        goalRotation = _mover.TransientRotation;
    }

    private void OnDrawGizmosSelected()
    {
        Bounds b = new Bounds();
        bool any = false;
        Transform footprintRoot = cabin != null ? cabin : transform;
        foreach (Renderer r in footprintRoot.GetComponentsInChildren<Renderer>())
        {
            if (r == null) continue;
            if (!any) { b = r.bounds; any = true; }
            else b.Encapsulate(r.bounds);
        }
        if (any)
        {
            Gizmos.color = new Color(0.3f, 0.8f, 1f, 0.9f);
            // The gizmo shrinks each side by the full inset, the same total the inside test takes
            // off.
            Gizmos.DrawWireCube(b.center, new Vector3(b.size.x * (1f - insideInset), b.size.y, b.size.z * (1f - insideInset)));
            Gizmos.color = new Color(1f, 0.8f, 0.2f, 0.5f);
            Gizmos.DrawWireSphere(b.center, openRadius);
        }

        Vector3 basePos = Application.isPlaying ? _startPos : transform.position;
        Gizmos.color = Color.green;
        Gizmos.DrawLine(basePos, basePos + Vector3.up * ascendHeight);
    }
}
