/*
 * xUnit tests for ParticleAffectorCoordinator, each built through the SceneTest helpers. Coord
 * makes a coordinator on an object whose system already holds the given particles, then applies
 * the test's settings. Each test steps StandInLoop once or a few times. It then reads the
 * particles back and checks velocities, positions, sizes or colours against values worked out from
 * the settings. The tests fall into spawn shaping, forces and view.
 */
using System;
using UnityEngine;
using Xunit;
using Pac = ParticleAffectorCoordinator;

public class CoordinatorTests : SceneTest
{
    /// <summary>
    /// The particles are emitted before setup runs, so they are newborns when the first step
    /// arrives.
    /// </summary>
    static Pac Coord(Action<Pac> setup, params ParticleSystem.Particle[] particles)
        => Make<Pac>(c => { Emit(c.gameObject, particles); setup(c); });

    /// <summary>
    /// A cone along +y at exactly 1 m/s, used where only the direction matters.
    /// </summary>
    static Pac.ConeEntry Up => new Pac.ConeEntry { Axis = Vector3.up, SpeedMin = 1f, SpeedMax = 1f };

    // Spawn shaping

    [Fact]
    public void BeamSpreadsNewbornsAlongItsSegmentAndDrawsItsLine()
    {
        var material = new Material();
        var beam = Coord(c =>
        {
            c.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
            c.HasBeam = true;
            // The three newborns are spread evenly from (0, 1, 0) to (4, 1, 0), landing at x 0, 2
            // and 4.
            c.Beam = new Pac.BeamConfig { SourceOffset = Vector3.up, DestOffset = new Vector3(4f, 1f, 0f), HasLine = true };
        }, P(1, Vector3.zero, Vector3.up), P(2, Vector3.zero, Vector3.up), P(3, Vector3.zero, Vector3.up));
        var line = beam.GetComponent<LineRenderer>();
        Assert.Same(material, line.material);
        Near(new Vector3(4f, 1f, 0f), line.GetPosition(1));
        StandInLoop.Step(0.1f);
        var p = Particles(beam.Ps);
        Near(new Vector3(0f, 1f, 0f), p[0].position);
        Near(new Vector3(2f, 1f, 0f), p[1].position);
        Near(new Vector3(4f, 1f, 0f), p[2].position);
        // The second step moves the middle particle only by its own 1 m/s up, so y goes from 1 to
        // 1.1. Its x stays at 2, which shows the spread acts on newborns only.
        StandInLoop.Step(0.1f);
        Near(new Vector3(2f, 1.1f, 0f), Particles(beam.Ps)[1].position);
    }

    [Fact]
    public void LocationOffsetScalesByItsCurveKeysOnNewbornsOnly()
    {
        var c = Coord(c =>
        {
            c.LocationOffsets = new[] { new Pac.LocationOffsetEntry { Direction = Vector3.up, ScaleMin = 5f, ScaleMax = 5f } };
            // The curve keys give 2 at both ends. The expected height is 2, not the scale 5.
            c.LocationOffsetScaleCurveKeysStrs = new[] { "0,2;1,2" };
        }, P(1, Vector3.zero));
        // Several frames pass, yet the offset is still 2, so it was applied once, at birth.
        Run(0.2f);
        Near(new Vector3(0f, 2f, 0f), Particles(c.Ps)[0].position);
    }

    [Fact]
    public void CompassTurnsFromPoleToHorizonAcrossTheSpawnCountHint()
    {
        var c = Coord(c =>
        {
            c.SpawnCountHint = 2;
            c.CompassEntries = new[] { new Pac.CompassEntry { PolarBaseDeg = -90f, PolarCurve = "0,0;1,1", SpeedMin = 2f, SpeedMax = 2f } };
        }, P(1, Vector3.zero), P(2, Vector3.zero));
        // With a base of -90° and a polar curve from 0 to 1, the first of two newborns goes
        // straight up at 2 m/s and the second goes along +x.
        StandInLoop.Step(0.02f);
        Near(new Vector3(0f, 2f, 0f), Particles(c.Ps)[0].velocity);
        Near(new Vector3(2f, 0f, 0f), Particles(c.Ps)[1].velocity);
    }

    [Fact]
    public void ParentFrameTurnsTheJetAlongTheParentParticleBouncingOffTheGround()
    {
        // The parent particle heads down-right at (1, -1, 0). The top of the ground box is at y
        // -2.5.
        var parent = Emit(new GameObject("parent"), P(1, Vector3.zero, new Vector3(1f, -1f, 0f)));
        var ground = new GameObject("ground").AddComponent<BoxCollider>();
        ground.transform.position = new Vector3(0f, -3f, 0f);
        ground.size = new Vector3(20f, 1f, 20f);
        var c = Coord(c =>
        {
            c.ConeEntries = new[] { Up };
            c.ParentFramePs = parent;
            c.ParentAlignAxis = Vector3.up;
            c.ParentCollides = true;
        }, P(1, Vector3.zero));
        StandInLoop.Step(0.02f);
        // The child's Up cone is turned along the parent particle's rebounded direction (1, 1, 0),
        // normalised, and keeps its 1 m/s speed.
        Near(new Vector3(1f, 1f, 0f).normalized, Particles(c.Ps)[0].velocity);
    }

    // About a vertical axis too, where the cone's and the ring's side vectors must not vanish.
    [Fact]
    public void VelocityExtrasConesAndRadialVelocitiesAddSpeedWithinTheirShapes()
    {
        var cone = Coord(c => c.ConeEntries = new[]
        {
            new Pac.ConeEntry { Axis = Vector3.up, Cone = new Pac.ConeParams { AngleMin = 30f, AngleMax = 30f, Inner = 1f }, SpeedMin = 2f, SpeedMax = 2f },
        }, P(1, Vector3.zero));
        var extra = Coord(c => c.VelocityExtras = new[] { new Pac.VelocityExtraEntry { Direction = Vector3.forward, ConeAngleDeg = 10f, SpeedMin = 3f, SpeedMax = 3f } },
            P(1, Vector3.zero));
        var ring = Coord(c => c.RadialVelocities = new[]
        {
            new Pac.RadialVelocityEntry { Axis = Vector3.up, Scale = Vector3.one, InnerFraction = 1f, SpeedMin = 2f, SpeedMax = 2f },
        }, P(1, Vector3.zero));
        StandInLoop.Step(0.02f);
        Vector3 e = Particles(extra.Ps)[0].velocity, r = Particles(ring.Ps)[0].velocity;
        // The extra keeps its 3 m/s and stays within 10° of +z.
        Assert.Equal(3f, e.magnitude, 4);
        Assert.InRange(Vector3.Angle(Vector3.forward, e), 0f, 10.01f);
        // The ring's speed is 2 and its y is 0, so the radial push lies in the plane normal to the
        // up axis.
        Assert.Equal((2f, 0f), ((float)Math.Round(r.magnitude, 4), r.y));
        Vector3 v = Particles(cone.Ps)[0].velocity;
        // AngleMin and AngleMax are both 30 and Inner is 1, so the cone velocity sits exactly 30°
        // off +y at 2 m/s.
        Assert.Equal((2f, 30f), ((float)Math.Round(v.magnitude, 3), (float)Math.Round(Vector3.Angle(Vector3.up, v), 2)));
    }

    // Forces

    [Fact]
    public void UniformAccelerationAndDragTowardsTheWindAreIntegratedExactlyOverAFrame()
    {
        var accel = Coord(c => { c.HasUniformAccel = true; c.UniformAccel = new Vector3(0f, -10f, 0f); }, P(1, Vector3.zero));
        var drag = Coord(c => { c.HasDragCurve = true; c.DragCurve = new AnimationCurve(new Keyframe(0f, 2f)); c.DragWind = new Vector3(0f, 0f, 5f); },
            P(1, Vector3.zero, new Vector3(10f, 0f, 0f)));
        StandInLoop.Step(0.1f);
        // The next frame moves each particle by its new velocity, landing where the exact motion puts it.
        var a = Particles(accel.Ps)[0];
        // -10 m/s² over 0.1 s gives -1 m/s. Adding the next frame's move gives -0.05, which is the
        // exact -½·10·0.1².
        Near(new Vector3(0f, -1f, 0f), a.velocity);
        Near(new Vector3(0f, -0.05f, 0f), a.position + a.velocity * 0.1f);
        var d = Particles(drag.Ps)[0];
        float e = Mathf.Exp(-0.2f);
        // A drag of 2 over 0.1 s gives the factor e = exp(-0.2), about 0.819. The velocity relaxes
        // from (10, 0, 0) towards the wind (0, 0, 5): the x part becomes 10e, about 8.19, and the
        // z part 5(1 - e), about 0.91.
        Near(new Vector3(10f * e, 0f, 5f * (1f - e)), d.velocity);
        Near(new Vector3(1f + 5f * (1f - e), 0f, 0.5f - 2.5f * (1f - e)), d.position + d.velocity * 0.1f);
    }

    [Fact]
    public void GravityPullsTowardsAPointOrAnAxisWeakenedByDecay()
    {
        var point = Coord(c => c.GravityEntries = new[] { new Pac.GravityEntry { Accel = 5f } }, P(1, new Vector3(2f, 0f, 0f)));
        var axis = Coord(c => c.GravityEntries = new[] { new Pac.GravityEntry { Accel = 5f, UseAxis = true, Axis = Vector3.up, Decay = 2f } },
            P(1, new Vector3(2f, 3f, 0f)));
        StandInLoop.Step(0.1f);
        // 5 m/s² towards the origin for 0.1 s gives -0.5 along x.
        Near(new Vector3(-0.5f, 0f, 0f), Particles(point.Ps)[0].velocity);
        // The axis pull is measured across the y axis, so the particle's height 3 plays no part.
        // The expected -0.25 is half the point's pull.
        Near(new Vector3(-0.25f, 0f, 0f), Particles(axis.Ps)[0].velocity);
    }

    [Fact]
    public void VortexSpinsParticlesAboutItsAxisThroughItsDrag()
    {
        var c = Coord(c => c.VortexEntries = new[] { new Pac.VortexEntry { Speed = 2f, Axis = Vector3.up, Drag = 5f } }, P(1, Vector3.right));
        StandInLoop.Step(0.1f);
        // The particle sits on +x, so spinning about +y gives a tangent of -z. A drag of 5 over
        // 0.1 s brings it 1 - exp(-0.5), about 39 %, of the way to 2 m/s, about -0.79.
        Near(new Vector3(0f, 0f, -2f * (1f - Mathf.Exp(-0.5f))), Particles(c.Ps)[0].velocity);
    }

    [Fact]
    public void MoveRelativeToEmitterCarriesLiveParticlesWithTheEmitter()
    {
        var c = Coord(c => { c.HasMoveRelativeToEmitter = true; c.MoveRelPositionInherit = 1f; }, P(1, Vector3.right));
        StandInLoop.Step(0.1f);
        c.transform.position = new Vector3(0f, 0f, 2f);
        c.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        StandInLoop.Step(0.1f);
        // After the turn of 90° about y, local (1, 0, 0) points to world (0, 0, -1). Adding the
        // new emitter position (0, 0, 2) gives (0, 0, 1).
        Near(new Vector3(0f, 0f, 1f), Particles(c.Ps)[0].position);
    }

    [Fact]
    public void ParentFrameCoordIsProcessedFirstAndEachCoordinatorOncePerFrame()
    {
        // The child is created before its parent, so only the required order, not creation order,
        // lets the child see the parent's new velocity.
        var child = Coord(c => { c.ConeEntries = new[] { Up }; c.ParentAlignAxis = Vector3.up; }, P(1, Vector3.zero));
        var parent = Coord(c => { c.HasUniformAccel = true; c.UniformAccel = new Vector3(10f, 0f, 0f); }, P(1, Vector3.zero));
        child.ParentFrameCoord = parent;
        child.ParentFramePs = parent.Ps;
        StandInLoop.Step(0.1f);
        Near(Vector3.right, Particles(parent.Ps)[0].velocity);
        // The parent's particle has reached 10 · 0.1 = 1 m/s along +x this frame. The child's up
        // cone is aligned to that velocity.
        Near(Vector3.right, Particles(child.Ps)[0].velocity);
    }

    // View

    [Fact]
    public void FacingFadeShrinksAndFadesParticlesMovingAlongTheViewRay()
    {
        MakeCamera(new Vector3(0f, 0f, -10f));
        var c = Coord(c =>
        {
            c.HasFacingFade = true;
            c.FacingSizeCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f));
            c.FacingOpacityCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f));
        }, P(1, Vector3.zero, new Vector3(0f, 0f, -1f)), P(2, Vector3.zero, Vector3.right));
        StandInLoop.Step(0.02f);
        var p = Particles(c.Ps);
        Assert.Equal((0f, 0), ((float)Math.Round(p[0].startSize, 3), (int)p[0].startColor.a));
        Assert.Equal((1f, 255), ((float)Math.Round(p[1].startSize, 3), (int)p[1].startColor.a));
    }

    [Fact]
    public void PixelClampHoldsScreenSizeBetweenFloorAndMaxFadingTinyParticles()
    {
        var cam = MakeCamera(new Vector3(0f, 0f, -10f));
        var tiny = P(1, Vector3.zero);
        tiny.startSize = 0.001f;
        var c = Coord(c => { c.HasPixelClamp = true; c.PixelSizeMin = 4f; c.PixelSizeMax = 10f; c.PixelSizeAffectOpacity = true; }, tiny, P(2, Vector3.zero));
        StandInLoop.Step(0.02f);
        // One pixel at 10 m, about 0.00485 m, worked from the factors given here. A floor of 4 px
        // is about 0.0194 m.
        float pixel = 10f * 60f * Mathf.Deg2Rad / 1080f * 0.5f;
        var p = Particles(c.Ps);
        Assert.Equal(4f * pixel, p[0].startSize, 5);
        // The tiny particle is raised from 0.001 to 4 px. Its alpha becomes 255 · 0.001 / 0.0194,
        // about 13.
        Assert.Equal(13, p[0].startColor.a);
        // A unit particle covers about 206 px at 10 m, so it is clamped down to 10 px.
        Assert.Equal(10f * pixel, p[1].startSize, 5);
        Assert.Equal(255, p[1].startColor.a);
        // At 500 m the unit particle is 4.1 px: its own size again, not last frame's clamped one.
        cam.transform.position = new Vector3(0f, 0f, -500f);
        StandInLoop.Step(0.02f);
        p = Particles(c.Ps);
        Assert.Equal(1f, p[1].startSize, 5);
        Assert.Equal(255, p[1].startColor.a);
    }

    [Fact]
    public void AlignRotationTwistsAndFreeOrientLaysTheParticleAlongItsVelocityFacingTheCamera()
    {
        MakeCamera(new Vector3(0f, 0f, -10f));
        var c = Coord(c =>
        {
            c.HasAlignRotation = true;
            c.AlignAxisLocal = Vector3.right;
            c.FreeVelocityOrient = true;
            c.FreeTwistMinDeg = c.FreeTwistMaxDeg = 90f;
        }, P(1, Vector3.zero, Vector3.right));
        StandInLoop.Step(0.02f);
        var p = Particles(c.Ps)[0];
        // A twist of 90° shows up as a particle rotation of -90°.
        Assert.Equal(-90f, p.rotation, 3);
        Quaternion q = Quaternion.Euler(p.rotation3D);
        // The particle faces back towards the camera along -z, and its up lies along -x, on the
        // line of its +x velocity.
        Near(new Vector3(0f, 0f, -1f), q * Vector3.forward);
        Near(new Vector3(-1f, 0f, 0f), q * Vector3.up);
    }

    [Fact]
    public void FreeOrientStillLaysAParticleFallingStraightAtATopDownCamera()
    {
        MakeCamera(new Vector3(0f, 10f, 0f)).transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        // The velocity is parallel to the view direction, the case where velocity and view cannot
        // define a plane. The particle must still get the orientation checked below.
        var c = Coord(c => c.FreeVelocityOrient = true, P(1, Vector3.zero, Vector3.down));
        StandInLoop.Step(0.02f);
        Quaternion q = Quaternion.Euler(Particles(c.Ps)[0].rotation3D);
        Near(Vector3.forward, q * Vector3.forward);
        Near(Vector3.right, q * Vector3.up);
    }

    [Fact]
    public void DistanceCullHidesTheRendererBeyondMaxCameraDistance()
    {
        var cam = MakeCamera(new Vector3(0f, 0f, -10f));
        // No particles are needed: the check uses only the camera's distance to the emitter, which
        // is 10 m and then 4 m.
        var c = Coord(c => c.MaxCameraDistance = 5f);
        StandInLoop.Step(0.02f);
        Assert.False(c.GetComponent<ParticleSystemRenderer>().enabled);
        cam.transform.position = new Vector3(0f, 0f, -4f);
        StandInLoop.Step(0.02f);
        Assert.True(c.GetComponent<ParticleSystemRenderer>().enabled);
    }
}
