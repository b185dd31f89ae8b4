using UnityEngine;

public class GunStockLace : MonoBehaviour
{
    public float length = 0.5f;          // Length of the pendulum rod
    public float gravity = 9.81f;        // Gravity influence
    public float damping = 0.05f;        // Damping factor
    public float maxDeviationAngle = 45f; // Maximum swing angle

    public bool showGizmos = false;
    public LayerMask collisionMask;      // Colliders affecting the pendulum, set in inspector

    private Vector3 pendulumDirection;   // Direction of the pendulum swing
    private Vector3 angularVelocity;     // Angular velocity of the pendulum
    private Quaternion baseRotation;     // Original rotation before applying pendulum effect
    private Vector3 restDirection;      // Direction pendulum wants to return to (e.g. downward)
    private Vector3 previousPosition;   // Position in last FixedUpdate (for acceleration)

    void Start()
    {
        // Store the gameObject's original rotation
        baseRotation = transform.rotation;
        // Rest direction (e.g. pointing downward)
        restDirection = baseRotation * -Vector3.up;
        // Initialise pendulumDirection
        pendulumDirection = restDirection;
        // Remember current position 
        previousPosition = transform.position;
    }

    void FixedUpdate()
    {
        // Current acceleration due to parent's motion
        Vector3 velocity = transform.position - previousPosition;
        // Store the position only after measuring, or the next step would always read zero
        // velocity.
        previousPosition = transform.position;
        Vector3 acceleration = velocity * 10;

        // Time step
        float deltaTime = Time.fixedDeltaTime;

        // Compute angular acceleration
        Vector3 gravityEffect = Vector3.Cross(pendulumDirection.normalized, Vector3.down) *gravity / length;
        // Dividing by deltaTime again means sway strength depends on the fixed timestep rate.
        Vector3 inertiaEffect = Vector3.Cross(pendulumDirection.normalized, -acceleration) / deltaTime;
        Vector3 angularAcceleration = gravityEffect + inertiaEffect;

        // Update angular velocity and apply damping
        angularVelocity += angularAcceleration * deltaTime;
        // Clamp01 stops the factor going negative when damping * deltaTime > 1, which would
        // reverse the swing.
        angularVelocity *= Mathf.Clamp01(1f - damping * deltaTime);

        // Apply rotation to the pendulum direction
        Quaternion deltaRotation = Quaternion.Euler(angularVelocity * deltaTime*Mathf.Rad2Deg);
        pendulumDirection = deltaRotation * pendulumDirection;

        // Handle collision limits
        HandleCollisionLimits();

        // Clamp the pendulum direction to stay within the maximum deviation angle
        ClampToMaxAngle();

        // Apply the rotation relative to the parent's base rotation
        transform.rotation = Quaternion.FromToRotation(-Vector3.up,pendulumDirection) * baseRotation;
    }

    /// <summary>
    /// Runs before ClampToMaxAngle so that the angle limit has the final say.
    /// </summary>
    void HandleCollisionLimits()
    {
        // Perform Raycast in swing direction to detect collisions
        RaycastHit hit;
        if (Physics.Raycast(
            transform.position,
            pendulumDirection,
            out hit,
            length,
            collisionMask
        ))
        {
            Vector3 normal = hit.normal;
            // Project pendulum direction onto the surface plane
            Vector3 slideDir = Vector3.ProjectOnPlane(pendulumDirection, normal).normalized;

            // Rotate pendulum towards the slide direction
            float slideAngle = Vector3.Angle(pendulumDirection, slideDir);

            // A max step equal to the full angle lands exactly on slideDir. A magnitude delta of 0
            // keeps the length unchanged.
            pendulumDirection = Vector3.RotateTowards(
                pendulumDirection,
                slideDir,
                slideAngle * Mathf.Deg2Rad,
                0f
            );

            // Damp angular velocity along the collision normal to avoid bounce
            angularVelocity = Vector3.ProjectOnPlane(angularVelocity, normal);
        }
    }

    void ClampToMaxAngle()
    {
        // Get the angle between the rest direction and the current pendulum direction
        float angleFromRest = Vector3.Angle(restDirection, pendulumDirection);
        // If the angle exceeds the max deviation, clamp the direction
        if (angleFromRest > maxDeviationAngle)
        {
            // Rotating from rest by the limit gives the allowed direction nearest the current one.
            // With a 45° limit, a 60° swing becomes 45°.
            pendulumDirection = Vector3.RotateTowards(
                restDirection,
                pendulumDirection,
                maxDeviationAngle * Mathf.Deg2Rad,
                0
            );

            // Dampen the angular velocity when max angle is reached
            angularVelocity *= 0.5f;
        }
    }

    // Draw a line to represent pendulum swing in the editor
    void OnDrawGizmos()
    {
        // Off by default, so gizmos draw only when this is enabled in the inspector.
        if (!showGizmos) return;
        Gizmos.color = Color.yellow;
        Gizmos.DrawLine(transform.position, transform.position + pendulumDirection * length);

        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position + pendulumDirection * length, 0.02f);
    }


}
