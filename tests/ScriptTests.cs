/*
 * Tests small runtime scripts on the scene loop: decal flattening, a gravity-driven hinge, a
 * swinging lace, light fades and flickers, spawn-time sound and spin, and a timed rename. Each
 * test builds its component with Make, advances time with Run or StandInLoop.Step, and checks
 * transforms, light intensity, audio settings or object names.
 */
using System;
using UnityEngine;
using Xunit;

public class DecalLayFlatTests : SceneTest
{
    [Fact]
    public void FlattensOnAwakeAndOnEachEnableKeepingYaw()
    {
        var decal = Make<DecalLayFlat>(d => d.transform.rotation = Quaternion.Euler(20f, 30f, 40f));
        // Flattening sets pitch to 90 and roll to 0 but keeps the 30 degree yaw.
        Near(new Vector3(90f, 30f, 0f), decal.transform.rotation.eulerAngles);
        decal.transform.rotation = Quaternion.Euler(0f, 75f, 10f);
        decal.gameObject.SetActive(false);
        decal.gameObject.SetActive(true);
        Near(new Vector3(90f, 75f, 0f), decal.transform.rotation.eulerAngles);
    }

    [Fact]
    public void EditModeEnableDoesNotFlatten()
    {
        StandInLoop.Reset(false);
        // In edit mode, neither the activation in Make nor the enable toggle touches the rotation.
        var decal = Make<DecalLayFlat>(d => d.transform.rotation = Quaternion.Euler(20f, 30f, 40f));
        decal.enabled = false;
        decal.enabled = true;
        Near(new Vector3(20f, 30f, 40f), decal.transform.rotation.eulerAngles);
    }
}

public class CustomWaggleJointTests : SceneTest
{
    // Hinge about z, resting along +x: gravity swings the particle down.
    static CustomWaggleJoint Waggle(Action<CustomWaggleJoint> setup) => Make<CustomWaggleJoint>(w =>
    {
        w.waggleAxis = Vector3.right;
        w.rotationAxis = Vector3.forward;
        // The graphic is a separate, unrotated object, so its forward stays +z until the joint
        // turns it.
        w.hingeGraphic = new GameObject("graphic").transform;
        setup(w);
    });

    /// <summary>
    /// Unit vector in the xy plane at the given angle from +x: Dir(-45) is about (0.707, -0.707, 0)
    /// and Dir(210) about (-0.866, -0.5, 0).
    /// </summary>
    static Vector3 Dir(float degrees) => new Vector3(Mathf.Cos(degrees * Mathf.Deg2Rad), Mathf.Sin(degrees * Mathf.Deg2Rad), 0f);

    [Fact]
    public void GravitySwingsItToTheLimitThroughAPausedFrameAndTheGraphicFollows()
    {
        var joint = Waggle(w => { });
        Run(0.1f);
        float swung = joint.hingeGraphic.forward.y;
        // A paused frame (delta time 0) keeps the swing instead of throwing it back to rest.
        StandInLoop.Step(0f);
        StandInLoop.Step(0.02f);
        Assert.True(joint.hingeGraphic.forward.y < swung);
        Run(2f);
        // With the default limits it settles 45 degrees below +x.
        Near(Dir(-45f), joint.hingeGraphic.forward);
    }

    [Fact]
    public void InvertedAxisMirrorsTheSwingAndSwapsTheLimits()
    {
        var plain = Waggle(w => { w.angleLimitRight = 30f; w.angleLimitLeft = 60f; });
        var inverted = Waggle(w => { w.angleLimitRight = 30f; w.angleLimitLeft = 60f; w.invertWaggleAxis = true; });
        Run(2f);
        Near(Dir(-30f), plain.hingeGraphic.forward);
        // The plain joint stops at its 30 degree right limit below +x, and the inverted one
        // settles 30 degrees below -x, its mirror image.
        Near(Dir(210f), inverted.hingeGraphic.forward);
    }

    [Fact]
    public void SpringHoldsItAboveTheLimit()
    {
        var joint = Waggle(w => { w.useSpring = true; w.springApproachRate = 0.999f; w.angleLimitRight = 80f; });
        Run(2f);
        // A spring approaching at 0.999 holds it between 1 and 70 degrees from +x, short of its 80
        // degree limit.
        Assert.InRange(Vector3.Angle(Vector3.right, joint.hingeGraphic.forward), 1f, 70f);
    }

    [Fact]
    public void ManualExecutionMovesOnlyOnExecute()
    {
        var joint = Waggle(w => w.ManualExecution = true);
        Run(1f);
        // Still +z after 1 s: nothing turned the graphic without Execute.
        Near(Vector3.forward, joint.hingeGraphic.forward);
        joint.Execute();
        // One Execute moves it only a small step, 0.1 to 2 degrees off +x.
        Assert.InRange(Vector3.Angle(Vector3.right, joint.hingeGraphic.forward), 0.1f, 2f);
    }
}

public class GunStockLaceTests : SceneTest
{
    // Both laces are shoved along +x: they trail towards -x, then swing forward; one has a wall ahead.
    [Fact]
    public void TrailsAgainstParentMotionWithinMaxAngleAndSlidesAlongAWall()
    {
        var free = Make<GunStockLace>();
        // collisionMask 1 selects layer 0, the layer a new object such as the wall gets.
        var walled = Make<GunStockLace>(l => l.collisionMask = 1, new Vector3(10f, 0f, 0f));
        var wall = new GameObject("wall").AddComponent<BoxCollider>();
        // The box's near face is at 10.85 - 0.15 = 10.70, and after ten 0.05 m shoves the walled
        // pivot sits at 10.5.
        wall.transform.position = new Vector3(10.85f, -0.25f, 0f);
        wall.size = new Vector3(0.3f, 1f, 4f);
        float freeMax = 0f, trailed = 0f, walledForward = 0f;
        for (int i = 0; i < 100; i++)
        {
            if (i < 10)
            {
                free.transform.position += Vector3.right * 0.05f;
                walled.transform.position += Vector3.right * 0.05f;
            }
            StandInLoop.Step(0.02f);
            Vector3 hang = free.transform.rotation * Vector3.down;
            // hang.x at the end of the shove; it is negative because the lace trails back towards
            // -x.
            if (i == 9) trailed = hang.x;
            freeMax = Mathf.Max(freeMax, Vector3.Angle(Vector3.down, hang));
            // For a unit hang vector, x is the sine of the forward swing, so the bound 0.41 is
            // about sin 24 degrees.
            walledForward = Mathf.Max(walledForward, (walled.transform.rotation * Vector3.down).x);
        }
        Assert.InRange(trailed, -0.5f, -0.3f);
        // The largest angle from straight down reaches and holds the 45 degree maximum.
        Assert.InRange(freeMax, 44.9f, 45.01f);
        // The wall's face is 0.2 m ahead of the pivot: the rod, 0.5 m long, slides off it past about 24 degrees.
        Assert.InRange(walledForward, 0.2f, 0.41f);
    }
}

public class LightTests : SceneTest
{
    /// <summary>
    /// The Light is added inside setup, so it is present before the component is activated.
    /// </summary>
    static T Lit<T>(Action<T> setup) where T : MonoBehaviour, new()
        => Make<T>(c => { c.gameObject.AddComponent<Light>(); setup(c); });

    [Fact]
    public void ExplosionLightIsDarkDuringDelayThenFollowsItsCurveThenSwitchesOffUntilReused()
    {
        var fade = Lit<ExplosionLightFade>(f =>
        {
            f.BaseIntensity = 2f;
            f.Delay = 0.5f;
            f.IntensityOverLife = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
        });
        Run(0.4f);
        Assert.Equal(0f, fade.Light.intensity);
        Run(0.6f);
        Assert.Equal(1f, fade.Light.intensity, 3);
        // At 1.6 s total, the light and the component have both switched off.
        Run(0.6f);
        Assert.False(fade.Light.enabled);
        Assert.False(fade.enabled);
        // Reused, as from a pool: lit again on the same curve.
        fade.enabled = true;
        // Re-enabling restarts the timing: after another 1 s, delay included, the intensity is
        // back at the 1 seen at the first 1 s.
        Run(1f);
        Assert.True(fade.Light.enabled);
        Assert.Equal(1f, fade.Light.intensity, 3);
    }

    [Fact]
    public void ExplosionLightFlickersInRangeAndIgnoresAZeroLifetime()
    {
        var flicker = Lit<ExplosionLightFade>(f => { f.Lifetime = 10f; f.FlickerMin = 0.5f; f.FlickerMax = 1.5f; f.FlickerSpeed = 5f; });
        var idle = Lit<ExplosionLightFade>(f => f.Lifetime = 0f);
        AssertFlickers(() => flicker.Light.intensity, 0.5f, 1.5f);
        // A Lifetime of 0 leaves the intensity at 1 and keeps both the light and the component on.
        Assert.Equal(1f, idle.Light.intensity);
        Assert.True(idle.enabled && idle.Light.enabled);
    }

    [Fact]
    public void FireLightFlickersBetweenMinAndMax()
    {
        var fire = Lit<FireLightFlicker>(f => { f.BaseIntensity = 2f; f.FlickerMin = 0.5f; f.FlickerMax = 1.5f; f.FlickerSpeed = 5f; });
        // BaseIntensity 2 scales the 0.5 to 1.5 flicker to 1 to 3.
        AssertFlickers(() => fire.Light.intensity, 1f, 3f);
    }

    static void AssertFlickers(Func<float> intensity, float min, float max)
    {
        float low = float.MaxValue, high = float.MinValue;
        // Fifty 0.02 s steps cover 1 s. Both extremes must stay in range and differ by more than
        // 0.05, so a constant intensity fails.
        for (int i = 0; i < 50; i++)
        {
            StandInLoop.Step(0.02f);
            low = Mathf.Min(low, intensity());
            high = Mathf.Max(high, intensity());
        }
        Assert.InRange(low, min, max);
        Assert.InRange(high, min, max);
        Assert.True(high - low > 0.05f, $"no flicker: {low}..{high}");
    }
}

public class SpawnTests : SceneTest
{
    [Fact]
    public void SoundPlaysOneClipFromA3DSourceAtAPitchInRange()
    {
        var clips = new[] { AudioClip.Create("a", 44100, 1, 44100, false), AudioClip.Create("b", 22050, 1, 44100, false) };
        var sound = Make<PlayRandomSoundOnSpawn>(s => { s.spawnSounds = clips; s.volume = 0.7f; s.minPitch = 0.8f; s.maxPitch = 1.2f; });
        StandInLoop.Step(0.02f);
        var source = sound.GetComponent<AudioSource>();
        Assert.True(source.isPlaying);
        Assert.False(source.playOnAwake);
        // A spatialBlend of 1 makes the source fully 3D.
        Assert.Equal(1f, source.spatialBlend);
        Assert.Equal(0.7f, source.volume);
        Assert.InRange(source.pitch, 0.8f, 1.2f);
    }

    [Fact]
    public void SoundWithNoClipsAddsNoSource()
    {
        var sound = Make<PlayRandomSoundOnSpawn>(s => s.spawnSounds = new AudioClip[0]);
        StandInLoop.Step(0.02f);
        Assert.Null(sound.GetComponent<AudioSource>());
    }

    [Fact]
    public void SpinGivesARandomYawAndATorqueImpulse()
    {
        var spin = Make<RandomSpinOnSpawn>(s =>
        {
            s.gameObject.AddComponent<Rigidbody>();
            s.transform.rotation = Quaternion.Euler(10f, 0f, 20f);
            s.spinForce = 3f;
            s.torqueAxis = new Vector3(0f, 0f, 2f);
        });
        StandInLoop.Step(0.02f);
        Vector3 euler = spin.transform.rotation.eulerAngles;
        // The random yaw is read from the result, so only the zeroed pitch and roll are checked.
        Near(new Vector3(0f, euler.y, 0f), euler);
        // torqueAxis (0, 0, 2) has length 2, yet the spin about z is 3, the same as spinForce.
        Near(new Vector3(0f, 0f, 3f), spin.GetComponent<Rigidbody>().angularVelocity);
    }

    [Fact]
    public void SpinWithoutRigidbodyChangesNothing()
    {
        var spin = Make<RandomSpinOnSpawn>(s => s.transform.rotation = Quaternion.Euler(10f, 0f, 20f));
        StandInLoop.Step(0.02f);
        Near(new Vector3(10f, 0f, 20f), spin.transform.rotation.eulerAngles);
    }

    [Fact]
    public void HuntDollarRenamesItselfAndEveryColliderObjectAfterThreeSeconds()
    {
        var hunt = Make<HuntDollarSR>();
        var hidden = new GameObject("hidden");
        hidden.transform.parent = hunt.transform;
        hidden.AddComponent<BoxCollider>();
        hidden.SetActive(false);
        var plain = new GameObject("plain");
        plain.transform.parent = hunt.transform;
        Run(2.9f);
        // Make names the object after its type, and that name still holds at 2.9 s.
        Assert.Equal("HuntDollarSR", hunt.gameObject.name);
        Run(0.2f);
        Assert.Equal("CharcoalBriquette(Clone)", hunt.gameObject.name);
        // An inactive child with a collider is renamed too, while a child without one keeps its
        // name.
        Assert.Equal("CharcoalBriquette(Clone)", hidden.name);
        Assert.Equal("plain", plain.name);
    }
}
