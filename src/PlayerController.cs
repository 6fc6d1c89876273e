using KinematicCharacterController;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// A player in the room: the one this client controls (<see cref="Local"/>) or a remote one.
/// While in the air it falls under gravity until it lands; landing on a Spore Mushroom
/// launches it to that mushroom's multiple of the normal jump height.
/// </summary>
[RequireComponent(typeof(KinematicCharacterMotor))]
public class PlayerController : MonoBehaviour
{
    /// <summary>The player this client controls, while it is enabled.</summary>
    public static PlayerController Local { get; private set; }

    [Tooltip("Marks the player this client controls; the other players in the room are remote.")]
    public bool isLocalPlayer;

    [Header("Controls")]
    public InputActionReference moveAction;
    public InputActionReference jumpAction;

    [Tooltip("Height of a normal jump (m).")]
    public float jumpHeight = 1.2f;

    private bool _inAir;

    public KinematicCharacterMotor Motor { get; private set; }

    private void Awake()
    {
        Motor = GetComponent<KinematicCharacterMotor>();
    }

    private void OnEnable()
    {
        if (!isLocalPlayer) return;
        Local = this;
        moveAction?.action?.Enable();
        jumpAction?.action?.Enable();
    }

    private void OnDisable()
    {
        if (Local == this) Local = null;
    }

    private void FixedUpdate()
    {
        if (!Motor.enabled) return;
        Collider ground = Motor.GroundCollider;
        if (ground == null)
        {
            _inAir = true;
            Motor.BaseVelocity += Physics.gravity * Time.deltaTime;
            return;
        }
        if (!_inAir || Motor.BaseVelocity.y > 0f) return;

        // Landed: a mushroom throws the player up to its multiple of the jump height, v = sqrt(2gh).
        if (ground.TryGetComponent(out SporeMushroomBoost boost))
            LaunchWithVelocity(Vector3.up * Mathf.Sqrt(2f * Physics.gravity.magnitude * jumpHeight * boost.heightMultiplier));
        else
            ResetAirState(false);
    }

    /// <summary>Sets the motor's velocity and puts the player in the air.</summary>
    public void LaunchWithVelocity(Vector3 velocity)
    {
        Motor.BaseVelocity = velocity;
        _inAir = true;
    }

    /// <summary>Ends the air state; the motor's velocity is cleared unless <paramref name="keepVelocity"/>.</summary>
    public void ResetAirState(bool keepVelocity)
    {
        _inAir = false;
        if (!keepVelocity) Motor.BaseVelocity = Vector3.zero;
    }
}
