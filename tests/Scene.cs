using System;
using UnityEngine;
using Xunit;

// The stand-in's scene is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts from an empty play-mode scene.
public abstract class SceneTest
{
    /// <summary>
    /// xUnit builds a new instance for every test, so this reset runs before each one.
    /// </summary>
    protected SceneTest() => StandInLoop.Reset();

    // As Unity's loader: fields set on an inactive object, then SetActive(true).
    protected static T Make<T>(Action<T> setup = null, Vector3 position = default) where T : MonoBehaviour, new()
    {
        var go = new GameObject(typeof(T).Name);
        // Kept inactive so Awake and OnEnable wait until setup has filled the fields.
        go.SetActive(false);
        go.transform.position = position;
        T c = go.AddComponent<T>();
        setup?.Invoke(c);
        go.SetActive(true);
        return c;
    }

    protected static Camera MakeCamera(Vector3 position)
    {
        // The MainCamera tag is what Camera.main looks for.
        var go = new GameObject("Camera") { tag = "MainCamera" };
        go.transform.position = position;
        return go.AddComponent<Camera>();
    }

    // A particle as the engine's emission would put it in: white, size 1, `age` into a `life`-second life.
    protected static ParticleSystem.Particle P(uint seed, Vector3 position, Vector3 velocity = default, float life = 5f, float age = 0f)
        => new ParticleSystem.Particle
        {
            randomSeed = seed,
            position = position,
            velocity = velocity,
            startLifetime = life,
            remainingLifetime = life - age,
            startSize = 1f,
            startColor = new Color32(255, 255, 255, 255),
        };

    protected static ParticleSystem Emit(GameObject go, params ParticleSystem.Particle[] particles)
    {
        var ps = go.AddComponent<ParticleSystem>();
        ps.SetParticles(particles, particles.Length);
        return ps;
    }

    protected static ParticleSystem.Particle[] Particles(ParticleSystem ps)
    {
        var buffer = new ParticleSystem.Particle[ps.particleCount];
        ps.GetParticles(buffer);
        return buffer;
    }

    protected static void Run(float seconds, float dt = 0.02f)
    {
        // Rounded, not truncated: 0.1f / 0.02f may land just under 5 and would lose a step.
        // Run(2.9f) is 145 steps.
        for (int i = Mathf.RoundToInt(seconds / dt); i > 0; i--) StandInLoop.Step(dt);
    }

    /// <summary>
    /// Euler angles come back in 0..360, so expected angles must be given in that range.
    /// </summary>
    protected static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f)
        => Assert.True((expected - actual).magnitude < tolerance, $"expected {expected}, got {actual}");
}
