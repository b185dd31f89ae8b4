/*
 * Post-processes a Unity ParticleSystem's particles once per frame. In play mode LateUpdate drives
 * it and in edit mode EditorTick does, and both go through Process, which runs at most once per
 * CryEditClock frame and updates a linked parent coordinator first. ProcessCore reads every
 * particle into a reused buffer and treats a particle as newborn when its random seed was absent
 * last frame. Newborns get beam placement, location offsets and extra spawn velocities. Every
 * particle then gets acceleration, drag, emitter-relative motion and camera-based orientation,
 * size and opacity before the buffer is written back. Awake parses the curve strings and caches
 * the beam and alignment values those steps read.
 */
using System;

using System.Collections.Generic;

using System.Globalization;

using UnityEngine;



/// <summary>
/// ExecuteInEditMode makes Awake, OnEnable and LateUpdate run in the editor too, so edit-mode
/// instances also register in EditInstances and can be driven through EditorTick.
/// </summary>
[ExecuteInEditMode]

public class ParticleAffectorCoordinator : MonoBehaviour

{

    /// <summary>
    /// Picks the position update used by the drag integrator in ProcessCore; with true, the extra
    /// (v0 - vel) * dt term is added to the position.
    /// </summary>
    static readonly bool UnityUsesNewVelocityForPosition = true;

    /// <summary>
    /// Number of slots the spawn fraction cycles through: the k-th newborn gets sf = (k % hint) /
    /// (hint - 1). For example, hint 5 gives 0, 0.25, 0.5, 0.75, 1 and then repeats. Values of 1 or
    /// less keep sf at 0.
    /// </summary>
    public int SpawnCountHint = 1;

    /// <summary>
    /// Original startSize (x) and alpha 0..255 (y) per random seed, captured the first time facing
    /// fade or pixel clamp sees a particle. Scaling always starts from these values, so it does not
    /// compound from frame to frame.
    /// </summary>
    readonly Dictionary<uint, Vector2> _facingBase = new Dictionary<uint, Vector2>();

    /// <summary>
    /// Scratch list of stale seeds, so keys are removed from _facingBase after enumerating it
    /// rather than during the enumeration.
    /// </summary>
    readonly List<uint> _facingPrune = new List<uint>();

    /// <summary>
    /// Count of newborns that have received compass, radial or cone velocity, used to derive their
    /// spawn fraction; OnEnable and BuildSpawnVelocityCurves reset it to 0.
    /// </summary>
    [NonSerialized] int _spawnRank;

    /// <summary>
    /// Parsed curves whose indexes match CompassEntries, ConeEntries and RadialVelocities. A null
    /// element means the key string was empty and the factor is 1; a whole array stays null when
    /// its source array was null when the curves were built.
    /// </summary>
    [NonSerialized] LinearCurve[] _compassPolar, _compassAzimuth, _compassSpeed, _compassSpeedRand,

        _radialSpeed, _compassConeSF, _compassConeRand, _coneSF, _coneRand, _coneSpeed, _coneSpeedRand;

    public ParticleSystem Ps;

    public bool HasBeam;

    public BeamConfig Beam;

    public LocationOffsetEntry[] LocationOffsets;

    /// <summary>
    /// One key string per LocationOffsets entry, matched by index. A missing or empty string makes
    /// that entry use Lerp(ScaleMin, ScaleMax) instead of a curve.
    /// </summary>
    public string[] LocationOffsetScaleCurveKeysStrs;

    /// <summary>
    /// Built in Awake from LocationOffsetScaleCurveKeysStrs; ProcessCore evaluates each curve at
    /// one random value per newborn.
    /// </summary>
    [NonSerialized] AnimationCurve[] _locationOffsetScaleCurves;

    public VelocityExtraEntry[] VelocityExtras;

    public CompassEntry[] CompassEntries;

    public RadialVelocityEntry[] RadialVelocities;

    public ConeEntry[] ConeEntries;

    public GravityEntry[] GravityEntries;

    public VortexEntry[] VortexEntries;

    public bool HasGravityDrag;

    public float GravityDrag;

    public bool HasUniformAccel;

    public Vector3 UniformAccel;

    public AnimationCurve UniformAccelCurve;   // x = particle age / lifetime

    public bool HasDragCurve;
    public AnimationCurve DragCurve;
    public Vector3 DragWind;
    public bool HasDragRandom;
    public float DragRandomMin;
    public float DragRandomMax;

    public bool HasFacingFade;
    public bool FreeVelocityOrient;
    public float FreeTwistMinDeg;
    public float FreeTwistMaxDeg;
    public AnimationCurve FacingSizeCurve;
    public AnimationCurve FacingOpacityCurve;

    public bool HasPixelClamp;
    public float PixelSizeMin;
    public float PixelSizeMax;
    public bool PixelSizeMaxInfinite;
    public bool PixelSizeAffectOpacity;

    /// <summary>
    /// When positive and in play mode, the particle renderer is disabled while the viewer camera is
    /// farther than this from this transform.
    /// </summary>
    public float MaxCameraDistance;
    [NonSerialized] ParticleSystemRenderer _cullRenderer;

    public bool HasMoveRelativeToEmitter;
    public Transform MoveRelEmitter;
    public float MoveRelPositionInherit;
    public float MoveRelVelocityInherit;

    public bool HasAlignRotation;
    public Transform AlignParentTransform;
    public Vector3 AlignAxisLocal;
    /// <summary>
    /// Computed once in Awake from AlignParentTransform and AlignAxisLocal, so later rotation of
    /// the parent does not change it.
    /// </summary>
    [NonSerialized] Vector3 _alignTargetWorldDir;

    /// <summary>
    /// Reused particle buffer; it only grows, to the larger of the particle count and 64.
    /// </summary>
    ParticleSystem.Particle[] buffer;



    /// <summary>
    /// Beam endpoints in world space, captured once in Awake; later movement of the source or
    /// destination transforms does not update them.
    /// </summary>
    Vector3 beamSourceWorld, beamDestWorld;

    /// <summary>
    /// Emitter pose stored at the end of the previous ProcessCore; the difference to the current
    /// pose gives this frame's emitter motion.
    /// </summary>
    Vector3 lastEmitterPos;
    Quaternion lastEmitterRot;

    /// <summary>
    /// Particle system whose particles give newborns a direction frame through TryParentFrame.
    /// </summary>
    public ParticleSystem ParentFramePs;

    public ParticleAffectorCoordinator ParentFrameCoord; // processed first so its particles are already updated this frame

    /// <summary>
    /// Axis rotated onto the matching parent particle's direction; a near-zero axis turns the
    /// parent frame off.
    /// </summary>
    public Vector3 ParentAlignAxis;

    /// <summary>
    /// ParentFrameUnique lets each parent particle serve at most one newborn per frame;
    /// ParentCollides flips a falling parent velocity when ground lies below it.
    /// </summary>
    public bool ParentFrameUnique, ParentCollides;

    /// <summary>
    /// Largest random tilt in degrees added on top of the parent-aligned rotation.
    /// </summary>
    public float ParentFrameScatterDeg;

    /// <summary>
    /// Snapshot of the parent system's particles, loaded at most once per CryEditClock frame.
    /// </summary>
    [NonSerialized] ParticleSystem.Particle[] _parentBuf;

    [NonSerialized] int _parentCount;

    /// <summary>
    /// Per-frame flags for parent particles already matched, used only when ParentFrameUnique is
    /// set.
    /// </summary>
    [NonSerialized] bool[] _parentTaken;

    public Quaternion ShapeAimRotation = Quaternion.identity;

    /// <summary>
    /// Inverse of ShapeAimRotation, set in Awake; an all-zero quaternion is treated as identity.
    /// </summary>
    [NonSerialized] Quaternion _inverseShapeAim = Quaternion.identity;

    // Play mode (LateUpdate) and editor ticks share this coordinator; the frame guard runs it once per frame.

    HashSet<uint> lastFrameSeeds = new HashSet<uint>();
    /// <summary>
    /// This set and lastFrameSeeds hold the seeds of this frame and the previous one. A particle
    /// whose seed is not in lastFrameSeeds is newborn, and the two sets swap at the end of
    /// ProcessCore instead of being reallocated.
    /// </summary>
    HashSet<uint> currentFrameSeeds = new HashSet<uint>();

    /// <summary>
    /// Last frame processed, so LateUpdate, EditorTick and a child's call all collapse into one
    /// pass per frame; -1 forces the first pass.
    /// </summary>
    [NonSerialized] int _processedFrame = -1;
    [NonSerialized] int _parentLoadFrame = -1;



    /// <summary>
    /// Edit-mode instances, added in OnEnable when not playing and removed in OnDisable, for
    /// whatever code calls EditorTick on each of them.
    /// </summary>
    public static readonly List<ParticleAffectorCoordinator> EditInstances =

        new List<ParticleAffectorCoordinator>();



    /// <summary>
    /// Resets the spawn rank and both frame guards so the next frame is processed and the parent is
    /// reloaded. It also snapshots the emitter pose so the first emitter delta is near zero rather
    /// than measured from a stale pose.
    /// </summary>
    void OnEnable()

    {
        _spawnRank = 0;
        _processedFrame = -1;
        _parentLoadFrame = -1;

        if (HasMoveRelativeToEmitter)

        {
            var emitter = MoveRelEmitter != null ? MoveRelEmitter : transform;
            lastEmitterPos = emitter.position;
            lastEmitterRot = emitter.rotation;
        }

        // Registers only outside play mode, and skips the add when the instance is already listed,
        // so re-enabling does not tick it twice.
        if (!Application.isPlaying && !EditInstances.Contains(this)) EditInstances.Add(this);

    }

    void OnDisable() { EditInstances.Remove(this); }

    /// <summary>
    /// Unity's overloaded equality makes this == null true for a destroyed component still held in
    /// EditInstances, so such entries are skipped.
    /// </summary>
    public void EditorTick()

    {

        if (Application.isPlaying || this == null) return;  // play mode: normal LateUpdate handles it

        Process();

    }



    /// <summary>
    /// Picks the parent particle of about the same age that lies nearest to pos, and returns in q
    /// the rotation that turns ParentAlignAxis onto that particle's direction. It returns false
    /// with identity when no parent system, no axis or no match exists.
    /// </summary>
    bool TryParentFrame(Vector3 pos, float childAge, out Quaternion q)

    {

        q = Quaternion.identity;

        if (ParentFramePs == null || ParentAlignAxis.sqrMagnitude < 1e-6f) return false;

        // The parent buffer loads once per frame and is shared by all newborns of the frame. It is
        // sized to the parent's maxParticles, so GetParticles can return all of them, and the
        // taken flags are cleared each time.
        if (_parentLoadFrame != CryEditClock.Frame)

        {

            _parentLoadFrame = CryEditClock.Frame;

            int max = ParentFramePs.main.maxParticles;

            if (_parentBuf == null || _parentBuf.Length < max) { _parentBuf = new ParticleSystem.Particle[max]; _parentTaken = new bool[max]; }

            _parentCount = ParentFramePs.GetParticles(_parentBuf);

            Array.Clear(_parentTaken, 0, _parentTaken.Length);

        }

        // Age tolerance in seconds; for example, Dt 0.02 gives 0.05 + 0.04 = 0.09, so a child aged
        // 0.01 still matches a parent aged 0.08.
        float tol = 0.05f + CryEditClock.Dt * 2f;
        int match = -1; float best = float.MaxValue;
        for (int i = 0; i < _parentCount; i++)

        {
            if (ParentFrameUnique && _parentTaken[i]) continue;

            var pp = _parentBuf[i];
            if (Mathf.Abs((pp.startLifetime - pp.remainingLifetime) - childAge) > tol) continue;  // same wave

            // A parent with near-zero velocity has no direction to align to, so it is skipped.
            if (pp.velocity.sqrMagnitude < 1e-6f) continue;                                      // no direction

            float d = (pp.position - pos).sqrMagnitude;
            if (d < best) { best = d; match = i; }

        }

        if (match < 0) return false;

        // Claims the match so the next newborn this frame picks a different parent particle.
        if (ParentFrameUnique) _parentTaken[match] = true;

        q = Quaternion.FromToRotation(ParentAlignAxis.normalized, ParentDirection(match).normalized);

        if (ParentFrameScatterDeg > 0.01f)

        {

            // After alignment the axis lies along the parent direction. The tilt turns it about a
            // random perpendicular by ScatterDeg * sqrt(u), and the square root spreads small
            // tilts more evenly over the disc of directions than a plain u would.
            Vector3 t = q * ParentAlignAxis.normalized;

            Vector3 perp = Vector3.Cross(t, UnityEngine.Random.onUnitSphere);

            // When the random vector is almost parallel to t the cross product vanishes, and the
            // tilt is skipped for this particle.
            if (perp.sqrMagnitude > 1e-6f) q = Quaternion.AngleAxis(ParentFrameScatterDeg * Mathf.Sqrt(UnityEngine.Random.value), perp.normalized) * q;

        }

        return true;

    }



    /// <summary>
    /// Returns the raw velocity, except with ParentCollides set: a falling velocity whose ray hits
    /// ground gets its y negated, so the child follows the bounce direction.
    /// </summary>
    Vector3 ParentDirection(int i)

    {

        var pp = _parentBuf[i];
        Vector3 v = pp.velocity;

        if (ParentCollides && v.y < 0f && GroundBelow(pp.position, v)) v.y = -v.y;

        return v;

    }

    /// <summary>
    /// Outside play mode this returns true without a physics query. In play mode it casts a ray up
    /// to 6 units along the velocity against all layers, ignoring triggers, after converting
    /// local-space values through this transform.
    /// </summary>
    bool GroundBelow(Vector3 pos, Vector3 vel)

    {

        if (!Application.isPlaying) return true;

        Vector3 p = pos, v = vel;

        if (Ps != null && Ps.main.simulationSpace != ParticleSystemSimulationSpace.World)

        { p = transform.TransformPoint(pos); v = transform.TransformDirection(vel); }

        if (v.sqrMagnitude < 1e-8f) return false;

        return Physics.Raycast(p, v.normalized, 6f, -1, QueryTriggerInteraction.Ignore);

    }

    // Empty key string = no curve (factor 1).

    static LinearCurve ParseLinearCurve(string keys)

    {

        return string.IsNullOrEmpty(keys) ? null : new LinearCurve(keys);

    }



    /// <summary>
    /// Lets every curve slot be optional: a missing curve multiplies by 1.
    /// </summary>
    static float EvalOrOne(LinearCurve c, float x) { return c == null ? 1f : c.Evaluate(x); }



    /// <summary>
    /// Parses every curve string once and stores them by entry index. An empty string gives a null
    /// slot; a null entry array leaves its curve arrays as they were.
    /// </summary>
    void BuildSpawnVelocityCurves()

    {

        _spawnRank = 0;

        if (CompassEntries != null)

        {

            _compassPolar = new LinearCurve[CompassEntries.Length];
            _compassAzimuth = new LinearCurve[CompassEntries.Length];
            _compassSpeed = new LinearCurve[CompassEntries.Length];
            _compassSpeedRand = new LinearCurve[CompassEntries.Length];
            _compassConeSF = new LinearCurve[CompassEntries.Length];
            _compassConeRand = new LinearCurve[CompassEntries.Length];

            for (int i = 0; i < CompassEntries.Length; i++)

            {
                _compassConeSF[i] = ParseLinearCurve(CompassEntries[i].Cone.SFCurve);
                _compassConeRand[i] = ParseLinearCurve(CompassEntries[i].Cone.RandCurve);
                _compassPolar[i] = ParseLinearCurve(CompassEntries[i].PolarCurve);
                _compassAzimuth[i] = ParseLinearCurve(CompassEntries[i].AzimuthCurve);
                _compassSpeed[i] = ParseLinearCurve(CompassEntries[i].SpeedCurve);
                _compassSpeedRand[i] = ParseLinearCurve(CompassEntries[i].SpeedRandomCurve);
            }

        }

        if (ConeEntries != null)

        {

            _coneSF = new LinearCurve[ConeEntries.Length];
            _coneRand = new LinearCurve[ConeEntries.Length];
            _coneSpeed = new LinearCurve[ConeEntries.Length];
            _coneSpeedRand = new LinearCurve[ConeEntries.Length];

            for (int i = 0; i < ConeEntries.Length; i++)

            {
                _coneSF[i] = ParseLinearCurve(ConeEntries[i].Cone.SFCurve);
                _coneRand[i] = ParseLinearCurve(ConeEntries[i].Cone.RandCurve);
                _coneSpeed[i] = ParseLinearCurve(ConeEntries[i].SpeedCurve);
                _coneSpeedRand[i] = ParseLinearCurve(ConeEntries[i].SpeedRandomCurve);
            }

        }

        if (RadialVelocities != null)

        {

            _radialSpeed = new LinearCurve[RadialVelocities.Length];

            for (int i = 0; i < RadialVelocities.Length; i++)

                _radialSpeed[i] = ParseLinearCurve(RadialVelocities[i].SpeedCurve);

        }


    }

    /// <summary>
    /// Polar and azimuth are base degrees scaled by their curves at sf, and elevation is polar +
    /// 90. So polar 0 gives straight up (0, 1, 0) at any azimuth, and polar -90 with azimuth 0
    /// gives (1, 0, 0).
    /// </summary>
    Vector3 CompassVelocity(CompassEntry c, int index, float sf, Quaternion emitterRot, float rand01)

    {

        float polar = c.PolarBaseDeg * EvalOrOne(_compassPolar == null ? null : _compassPolar[index], sf);

        float azimuth = c.AzimuthBaseDeg * EvalOrOne(_compassAzimuth == null ? null : _compassAzimuth[index], sf) + c.AzimuthOriginDeg;

        float elev = (polar + 90f) * Mathf.Deg2Rad, az = azimuth * Mathf.Deg2Rad;

        Vector3 local = new Vector3(Mathf.Cos(az) * Mathf.Cos(elev), Mathf.Sin(elev), Mathf.Sin(az) * Mathf.Cos(elev));

        // Jitters the compass direction inside its cone while still in emitter-local space;
        // emitterRot rotates the result afterwards.
        local = SampleCone(local, c.Cone, _compassConeSF == null ? null : _compassConeSF[index], _compassConeRand == null ? null : _compassConeRand[index], sf);

        // Speed is a random Lerp of SpeedMin..SpeedMax times the speed curve at sf times the
        // random curve at rand01. rand01 is the same for every compass and cone entry of one
        // particle.
        float speed = Mathf.Lerp(c.SpeedMin, c.SpeedMax, UnityEngine.Random.value) * EvalOrOne(_compassSpeed == null ? null : _compassSpeed[index], sf) * EvalOrOne(_compassSpeedRand == null ? null : _compassSpeedRand[index], rand01);
        return emitterRot * local * speed;
    }

    // Random direction inside a cone about the axis: angle = Lerp(min, max, RAND) * SF * RAND, rolled about the axis.

    static Vector3 SampleCone(Vector3 axisWorld, ConeParams cone, LinearCurve sfCurve, LinearCurve randCurve, float sf)
    {
        // A near-zero axis falls back to up, so the basis below is never built from a zero vector.
        axisWorld = axisWorld.sqrMagnitude > 1e-10f ? axisWorld.normalized : Vector3.up;
        // For example, AngleMin 10 and AngleMax 30 with u = 0.5 give 20 degrees before the SF and
        // random curves multiply it.
        float angleDeg = Mathf.Lerp(cone.AngleMin, cone.AngleMax, UnityEngine.Random.value) * EvalOrOne(sfCurve, sf) * EvalOrOne(randCurve, UnityEngine.Random.value);
        // For an angle under 0.001 degrees the axis itself is returned, skipping the basis and
        // trig.
        if (Mathf.Abs(angleDeg) < 0.001f) return axisWorld;

        float t = Mathf.Clamp01(cone.Inner);
        // sqrt(Lerp(t*t, 1, u)) spreads tilts evenly over the ring between Inner and the full
        // angle. For example, Inner 0.5 gives a factor between 0.5 and 1.
        angleDeg *= Mathf.Sqrt(Mathf.Lerp(t * t, 1f, UnityEngine.Random.value));
        float a = angleDeg * Mathf.Deg2Rad;
        float roll = UnityEngine.Random.value * Mathf.PI * 2f;
        // The perpendicular basis crosses with right unless the axis is nearly along X, where up
        // is used instead so the cross product does not vanish.
        Vector3 tan = Vector3.Cross(axisWorld, Mathf.Abs(axisWorld.x) < 0.9f ? Vector3.right : Vector3.up).normalized;
        Vector3 bit = Vector3.Cross(axisWorld, tan);
        // Tilts the unit axis by angle a toward the roll direction; the result is a unit vector.
        return axisWorld * Mathf.Cos(a) + (tan * Mathf.Cos(roll) + bit * Mathf.Sin(roll)) * Mathf.Sin(a);
    }


    /// <summary>
    /// Unlike compass entries, the axis is rotated into world space first and the cone is sampled
    /// around that rotated axis. Speed uses the same random, sf-curve and shared-random-curve
    /// product.
    /// </summary>
    Vector3 ConeVelocity(ConeEntry c, int index, float sf, Quaternion emitterRot, float rand01)

    {

        Vector3 axis = SampleCone(emitterRot * c.Axis, c.Cone, _coneSF == null ? null : _coneSF[index], _coneRand == null ? null : _coneRand[index], sf);

        float speed = Mathf.Lerp(c.SpeedMin, c.SpeedMax, UnityEngine.Random.value) * EvalOrOne(_coneSpeed == null ? null : _coneSpeed[index], sf) * EvalOrOne(_coneSpeedRand == null ? null : _coneSpeedRand[index], rand01);
        return axis * speed;
    }



    /// <summary>
    /// Gives a velocity pointing outward from a random point in a shell or ring. Its length is the
    /// sample's radius times a random speed, scaled by the speed curve at sf; no random-value curve
    /// applies here.
    /// </summary>
    Vector3 RadialVelocity(RadialVelocityEntry r, int index, float sf, Quaternion emitterRot)

    {

        float inner = Mathf.Clamp01(r.InnerFraction);
        Vector3 local;

        if (r.Sphere)

        {

            // Uniform over a spherical shell between the inner fraction and 1, then scaled.

            float z = 1f - 2f * UnityEngine.Random.value;
            // Taking z uniform in [-1, 1] with a uniform angle gives directions spread evenly over
            // the sphere.
            float sinT = Mathf.Sqrt(Mathf.Max(0f, 1f - z * z));
            float phi = UnityEngine.Random.value * Mathf.PI * 2f;
            // The cube root of Lerp(inner^3, 1, u) spreads radii evenly through the shell's
            // volume; for example, InnerFraction 0.5 keeps r between 0.5 and 1.
            float rOut = Mathf.Pow(Mathf.Lerp(inner * inner * inner, 1f, UnityEngine.Random.value), 1f / 3f);
            local = new Vector3(sinT * Mathf.Cos(phi), z, sinT * Mathf.Sin(phi)) * rOut;

            // Scale stretches the shell into an ellipsoid. The vector is not renormalized, so the
            // radius and scale both multiply the speed.
            local = Vector3.Scale(local, r.Scale);

        }

        else

        {

            // Uniform over an annulus in the plane perpendicular to the axis, scaled per in-plane direction.

            Vector3 t = r.Axis.sqrMagnitude > 1e-6f ? r.Axis.normalized : Vector3.up;
            // Builds a basis for the plane perpendicular to Axis, crossing with up when the axis
            // is nearly along X.
            Vector3 tanOffAxis = Vector3.Cross(t, Mathf.Abs(t.x) < 0.9f ? Vector3.right : Vector3.up).normalized;
            Vector3 bitOffAxis = Vector3.Cross(t, tanOffAxis);
            // The square root of Lerp(inner^2, 1, u) spreads samples evenly over the ring's area.
            float ca = Mathf.Sqrt(Mathf.Lerp(inner * inner, 1f, UnityEngine.Random.value));
            float roll = UnityEngine.Random.value * Mathf.PI * 2f;
            // Scale.x and Scale.y stretch the two in-plane directions; Scale.z plays no part in
            // this branch.
            local = (tanOffAxis * (Mathf.Cos(roll) * r.Scale.x) + bitOffAxis * (Mathf.Sin(roll) * r.Scale.y)) * ca;

        }

        float speed = Mathf.Lerp(r.SpeedMin, r.SpeedMax, UnityEngine.Random.value) * EvalOrOne(_radialSpeed == null ? null : _radialSpeed[index], sf);
        return emitterRot * local * speed;
    }


    // Uniformly distributed direction inside the cone about `axis`; halfAngleDeg >= 179.9 or a zero

    // axis gives the full unit sphere.

    static Vector3 RandomDirectionInCone(Vector3 axis, float halfAngleDeg, float u1, float u2)

    {

        // Full-sphere sampling around +Z covers both a near-180-degree cone and a zero axis, where
        // no rotation onto the axis can be formed.
        if (halfAngleDeg >= 179.9f || axis.sqrMagnitude < 1e-8f)

        {

            float cosT = 1f - 2f * u1, sinT = Mathf.Sqrt(Mathf.Max(0f, 1f - cosT * cosT));
            float phi = u2 * 2f * Mathf.PI;

            return new Vector3(sinT * Mathf.Cos(phi), sinT * Mathf.Sin(phi), cosT);

        }

        float halfAngle = halfAngleDeg * Mathf.Deg2Rad;

        // A uniform cosine between cos(half angle) and 1 spreads directions evenly over the cap;
        // for example, 60 degrees keeps c between 0.5 and 1.
        float c = Mathf.Lerp(Mathf.Cos(halfAngle), 1f, u1);
        float s = Mathf.Sqrt(Mathf.Max(0f, 1f - c * c));
        float a = u2 * 2f * Mathf.PI;

        Vector3 local = new Vector3(s * Mathf.Cos(a), s * Mathf.Sin(a), c);

        // Samples are built around +Z and then rotated so that +Z lands on the requested axis.
        return Quaternion.FromToRotation(Vector3.forward, axis.normalized) * local;

    }



    /// <summary>
    /// Prepares the cached state ProcessCore reads: the particle system reference, the inverse
    /// shape aim, parsed curves, beam endpoints and LineRenderer, the emitter pose and the
    /// alignment direction.
    /// </summary>
    void Awake()
    {

        if (Ps == null) Ps = GetComponent<ParticleSystem>();

        Quaternion aim = ShapeAimRotation;

        // An all-zero quaternion is replaced by identity before inverting, so the inverse stays
        // usable.
        if (aim.x == 0 && aim.y == 0 && aim.z == 0 && aim.w == 0) aim = Quaternion.identity;

        _inverseShapeAim = Quaternion.Inverse(aim);

        BuildSpawnVelocityCurves();

        if (LocationOffsetScaleCurveKeysStrs != null && LocationOffsetScaleCurveKeysStrs.Length > 0)

        {

            _locationOffsetScaleCurves = new AnimationCurve[LocationOffsetScaleCurveKeysStrs.Length];
            for (int i = 0; i < LocationOffsetScaleCurveKeysStrs.Length; i++)

                _locationOffsetScaleCurves[i] = ParseScaleCurveKeysStr(LocationOffsetScaleCurveKeysStrs[i]);

        }

        if (HasBeam)

        {

            Vector3 srcAnchor = Beam.SourceTransform != null ? Beam.SourceTransform.position : transform.position;

            Vector3 dstAnchor = Beam.DestTransform != null ? Beam.DestTransform.position : transform.position;

            beamSourceWorld = srcAnchor + Beam.SourceOffset;

            beamDestWorld = dstAnchor + Beam.DestOffset;

            // The LineRenderer is only added in play mode. It borrows the particle renderer's
            // material and draws the two cached world-space beam endpoints.
            if (Beam.HasLine && Application.isPlaying)

            {

                var lr = GetComponent<LineRenderer>();

                if (lr == null) lr = gameObject.AddComponent<LineRenderer>();

                var pr = GetComponent<ParticleSystemRenderer>();

                if (pr != null) lr.material = pr.sharedMaterial;

                lr.useWorldSpace = true;

                lr.positionCount = 2;

                lr.SetPosition(0, beamSourceWorld);

                lr.SetPosition(1, beamDestWorld);

            }

        }

        if (HasMoveRelativeToEmitter)

        {

            // The emitter falls back to this transform here as well as in OnEnable, and is stored
            // into the field so ProcessCore's null checks pass.
            if (MoveRelEmitter == null) MoveRelEmitter = transform;

            lastEmitterPos = MoveRelEmitter.position;

            lastEmitterRot = MoveRelEmitter.rotation;

        }

        if (HasAlignRotation)

        {

            var parent = AlignParentTransform != null ? AlignParentTransform.rotation : Quaternion.identity;

            // Normalized once; AlignAxisLocal is taken in the parent's rotation, or in world space
            // without a parent.
            _alignTargetWorldDir = (parent * AlignAxisLocal).normalized;

        }

    }



    /// <summary>
    /// In play mode this is the only caller; in edit mode it and EditorTick may both fire, and the
    /// frame guard in Process keeps it to one pass.
    /// </summary>
    void LateUpdate() { Process(); }


    /// <summary>
    /// The frame is marked before the parent runs, so a loop of parent links still ends. The parent
    /// is processed first so its particles are already updated when TryParentFrame reads them.
    /// </summary>
    void Process()
    {
        if (_processedFrame == CryEditClock.Frame) return;
        _processedFrame = CryEditClock.Frame;
        if (ParentFrameCoord != null) ParentFrameCoord.Process();
        ProcessCore();
    }

    /// <summary>
    /// Distance culling runs even when no particle feature is on. With no feature enabled the
    /// method returns before GetParticles and SetParticles, leaving the particles untouched.
    /// </summary>
    void ProcessCore()

    {

        if (Ps == null) return;

        bool hasGravity = GravityEntries != null && GravityEntries.Length > 0;

        bool hasVortex = VortexEntries != null && VortexEntries.Length > 0;

        bool hasLocOffsets = LocationOffsets != null && LocationOffsets.Length > 0;

        bool hasExtras = VelocityExtras != null && VelocityExtras.Length > 0;

        bool hasCompass = CompassEntries != null && CompassEntries.Length > 0;

        bool hasRadial = RadialVelocities != null && RadialVelocities.Length > 0;

        bool hasCone = ConeEntries != null && ConeEntries.Length > 0;

        if (MaxCameraDistance > 0f && Application.isPlaying) UpdateDistanceCull();

        if (!(HasBeam || hasLocOffsets || hasExtras || hasCompass || hasRadial || hasCone || hasGravity || hasVortex || HasMoveRelativeToEmitter || HasAlignRotation || HasDragCurve || HasFacingFade || HasUniformAccel || HasPixelClamp || FreeVelocityOrient)) return;



        // Dt is floored at 1e-4 so the drag integrator's divisions stay finite when the clock
        // reports zero, for example while paused.
        float dt = Mathf.Max(CryEditClock.Dt, 0.0001f);
        Vector3 curEmitterPos = Vector3.zero;
        Quaternion deltaEmitterRot = Quaternion.identity;
        if (HasMoveRelativeToEmitter && MoveRelEmitter != null)
        {
            curEmitterPos = MoveRelEmitter.position;
            // The rotation the emitter made since the last pass; it is applied in
            // MoveRelativeToEmitter around the previous emitter position.
            deltaEmitterRot = MoveRelEmitter.rotation * Quaternion.Inverse(lastEmitterRot);
        }

        int count = Ps.particleCount;

        if (count > 0)

        {

            if (buffer == null || buffer.Length < count) buffer = new ParticleSystem.Particle[Mathf.Max(count, 64)];

            int n = Ps.GetParticles(buffer);
            // Maps shape-space directions, such as offsets, extra velocities, gravity and vortex
            // axes, into world orientation under the current transform.
            Quaternion shapeAimWorld = transform.rotation * _inverseShapeAim;
            Vector3 beamSeg = HasBeam ? (beamDestWorld - beamSourceWorld) : Vector3.zero;
            Camera velAlignCam = HasFacingFade || HasPixelClamp || FreeVelocityOrient ? ResolveViewerCamera() : null;
            // Facing fade and pixel clamp work in world space, so particles in a local simulation
            // space are converted through this transform first.
            bool velAlignWorld = (HasFacingFade || HasPixelClamp) && Ps.main.simulationSpace != ParticleSystemSimulationSpace.World;
            bool alignHasTwist = false;
            float alignTwistDeg = 0f;

            // AlignRotation: twist of the aligned axis as seen from the viewer camera.

            Camera alignCam = HasAlignRotation ? ResolveViewerCamera() : null;

            if (alignCam != null)

            {

                Transform ct = alignCam.transform;
                // Projects the align direction onto the camera plane and measures its signed angle
                // from camera up. For example, a direction equal to camera right gives -90,
                // because up x right points along -forward.
                Vector3 proj = _alignTargetWorldDir - Vector3.Dot(_alignTargetWorldDir, ct.forward) * ct.forward;

                if (proj.sqrMagnitude > 1e-6f)
                {
                    float ang = Vector3.Angle(ct.up, proj);
                    float sign = Mathf.Sign(Vector3.Dot(ct.forward, Vector3.Cross(ct.up, proj)));
                    alignTwistDeg = ang * sign;
                    alignHasTwist = true;
                }
            }

            currentFrameSeeds.Clear();
            // Collected before the loop so pruning of _facingBase and the seed swap see exactly
            // the particles read this frame.
            for (int e = 0; e < n; e++) currentFrameSeeds.Add(buffer[e].randomSeed);
            int newCount = 0;
            // Newborns are counted ahead of the loop so the beam can spread them evenly along its
            // segment.
            if (HasBeam) for (int e = 0; e < n; e++) if (!lastFrameSeeds.Contains(buffer[e].randomSeed)) newCount++;
            int newIdx = 0;
            for (int i = 0; i < n; i++)

            {

                ParticleSystem.Particle p = buffer[i];
                bool newborn = !lastFrameSeeds.Contains(p.randomSeed);
                Vector3 pos = p.position;
                Vector3 vel = p.velocity;
                // Newborns take evenly spaced spots from source to destination in read order. For
                // example, 3 newborns get f = 0, 0.5, 1, and a lone newborn sits at the midpoint
                // 0.5.
                if (HasBeam) if (newborn) { float f = newCount <= 1 ? 0.5f : (float)newIdx / (newCount - 1); pos = beamSourceWorld + beamSeg * f; newIdx++; }
                if (hasLocOffsets)

                {

                    if (newborn)

                    {

                        // One random value is shared by all offset entries, so each newborn's
                        // offsets move together along their curves.
                        float r1 = UnityEngine.Random.value;

                        for (int k = 0; k < LocationOffsets.Length; k++)

                        {

                            AnimationCurve crv = _locationOffsetScaleCurves != null && k < _locationOffsetScaleCurves.Length ? _locationOffsetScaleCurves[k] : null;

                            float lo = crv != null ? crv.Evaluate(r1) : Mathf.Lerp(LocationOffsets[k].ScaleMin, LocationOffsets[k].ScaleMax, r1);

                            pos += shapeAimWorld * LocationOffsets[k].Direction * lo;

                        }

                    }
                }

                if (hasExtras)

                {

                    if (newborn)

                    {

                        for (int k = 0; k < VelocityExtras.Length; k++)

                        {

                            // Each extra entry draws its own direction and speed, so the
                            // contributions are independent.
                            float r1 = UnityEngine.Random.value, r2 = UnityEngine.Random.value, r3 = UnityEngine.Random.value;

                            Vector3 d = shapeAimWorld * RandomDirectionInCone(VelocityExtras[k].Direction, VelocityExtras[k].ConeAngleDeg, r1, r2);

                            float s = Mathf.Lerp(VelocityExtras[k].SpeedMin, VelocityExtras[k].SpeedMax, r3);
                            vel += d * s;

                        }

                    }
                }

                if (hasCompass || hasRadial || hasCone) if (newborn)

                {

                    int hint = Mathf.Max(1, SpawnCountHint);
                    // The spawn fraction comes from the newborn's place in the SpawnCountHint
                    // cycle, shared by all compass, radial and cone entries of this particle.
                    float sf = hint <= 1 ? 0f : Mathf.Clamp01((_spawnRank % hint) / (float)(hint - 1));
                    _spawnRank++;
                    Quaternion jetAim = shapeAimWorld;

                    // The child's age is startLifetime - remainingLifetime; on a match the parent
                    // rotation is applied on top of the shape aim.
                    if (ParentFramePs != null && TryParentFrame(pos, p.startLifetime - p.remainingLifetime, out var pf)) jetAim = pf * shapeAimWorld;

                    float rnd = UnityEngine.Random.value;                          // shared by compass & cone speed curves

                    if (hasCompass) { for (int k = 0; k < CompassEntries.Length; k++) vel += CompassVelocity(CompassEntries[k], k, sf, jetAim, rnd); }
                    if (hasRadial) { for (int k = 0; k < RadialVelocities.Length; k++) vel += RadialVelocity(RadialVelocities[k], k, sf, jetAim); }
                    if (hasCone)   { for (int k = 0; k < ConeEntries.Length; k++)   vel += ConeVelocity(ConeEntries[k], k, sf, jetAim, rnd); }


                }

                Vector3 accel = Vector3.zero;

                if (HasUniformAccel)

                {

                    float sf = 1f;

                    if (UniformAccelCurve != null && UniformAccelCurve.length > 0)

                    {

                        float lifetime = p.startLifetime;

                        // For example, startLifetime 2 with remainingLifetime 1.5 gives age01 =
                        // 0.25; a zero lifetime uses 0.
                        float age01 = (lifetime > 0f) ? Mathf.Clamp01(1f - (p.remainingLifetime / lifetime)) : 0f; // 0 at birth, 1 at death

                        sf = UniformAccelCurve.Evaluate(age01);
                    }

                    accel += UniformAccel * sf;

                }

                if (hasGravity)

                {

                    for (int gi = 0; gi < GravityEntries.Length; gi++)

                    {

                        var g = GravityEntries[gi];

                        // The center comes from Target or this transform; the axis is in shape
                        // space, rotated to world by shapeAimWorld.
                        Vector3 gCenter = g.Target != null ? g.Target.position : transform.position;

                        Vector3 gAxisDir = g.Axis.sqrMagnitude > 1e-6f ? g.Axis.normalized : Vector3.up;
                        Vector3 gAxisWorld = shapeAimWorld * gAxisDir;

                        // Falloff is Accel / (1 + dist^2 / Decay^2). For example, Accel 10, Decay
                        // 2 and distance 2 give 10 / 2 = 5; a Decay of 0 or less gives a constant
                        // pull.
                        float gDecay = g.Decay > 0f ? (1f / (g.Decay * g.Decay)) : 0f;

                        Vector3 toCenter;
                        if (g.UseAxis)

                        {

                            Vector3 fromCenter = pos - gCenter;
                            // The nearest point on the axis line minus the position, so only the
                            // radial part of the offset pulls.
                            toCenter = gCenter + gAxisWorld * Vector3.Dot(gAxisWorld, fromCenter) - pos;

                        }

                        else

                        {

                            toCenter = gCenter - pos;

                        }

                        float gDist2 = toCenter.sqrMagnitude;

                        // Particles within 1e-4 of the center or axis get no pull, avoiding
                        // normalizing a zero vector.
                        if (gDist2 > 1e-8f)

                        {

                            float gMag = g.Accel / (1f + gDecay * gDist2);
                            accel += toCenter.normalized * gMag;

                        }

                    }

                }

                Vector3 newTangent = Vector3.zero;
                float vortexDrag = 0f;

                if (hasVortex)

                {

                    for (int vi = 0; vi < VortexEntries.Length; vi++)

                    {

                        var v = VortexEntries[vi];

                        Vector3 vCenter = v.Target != null ? v.Target.position : transform.position;

                        Vector3 vAxisDir = v.Axis.sqrMagnitude > 1e-6f ? v.Axis.normalized : Vector3.up;
                        Vector3 vAxisWorld = shapeAimWorld * vAxisDir;

                        float vDecay = v.Decay > 0f ? (1f / (v.Decay * v.Decay)) : 0f;

                        Vector3 fromCenter = pos - vCenter;
                        Vector3 projectedCenter = vCenter + vAxisWorld * Vector3.Dot(vAxisWorld, fromCenter);
                        Vector3 toCenter = projectedCenter - pos;

                        float dist2 = toCenter.sqrMagnitude;

                        if (dist2 > 1e-8f)

                        {

                            float speed = v.Speed / (1f + vDecay * dist2);
                            // Vortex entries add to a target velocity, not to the acceleration:
                            // the tangent is perpendicular to both the inward direction and the
                            // axis, with the same falloff as gravity. Drag then pulls the velocity
                            // toward it.
                            newTangent += Vector3.Cross(toCenter.normalized, vAxisWorld) * speed;

                            // Only the largest Drag among vortices that contributed is kept.
                            if (v.Drag > vortexDrag) vortexDrag = v.Drag;

                        }

                    }

                }

                // Exactly one drag source applies, in order of priority: the drag curve, then
                // gravity drag when gravity entries exist, then vortex drag.
                float drag = 0f;

                if (HasDragCurve && DragCurve != null) // curve x = particle age / lifetime

                {

                    float lifetime = p.startLifetime;
                    float age01 = (lifetime > 0f) ? Mathf.Clamp01(1f - (p.remainingLifetime / lifetime)) : 0f;
                    drag = DragCurve.Evaluate(age01);
                    newTangent += DragWind; // drag pulls towards the wind
                    // Hash01 of the seed gives each particle a fixed factor between DragRandomMin
                    // and DragRandomMax across frames.
                    if (HasDragRandom && DragRandomMax > DragRandomMin) drag *= Mathf.Lerp(DragRandomMin, DragRandomMax, Hash01(p.randomSeed));

                }

                else if (hasGravity && HasGravityDrag)

                {

                    drag = GravityDrag;

                }

                else if (hasVortex)

                {

                    drag = vortexDrag;

                }

                if (drag > 0f || accel.sqrMagnitude > 0f)

                {

                    Vector3 v0 = vel;
                    // Solves dv/dt = accel + drag * (newTangent - v) exactly for constant inputs
                    // over dt; vTarget is that rate at the start of the step.
                    Vector3 vTarget = accel + (newTangent - v0) * drag;
                    float dragDt = drag * dt;
                    float f;
                    Vector3 aAvg;
                    float posFactor;
                    if (dragDt > 1e-6f)

                    {

                        float e = Mathf.Exp(-dragDt);

                        // The velocity change is vTarget * dt * f with f = (1 - e^(-x)) / x, where
                        // x = drag * dt. For example, x = 0.1 gives f ≈ 0.9516; g is the matching
                        // factor for position, (x - 1 + e^(-x)) / x^2.
                        f = (1f - e) / dragDt;
                        float g = (dragDt - 1f + e) / (dragDt * dragDt);

                        aAvg = vTarget * (dt * f);
                        posFactor = g;

                    }

                    else

                    {

                        // For x near zero these series forms replace divisions by x^2; with no
                        // drag, f = 1 and g = 0.5 reduce to plain constant acceleration.
                        f = 1f - 0.5f * dragDt; // series expansion for small drag * dt

                        float g = 0.5f - dragDt / 6f;

                        aAvg = vTarget * (dt * f);
                        posFactor = g;

                    }

                    vel = v0 + aAvg;

                    // Exact displacement is v0 * dt + vTarget * dt^2 * g. The first branch adds
                    // (v0 - vel) * dt so that adding vel * dt on top gives that exact amount.
                    if (UnityUsesNewVelocityForPosition) pos += (v0 - vel) * dt + vTarget * (dt * posFactor * dt);

                    else pos += vTarget * (dt * posFactor * dt);

                }

                // Carries existing particles with the emitter; newborns are skipped because they
                // spawn at the current pose.
                if (HasMoveRelativeToEmitter && MoveRelEmitter != null && !newborn)

                {

                    if (MoveRelPositionInherit > 0f)
                    {
                        // Rotates the offset from the last emitter position by the frame's
                        // rotation and re-anchors it at the current position. An inherit of 1
                        // follows fully and 0.5 goes halfway.
                        Vector3 rotated = deltaEmitterRot * (pos - lastEmitterPos) + curEmitterPos;
                        pos = Vector3.Lerp(pos, rotated, MoveRelPositionInherit);
                    }

                    if (MoveRelVelocityInherit > 0f)
                    {
                        Vector3 rotated = deltaEmitterRot * vel;
                        vel = Vector3.Lerp(vel, rotated, MoveRelVelocityInherit);
                    }

                }

                // Every particle gets the same camera-relative twist, overwriting its 2D rotation
                // each frame.
                if (alignHasTwist) p.rotation = alignTwistDeg;

                if (HasFacingFade && velAlignCam != null)

                {

                    uint seed = p.randomSeed;
                    // The first sighting of a seed records its untouched size and alpha as the
                    // base for all later frames.
                    if (!_facingBase.TryGetValue(seed, out var baseSizeAlpha))

                    {

                        baseSizeAlpha = new Vector2(p.startSize, p.startColor.a);
                        _facingBase[seed] = baseSizeAlpha;

                    }

                    Vector3 velCmp = velAlignWorld ? transform.TransformDirection(vel) : vel;

                    Vector3 posCmp = velAlignWorld ? transform.TransformPoint(pos) : pos;

                    float speedCmp = velCmp.magnitude;

                    float sinA = 1f;

                    if (speedCmp > 1e-3f)

                    {

                        Vector3 toPart = posCmp - velAlignCam.transform.position;
                        float distPart = toPart.magnitude;

                        if (distPart > 1e-4f)

                        {

                            // sinA is the sine of the angle between the velocity and the view ray:
                            // 0 when moving straight toward or away from the camera, 1 when moving
                            // across the view. Slow or very close particles keep 1.
                            float cosA = Mathf.Abs(Vector3.Dot(velCmp / speedCmp, toPart / distPart));
                            sinA = Mathf.Sqrt(Mathf.Max(0f, 1f - cosA * cosA));

                        }

                    }

                    float sizeScale = FacingSizeCurve != null && FacingSizeCurve.length > 0 ? Mathf.Max(0f, FacingSizeCurve.Evaluate(sinA)) : 1f;

                    float alphaScale = FacingOpacityCurve != null && FacingOpacityCurve.length > 0 ? Mathf.Clamp01(FacingOpacityCurve.Evaluate(sinA)) : 1f;

                    p.startSize = baseSizeAlpha.x * sizeScale;
                    Color32 c = p.startColor;

                    // The alpha is the base alpha 0..255 times the opacity curve, rounded and
                    // clamped to a byte.
                    c.a = (byte)Mathf.Clamp(Mathf.RoundToInt(baseSizeAlpha.y * alphaScale), 0, 255);

                    p.startColor = c;

                }

                if (FreeVelocityOrient && velAlignCam != null && vel.sqrMagnitude > 1e-6f)

                {

                    Vector3 velCmp = Ps.main.simulationSpace != ParticleSystemSimulationSpace.World ? transform.TransformDirection(vel) : vel;

                    Vector3 dirVel = velCmp.normalized;
                    Vector3 towardCam = -velAlignCam.transform.forward;
                    Vector3 perpCam = towardCam - Vector3.Dot(towardCam, dirVel) * dirVel;

                    // When the velocity points along the view, a fixed perpendicular replaces the
                    // vanished projection.
                    if (perpCam.sqrMagnitude < 1e-6f) perpCam = Vector3.Cross(dirVel, Mathf.Abs(dirVel.x) < 0.9f ? Vector3.right : Vector3.up);

                    perpCam.Normalize();

                    // The local +X of this rotation lies along the velocity and +Z faces the
                    // camera. Twisting about +Z by a per-particle angle fixed through Hash01
                    // varies the look without flicker.
                    Quaternion vq = Quaternion.LookRotation(perpCam, Vector3.Cross(perpCam, dirVel));

                    float twistDeg = Mathf.Lerp(FreeTwistMinDeg, FreeTwistMaxDeg, Hash01(p.randomSeed));

                    vq *= Quaternion.AngleAxis(twistDeg, Vector3.forward);

                    p.rotation3D = vq.eulerAngles;

                }

                p.position = pos;
                p.velocity = vel;

                if (HasPixelClamp && velAlignCam != null)

                {

                    // Clamp from the particle's own size and alpha, not last frame's clamped ones
                    if (!HasFacingFade)
                    {
                        // Without facing fade, the size and alpha are reset to the recorded base,
                        // so the clamp never builds on last frame's clamped values.
                        if (!_facingBase.TryGetValue(p.randomSeed, out var baseSizeAlpha))
                        {
                            baseSizeAlpha = new Vector2(p.startSize, p.startColor.a);
                            _facingBase[p.randomSeed] = baseSizeAlpha;
                        }
                        p.startSize = baseSizeAlpha.x;
                        Color32 cb = p.startColor;
                        cb.a = (byte)baseSizeAlpha.y;
                        p.startColor = cb;
                    }

                    // PixelSizeMin of 0 or less falls back to a 4-pixel floor.
                    float floorPx = PixelSizeMin > 0f ? PixelSizeMin : 4f;
                    float viewHeight = Screen.height;
                    // Half the vertical view angle per screen pixel, in radians; for example, 60
                    // degrees over 1080 pixels gives about 4.85e-4.
                    float halfAnglePerPixel = viewHeight > 1f ? (velAlignCam.fieldOfView * Mathf.Deg2Rad / viewHeight) * 0.5f : 0f;

                    if (halfAnglePerPixel > 1e-9f)

                    {

                        Vector3 posW = velAlignWorld ? transform.TransformPoint(pos) : pos;

                        float depth = Vector3.Dot(posW - velAlignCam.transform.position, velAlignCam.transform.forward);

                        if (depth > 1e-4f)

                        {

                            // For example, size 0.1 at depth 100 gives natural ≈ 2.06, which the
                            // floor raises to 4, so startSize becomes about 0.194. With
                            // PixelSizeAffectOpacity the alpha is then scaled by about 2.06 / 4.
                            float natural = p.startSize / (depth * halfAnglePerPixel);
                            float target = natural;
                            if (target < floorPx) target = floorPx;
                            // PixelSizeMax only limits the size when it is positive and not marked
                            // infinite.
                            if (!PixelSizeMaxInfinite && PixelSizeMax > 0f && target > PixelSizeMax) target = PixelSizeMax;
                            p.startSize = target * depth * halfAnglePerPixel;

                            if (PixelSizeAffectOpacity)
                            {
                                Color32 ca = p.startColor;
                                ca.a = (byte)Mathf.Clamp(Mathf.RoundToInt(ca.a * Mathf.Clamp01(natural / floorPx)), 0, 255);
                                p.startColor = ca;
                            }
                        }
                    }
                }

                buffer[i] = p;

            }

            Ps.SetParticles(buffer, n);
            // Pruning runs only after the table grows past 2n + 16 entries (216 for 100
            // particles); entries whose seeds are not alive this frame are then removed.
            if ((HasFacingFade || HasPixelClamp) && _facingBase.Count > n * 2 + 16)

            {

                _facingPrune.Clear();
                foreach (var kv in _facingBase)
                    if (!currentFrameSeeds.Contains(kv.Key)) _facingPrune.Add(kv.Key);
                for (int i = 0; i < _facingPrune.Count; i++) _facingBase.Remove(_facingPrune[i]);

            }
            // The current seeds become next frame's newborn reference; the old set is reused and
            // cleared at the next pass.
            var swap = lastFrameSeeds;
            lastFrameSeeds = currentFrameSeeds;
            currentFrameSeeds = swap;

        }

        else

        {
            // With no particles the seed history is emptied, so every particle seen next is
            // treated as newborn.
            lastFrameSeeds.Clear();
        }

        if (HasMoveRelativeToEmitter && MoveRelEmitter != null)
        {
            // curEmitterPos was read at the top of this pass, so the stored pose matches the one
            // used for this frame's delta.
            lastEmitterPos = curEmitterPos;
            lastEmitterRot = MoveRelEmitter.rotation;
        }
    }



    /// <summary>
    /// Measures the camera's distance to this transform, not to the particles, and compares squared
    /// values to avoid a square root.
    /// </summary>
    void UpdateDistanceCull()

    {

        if (_cullRenderer == null) _cullRenderer = GetComponent<ParticleSystemRenderer>();

        if (_cullRenderer == null) return;

        var cam = ResolveViewerCamera();

        if (cam == null) return;
        float d2 = (cam.transform.position - transform.position).sqrMagnitude;

        _cullRenderer.enabled = d2 <= MaxCameraDistance * MaxCameraDistance;

    }



    // Cached camera while active, else Camera.main, Camera.current, then the first camera.

    static Camera ResolveViewerCamera()

    {

        // The cache is static, so all coordinators share one camera; it is rechecked whenever the
        // cached camera is inactive or destroyed.
        if (s_viewerCamera != null && s_viewerCamera.isActiveAndEnabled) return s_viewerCamera;

        s_viewerCamera = Camera.main;

        if (s_viewerCamera != null && s_viewerCamera.isActiveAndEnabled) return s_viewerCamera;

        s_viewerCamera = Camera.current;

        if (s_viewerCamera != null && s_viewerCamera.isActiveAndEnabled) return s_viewerCamera;

        Camera[] cams = Camera.allCameras;

        s_viewerCamera = cams != null && cams.Length > 0 ? cams[0] : null;

        return s_viewerCamera;

    }

    static Camera s_viewerCamera;



    // Keys as "t,v;t,v;..." parsed with the invariant culture.

    static AnimationCurve ParseScaleCurveKeysStr(string keysStr)

    {

        // An empty string returns null so the caller falls back to linear scaling. A bad number
        // makes float.Parse throw a FormatException, and a row without a comma throws an
        // IndexOutOfRangeException.
        if (string.IsNullOrEmpty(keysStr)) return null;

        var rows = keysStr.Split(new[] { ';' });

        Keyframe[] keyframeArray = new Keyframe[rows.Length];

        for (int i = 0; i < rows.Length; i++)

        {

            string[] xy = rows[i].Split(new[] { ',' });
            float t = float.Parse(xy[0], CultureInfo.InvariantCulture);
            float value = float.Parse(xy[1], CultureInfo.InvariantCulture);
            // Keyframes built from time and value alone have zero tangents, so this curve eases
            // flat through each key, unlike LinearCurve.
            keyframeArray[i] = new Keyframe(t, value);

        }

        return new AnimationCurve(keyframeArray);

    }

    // Stable per-particle value in [0,1) from its random seed.

    static float Hash01(uint seed)
    {
        // Multiplies and xor-shifts the seed, then divides its low 24 bits by 2^24, giving a value
        // in [0, 1). For example, seed 0 gives 0.
        uint h = seed * 2654435761u;
        h ^= h >> 15; h *= 2246822519u; h ^= h >> 13;
        return (h & 0xFFFFFFu) / 16777216f;
    }

    // Piecewise linear curve from "t,v;t,v;..." keys, clamped at both ends.

    sealed class LinearCurve

    {

        /// <summary>
        /// Key times in string order; Evaluate returns at the first key at or above x, so it
        /// expects these to increase.
        /// </summary>
        readonly float[] t;

        readonly float[] v;

        public LinearCurve(string keys)

        {

            string[] rows = keys.Split(new[] { ';' });
            t = new float[rows.Length];
            v = new float[rows.Length];

            for (int i = 0; i < rows.Length; i++)

            {

                string[] xy = rows[i].Split(new[] { ',' });
                t[i] = float.Parse(xy[0], CultureInfo.InvariantCulture);
                v[i] = float.Parse(xy[1], CultureInfo.InvariantCulture);

            }

        }

        public float Evaluate(float x)

        {

            // For example, keys "0,1;1,2" give 1 for x = -1, 1.25 for x = 0.25 and 2 for x = 5; a
            // zero-length span returns the later key's value.
            if (x <= t[0]) return v[0];

            for (int i = 1; i < t.Length; i++)

            {

                if (x <= t[i])

                {

                    float span = t[i] - t[i - 1];
                    float f = span > 1e-6f ? (x - t[i - 1]) / span : 1f;
                    return Mathf.Lerp(v[i - 1], v[i], f);

                }

            }

            return v[v.Length - 1];

        }

    }

    /// <summary>
    /// Extra spawn velocity in shape space: a random direction within ConeAngleDeg of Direction,
    /// where 179.9 or more means any direction, times a random speed between SpeedMin and SpeedMax.
    /// </summary>
    [Serializable]

    public struct VelocityExtraEntry

    {

        public Vector3 Direction;

        public float ConeAngleDeg;

        public float SpeedMin;

        public float SpeedMax;

    }



    /// <summary>
    /// Beam endpoints are the source and destination transforms' positions, or this transform's
    /// position when unset, plus the offsets; HasLine also draws them with a LineRenderer in play
    /// mode.
    /// </summary>
    [Serializable]

    public struct BeamConfig

    {

        public Transform SourceTransform;

        public Vector3 SourceOffset;

        public Transform DestTransform;

        public Vector3 DestOffset;

        public bool HasLine;

    }



    /// <summary>
    /// Each newborn moves by Direction, in shape space, times a scale taken from its key curve or
    /// from Lerp(ScaleMin, ScaleMax) at one random value.
    /// </summary>
    [Serializable]

    public struct LocationOffsetEntry

    {

        public Vector3 Direction;

        public float ScaleMin;

        public float ScaleMax;

    }

    /// <summary>
    /// The curve strings use the "t,v;t,v" form and are evaluated at the spawn fraction, except
    /// SpeedRandomCurve, which is evaluated at the particle's shared random value.
    /// </summary>
    [Serializable]

    public struct CompassEntry

    {

        public float PolarBaseDeg;

        public string PolarCurve;

        public float AzimuthBaseDeg;

        public string AzimuthCurve;

        public float AzimuthOriginDeg;

        public ConeParams Cone;

        public float SpeedMin;

        public float SpeedMax;

        public string SpeedCurve;

        public string SpeedRandomCurve;

    }

    [Serializable]

    public struct ConeEntry

    {

        public Vector3 Axis;

        public ConeParams Cone;

        public float SpeedMin;

        public float SpeedMax;

        public string SpeedCurve;

        public string SpeedRandomCurve;

    }

    /// <summary>
    /// Angles are in degrees. Inner is clamped to 0..1 as the fraction of the angle left empty
    /// around the axis; SFCurve scales by spawn fraction and RandCurve by a fresh random value.
    /// </summary>
    [Serializable]

    public struct ConeParams

    {

        public float AngleMin;

        public float AngleMax;

        public float Inner;

        public string SFCurve;

        public string RandCurve;

    }


    /// <summary>
    /// Sphere selects a shell scaled per axis; otherwise a ring around Axis is used. InnerFraction
    /// is clamped to 0..1, and SpeedCurve is evaluated at the spawn fraction.
    /// </summary>
    [Serializable]

    public struct RadialVelocityEntry

    {

        public bool Sphere;

        public Vector3 Axis;

        public Vector3 Scale;

        public float InnerFraction;

        public float SpeedMin;

        public float SpeedMax;

        public string SpeedCurve;

    }



    /// <summary>
    /// Accel is the pull at the center, and Decay is the distance where it halves, with 0 or less
    /// meaning no falloff. Axis is in shape space, and Target defaults to this transform.
    /// </summary>
    [Serializable]

    public struct GravityEntry

    {

        public Vector3 Axis;

        public bool UseAxis;            // pull toward the axis line instead of the center point

        public float Accel;

        public float Decay;

        public Transform Target;

    }



    /// <summary>
    /// Speed is the tangential speed at the axis, falling off with Decay like gravity. Drag sets
    /// how fast particles approach that swirl when no other drag source applies.
    /// </summary>
    [Serializable]

    public struct VortexEntry

    {

        public float Speed;

        public float Decay;

        public Vector3 Axis;

        public Transform Target;

        public float Drag;

    }

}
