/*
 * Tests the ribbon renderer, effect parking, timed emission stops, play-on-enable and edit-mode
 * ticking on StandInLoop. Each test builds its components through SceneTest.Make, which sets
 * fields on an inactive object and then activates it, and fills particle systems with P and Emit.
 * It then advances time with StandInLoop.Step or Run, which takes round(seconds / dt) steps of dt,
 * and reads back StandInLoop.Drawn, particle state, activeSelf or CryEditClock.
 */
using System;
using System.Collections.Generic;
using UnityEditor;
using UnityEngine;
using Xunit;

public class CryRibbonTests : SceneTest
{
    // Parents at x = -2 and x = 2, each trailed below by three ribbon particles put in out of age order.
    static CryRibbon Ribbon(Action<CryRibbon> setup)
    {
        // The parent particles rise at 1 unit per second, so one 0.02 s step leaves them at y =
        // 0.02, the connector point the first test expects.
        var parent = Emit(new GameObject("bullets"), P(1, new Vector3(-2f, 0f, 0f), Vector3.up), P(2, new Vector3(2f, 0f, 0f), Vector3.up));
        // A z drift of 0.01 per second moves each ribbon point only 0.0002 in a 0.02 s step, well
        // inside Near's 1e-3 tolerance.
        var drift = new Vector3(0f, 0f, 0.01f);
        return Make<CryRibbon>(r =>
        {
            // Ages 0.5, 1, 0.1 sit at y -0.5, -1, -0.1 under x = -2, and 1, 0.1, 0.5 sit at -1,
            // -0.1, -0.5 under x = 2, so for both parents, oldest to newest reads y -1, -0.5, -0.1
            // whatever the insertion order.
            Emit(r.gameObject,
                P(11, new Vector3(-2f, -0.5f, 0f), drift, 2f, 0.5f), P(12, new Vector3(-2f, -1f, 0f), drift, 2f, 1f),
                P(13, new Vector3(-2f, -0.1f, 0f), drift, 2f, 0.1f), P(21, new Vector3(2f, -1f, 0f), drift, 2f, 1f),
                P(22, new Vector3(2f, -0.1f, 0f), drift, 2f, 0.1f), P(23, new Vector3(2f, -0.5f, 0f), drift, 2f, 0.5f));
            r.ParentSystem = parent;
            r.RibbonMaterial = new Material();
            setup(r);
        });
    }

    [Fact]
    public void DrawsOneStripPerParentOldestToNewestWithAConnector()
    {
        MakeCamera(new Vector3(0f, 0f, -10f));
        Ribbon(r =>
        {
            r.ConnectToParent = true;
            r.SizeConstant = 0.5f;
            r.FlipU = true;
            r.ColorOverLife.SetKeys(new[] { new GradientColorKey(Color.red, 0f) }, new GradientAlphaKey[0]);
        });
        StandInLoop.Step(0.02f);
        Mesh mesh = Assert.Single(StandInLoop.Drawn).Mesh;
        Vector3[] v = mesh.vertices;
        // Eight points, three particles plus one connector per parent, each with two edge
        // vertices.
        Assert.Equal(16, v.Length);
        Assert.Equal(72, mesh.triangles.Length);
        float[] ys = { -1f, -0.5f, -0.1f, 0.02f };
        // Each vertex pair's midpoint is its point: the first four belong to the strip at x = -2
        // and the last four to x = 2, each ending at its parent.
        for (int i = 0; i < 8; i++) Near(new Vector3(i < 4 ? -2f : 2f, ys[i % 4], 0f), (v[2 * i] + v[2 * i + 1]) / 2f);
        // With SizeConstant 0.5 and particle size 1, the first point's two edge vertices lie 1
        // apart.
        Assert.Equal(1f, (v[0] - v[1]).magnitude, 4);
        Assert.Equal(1f, mesh.uv[0].x);
        Color32 c = mesh.colors32[0];
        Assert.Equal((255, 0, 255), (c.r, c.g, c.a));
    }

    [Fact]
    public void DrawsNothingWithoutAMaterialOrACamera()
    {
        Ribbon(r => { });
        StandInLoop.Step(0.02f);
        Assert.Empty(StandInLoop.Drawn);
        MakeCamera(new Vector3(0f, 0f, -10f));
        // The camera now exists, so the first ribbon draws and this one, with no material, does
        // not: exactly one mesh.
        Ribbon(r => r.RibbonMaterial = null);
        StandInLoop.Step(0.02f);
        Assert.Single(StandInLoop.Drawn);
    }

    [Fact]
    public void IsBusyWhileItHasParticlesOrALiveParent()
    {
        var ribbon = Ribbon(r => { });
        Assert.True(ribbon.IsBusy);
        // Ribbon particles are at most 1 s into a 2 s life, so 2 s clears them, while the parents'
        // 5 s life keeps the ribbon busy; 2 + 3.1 s passes that.
        Run(2f);
        Assert.Equal(0, ribbon.OwnPs.particleCount);
        Assert.True(ribbon.IsBusy);
        Run(3.1f);
        Assert.False(ribbon.IsBusy);
    }
}

public class PoolingTests : SceneTest
{
    // An effect root without a ParticleSystem, holding one non-looping system that has emitted.
    static StopDisableWhenDone Effect(bool loop = false, float parkDelay = 2f, float duration = 1f)
    {
        var root = new GameObject("effect");
        var go = new GameObject("system");
        go.transform.parent = root.transform;
        go.SetActive(false);
        var stop = go.AddComponent<StopDisableWhenDone>();
        var main = Emit(go, P(1, Vector3.zero, default, 0.5f)).main;
        main.loop = loop;
        main.duration = duration;
        stop.ParkDelay = parkDelay;
        go.SetActive(true);
        return stop;
    }

    [Fact]
    public void ParksTheRootParkDelayAfterEverythingIsDoneAndAsksForDepth()
    {
        var cam = MakeCamera(Vector3.zero);
        var stop = Effect();
        Assert.True(stop.Ps.isPlaying);
        Assert.Equal(DepthTextureMode.Depth, cam.depthTextureMode);
        GameObject root = stop.transform.parent.gameObject;
        // The system ends at its 1 s duration and ParkDelay adds 2 s, so the root parks at about 3
        // s: active at 2.9 s, inactive by 3.4 s.
        Run(2.9f);
        Assert.True(root.activeSelf);
        Run(0.5f);
        Assert.False(root.activeSelf);
    }

    [Fact]
    public void TheNinthParkedRootDestroysTheOldestAndReEnablingOneUnparksIt()
    {
        var roots = new List<GameObject>();
        for (int i = 0; i < 9; i++) roots.Add(Effect(parkDelay: 0f).transform.parent.gameObject);
        Run(2f);
        // Unity's == null is true for a destroyed object, so this checks that the oldest root was
        // destroyed, leaving eight parked.
        Assert.True(roots[0] == null);
        Assert.All(roots.GetRange(1, 8), r => Assert.False(r.activeSelf));
        // Re-enabling a parked root takes it out of the parked set, so after the tenth parks,
        // roots[1] and roots[2] are both still standing.
        roots[1].SetActive(true);
        var tenth = Effect(parkDelay: 0f).transform.parent.gameObject;
        Run(2f);
        Assert.False(tenth.activeSelf);
        Assert.True(roots[1] != null && roots[2] != null);
    }

    [Fact]
    public void APlayingAudioSourceHoldsTheRootBack()
    {
        var stop = Effect(parkDelay: 0f);
        // The clip is 3 samples at 1 sample per second, so it plays 3 s: the root stays active at
        // 2.5 s although the system ended at 1 s.
        stop.gameObject.AddComponent<AudioSource>().PlayOneShot(AudioClip.Create("tail", 3, 1, 1, false));
        Run(2.5f);
        Assert.True(stop.transform.parent.gameObject.activeSelf);
        Run(1f);
        Assert.False(stop.transform.parent.gameObject.activeSelf);
    }

    // A system stopped before its end, as SpawnDurationRuntime does, parks once its particles are gone.
    [Fact]
    public void ALoopingSystemOrOneStoppedBeforeItsEndParksOnlyOnceStopped()
    {
        var looping = Effect(loop: true, parkDelay: 0f);
        var cut = Effect(parkDelay: 0f, duration: 5f);
        Run(2f);
        Assert.True(looping.transform.parent.gameObject.activeSelf);
        Assert.True(cut.transform.parent.gameObject.activeSelf);
        looping.Ps.Stop();
        cut.Ps.Stop();
        Run(1f);
        Assert.False(looping.transform.parent.gameObject.activeSelf);
        Assert.False(cut.transform.parent.gameObject.activeSelf);
    }

    static ParticleSystem Spawner(float delay, float duration, out SpawnDurationRuntime spawner)
    {
        ParticleSystem ps = null;
        spawner = Make<SpawnDurationRuntime>(s =>
        {
            ps = Emit(s.gameObject, P(1, Vector3.zero, default, 100f));
            ps.Play();
            var emission = ps.emission;
            emission.enabled = false;
            s.Delay = delay;
            s.Duration = duration;
        });
        return ps;
    }

    [Fact]
    public void SpawnDurationStopsEmittingAfterDelayPlusDurationKeepingItsParticles()
    {
        var ps = Spawner(0.5f, 1f, out _);
        Assert.True(ps.emission.enabled);
        // Delay 0.5 plus Duration 1 puts the stop at 1.5 s: playing at 1.4 s, stopped at 1.6 s,
        // with the 100 s particle kept.
        Run(1.4f);
        Assert.True(ps.isPlaying);
        Run(0.2f);
        Assert.False(ps.isPlaying);
        Assert.Equal(1, ps.particleCount);
    }

    [Fact]
    public void SpawnDurationZeroNeverStopsAndReEnablingRestartsTheWait()
    {
        var forever = Spawner(0f, 0f, out _);
        var restarted = Spawner(0.5f, 1f, out var spawner);
        Run(1f);
        // Toggling at 1 s restarts the wait and moves the stop to 2.5 s; the first wait alone
        // would have stopped it at 1.5 s.
        spawner.enabled = false;
        spawner.enabled = true;
        Run(1.4f);
        Assert.True(restarted.isPlaying);
        Run(0.2f);
        Assert.False(restarted.isPlaying);
        Assert.True(forever.isPlaying);
    }

    [Fact]
    public void PlayOnEnablePlaysEachTimeItIsEnabled()
    {
        var play = Make<PlayOnEnable>(p => Emit(p.gameObject));
        Assert.True(play.Ps.isPlaying);
        play.Ps.Stop();
        play.gameObject.SetActive(false);
        play.gameObject.SetActive(true);
        Assert.True(play.Ps.isPlaying);
    }
}

public class EditModeTests : SceneTest
{
    [Fact]
    public void PreviewTicksCoordinatorsAndRibbonsOncePerEditorFrame()
    {
        StandInLoop.Reset(false);
        MakeCamera(new Vector3(0f, 0f, -10f));
        var coord = Make<ParticleAffectorCoordinator>(c =>
        {
            Emit(c.gameObject, P(1, Vector3.zero));
            c.HasUniformAccel = true;
            c.UniformAccel = Vector3.up;
        });
        Make<CryRibbon>(r =>
        {
            Emit(r.gameObject, P(1, Vector3.zero, Vector3.up), P(2, Vector3.up, Vector3.up));
            r.RibbonMaterial = new Material();
        });
        StandInLoop.EditorUpdate(1.0);
        float v = Particles(coord.Ps)[0].velocity.y;
        StandInLoop.EditorUpdate(0.05);
        // An upward acceleration of 1 over a 0.05 update adds 0.05 to the velocity, and the ribbon
        // draws once.
        Assert.Equal(v + 0.05f, Particles(coord.Ps)[0].velocity.y, 4);
        Assert.Single(StandInLoop.Drawn);
        // A 0.001 update counts as no editor frame: the velocity is unchanged and nothing is
        // drawn.
        StandInLoop.EditorUpdate(0.001);
        Assert.Equal(v + 0.05f, Particles(coord.Ps)[0].velocity.y, 4);
        Assert.Empty(StandInLoop.Drawn);
    }

    [Fact]
    public void CryEditClockIgnoresTinyStepsAndClampsDtInEditModeAndFollowsTimeInPlayMode()
    {
        StandInLoop.Reset(false);
        StandInLoop.EditorUpdate(1.0);
        int frame = CryEditClock.Frame;
        StandInLoop.EditorUpdate(0.0015);
        Assert.Equal(frame, CryEditClock.Frame);
        StandInLoop.EditorUpdate(0.5);
        Assert.Equal(frame + 1, CryEditClock.Frame);
        Assert.Equal(0.1f, CryEditClock.Dt);
        Assert.Equal((float)EditorApplication.timeSinceStartup, CryEditClock.Now);
        StandInLoop.Reset();
        Run(0.06f, 0.03f);
        Assert.Equal((Time.frameCount, Time.deltaTime, Time.time), (CryEditClock.Frame, CryEditClock.Dt, CryEditClock.Now));
    }
}
