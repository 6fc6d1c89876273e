// Stand-in for the Kinematic Character Controller package: a mover that follows its controller's goal, and a
// character motor that moves by its velocity, stands on the colliders below it and rides the mover it stands on.
using UnityEngine;

namespace KinematicCharacterController
{
    public interface IMoverController
    {
        void UpdateMovement(out Vector3 goalPosition, out Quaternion goalRotation, float deltaTime);
    }

    public class PhysicsMover : MonoBehaviour
    {
        public IMoverController MoverController;
        public Quaternion TransientRotation => transform.rotation;

        void FixedUpdate()
        {
            if (MoverController == null) return;
            MoverController.UpdateMovement(out var position, out var rotation, Time.deltaTime);
            transform.SetPositionAndRotation(position, rotation);
        }
    }

    /// The body's pivot is at its feet.
    public class KinematicCharacterMotor : MonoBehaviour
    {
        const float GroundSnap = 0.05f, StepHeight = 0.5f;
        PhysicsMover _mover;
        Vector3 _moverSeenAt;

        public Vector3 BaseVelocity;

        /// What the body stands on after the last step; null while in the air.
        public Collider GroundCollider { get; private set; }

        public void SetPosition(Vector3 position, bool bypassInterpolation = true)
        {
            transform.position = position;
            _mover = null;
        }

        void FixedUpdate()
        {
            var pos = transform.position;
            if (_mover != null) pos += _mover.transform.position - _moverSeenAt;
            float feet = pos.y;
            pos += BaseVelocity * Time.deltaTime;

            // The highest top under the body, no more than a step above its feet before this step, that it has now reached.
            GroundCollider = null;
            if (BaseVelocity.y <= 0f)
                foreach (var c in FindObjectsByType<Collider>(FindObjectsSortMode.None))
                {
                    var b = c.bounds;
                    if (!c.enabled || c.transform.IsChildOf(transform)) continue;
                    if (pos.x < b.min.x || pos.x > b.max.x || pos.z < b.min.z || pos.z > b.max.z) continue;
                    if (b.max.y > feet + StepHeight || pos.y > b.max.y + GroundSnap) continue;
                    if (GroundCollider == null || b.max.y > GroundCollider.bounds.max.y) GroundCollider = c;
                }
            if (GroundCollider != null) pos.y = GroundCollider.bounds.max.y;

            _mover = GroundCollider != null ? GroundCollider.GetComponentInParent<PhysicsMover>() : null;
            if (_mover != null) _moverSeenAt = _mover.transform.position;
            transform.position = pos;
        }
    }
}
