/*
 * Simulates one point that gravity pulls around a hinge on this transform and keeps it on a circle
 * of radius distanceLimit within signed angle limits. Start places the point at rest along the
 * waggle direction. Execute then runs each Update, or from outside when ManualExecution is set.
 * Each step integrates velocity, optionally eases the point toward rest, and projects it back onto
 * the hinge circle. It then rebuilds velocity from the constrained movement and turns hingeGraphic
 * to face the point.
 */
using UnityEngine;

/// <summary>
/// Self-driven hinge waggle: a gravity-driven particle swings about a hinge axis
/// within angle limits and rotates an optional graphic to follow it.
/// </summary>
public class CustomWaggleJoint : MonoBehaviour
{
    public float distanceLimit = 0.25f;
    public float angleLimitLeft = 45f;
    public float angleLimitRight = 45f;
    public bool useSpring = false;
    public float gravityScale = 1f;
    public float damping = 0f;
    public float springApproachRate = 0.95f;
    public float onHitLimitCooldown = 0.05f;

    public Vector3 waggleAxis = Vector3.up;
    public Vector3 rotationAxis = Vector3.up;
    public Transform hingeGraphic;
    public Vector3 hingeGraphicRotationOffset;

    public bool invertWaggleAxis = false;

    public bool ManualExecution = false;

    private Vector3 particlePos;
    private Vector3 particleVel;
    private bool leftCatchState = false;
    private bool rightCatchState = false;
    private float lastTouchTime = float.MinValue;

    [Header("Gizmo Options")]
    public bool debugGizmos = false;
    public bool showRotationExtremes = false;
    public bool showRotationDirectionArrows = false;

    private Vector3 EffectiveWaggleDir()
    {
        return transform.TransformDirection(invertWaggleAxis ? -waggleAxis : waggleAxis);
    }

    /// <summary>
    /// Inverting the waggle axis swaps which limit bounds the negative side.
    /// </summary>
    private void GetEffectiveAngleLimits(out float effectiveAngleMin, out float effectiveAngleMax)
    {
        if (invertWaggleAxis)
        {
            effectiveAngleMin = -angleLimitLeft;
            effectiveAngleMax = angleLimitRight;
        }
        else
        {
            effectiveAngleMin = -angleLimitRight;
            effectiveAngleMax = angleLimitLeft;
        }
    }

    public void ResetParticlePos()
    {
        particlePos = transform.position + EffectiveWaggleDir() * distanceLimit;
        particleVel = Vector3.zero;
    }

    private void OnHitLimit(float angularVelocity)
    {
    }

    public void Execute()
    {
        float dT = Time.deltaTime;
        Transform t = transform;
        Vector3 gravForce = Physics.gravity * gravityScale;

        Vector3 oldParticlePos = particlePos;
        // Damping is a per-second decay: with damping 0.5, velocity halves over one second
        // whatever the frame rate.
        Vector3 particleVelocity = particleVel * Mathf.Pow(1f - damping, dT) + gravForce * dT;
        Vector3 newParticlePos = oldParticlePos + particleVelocity * dT;

        Vector3 rotationDir = t.TransformDirection(rotationAxis.normalized);
        Vector3 waggleDir = EffectiveWaggleDir();
        Vector3 origin = t.position;

        if (useSpring)
        {
            // Frame-rate-independent easing toward rest: with rate 0.95, the point covers 95% of
            // the gap in one second.
            newParticlePos = Vector3.Lerp(newParticlePos, origin + waggleDir * distanceLimit, 1f - Mathf.Pow(1f - springApproachRate, dT));
        }

        float effectiveAngleMin;
        float effectiveAngleMax;
        GetEffectiveAngleLimits(out effectiveAngleMin, out effectiveAngleMax);
        // The point is clamped back onto the hinge circle every step, so distance from the pivot
        // always equals distanceLimit.
        particlePos = ProjectOnHinge(newParticlePos, origin, rotationDir, waggleDir, distanceLimit, effectiveAngleMin, effectiveAngleMax);
        // Velocity comes from the constrained movement, so motion pushed against a limit is
        // discarded; a zero delta time keeps the old velocity.
        if (dT > 0f) particleVel = (particlePos - oldParticlePos) / dT;

        if (hingeGraphic != null)
        {
            // The graphic looks from the pivot toward the point, with the rotation axis as up, and
            // the offset applied afterwards.
            hingeGraphic.rotation = Quaternion.LookRotation(particlePos - t.position, rotationDir) * Quaternion.Euler(hingeGraphicRotationOffset);
        }
    }

    private Vector3 ProjectOnHinge(Vector3 point, Vector3 hingePivot, Vector3 hingeAxis, Vector3 hingeDirection, float distanceLimit, float angleMin, float angleMax)
    {
        float angle = ToHingeAngle(point, hingePivot, hingeAxis, hingeDirection);
        angle = Mathf.Clamp(angle, angleMin, angleMax);
        Vector3 direction = Quaternion.AngleAxis(angle, hingeAxis) * hingeDirection;
        return direction * distanceLimit + hingePivot;
    }

    private float ToHingeAngle(Vector3 point, Vector3 hingePivot, Vector3 hingeAxis, Vector3 hingeDirection)
    {
        Vector3 angularPoint = point - hingePivot;
        Vector3 projectedPoint = Vector3.ProjectOnPlane(angularPoint, hingeAxis).normalized;
        return SignedAngle(hingeDirection, projectedPoint, hingeAxis);
    }

    private float SignedAngle(Vector3 from, Vector3 to, Vector3 axis)
    {
        float angle = Vector3.Angle(from, to);
        // The sign of the cross product along the axis turns Vector3.Angle's unsigned 0–180 result
        // into a signed angle.
        return angle * Mathf.Sign(Vector3.Dot(axis, Vector3.Cross(from, to)));
    }

    private void Start()
    {
        ResetParticlePos();
    }

    private void Update()
    {
        if (!ManualExecution)
        {
            Execute();
        }
    }
}
