// Stand-in for Unity's particle system, written from the scripts' calls (not Unity's code). It does not
// emit: the host puts particles in with SetParticles. Each frame the loop ages them, moves them by their
// velocity and removes the dead, and a playing system's time runs on.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace
    {
        Local,
        World,
        Custom,
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting,
    }

    public enum ParticleSystemCurveMode
    {
        Constant,
        Curve,
        TwoCurves,
        TwoConstants,
    }

    public class ParticleSystem : Component
    {
        public struct Particle
        {
            public Vector3 position, velocity, rotation3D;
            public float startLifetime, remainingLifetime, startSize, rotation;
            public uint randomSeed;
            public Color32 startColor;
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant;

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve { constant = constant };
        }

        // Writes through to its system, as Unity's modules do.
        public struct MainModule
        {
            readonly ParticleSystem ps;

            internal MainModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public int maxParticles { get => ps.maxParticles; set => ps.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.space; set => ps.space = value; }
            public bool loop { get => ps.loop; set => ps.loop = value; }
            public float duration { get => ps.duration; set => ps.duration = value; }
            public MinMaxCurve startDelay { get => ps.startDelay; set => ps.startDelay = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;

            internal EmissionModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public bool enabled { get => ps.emitting; set => ps.emitting = value; }
        }

        readonly List<Particle> particles = new List<Particle>();
        int maxParticles = 1000;
        ParticleSystemSimulationSpace space;
        bool loop = true;
        float duration = 5f;
        MinMaxCurve startDelay;
        bool emitting = true;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public int particleCount => particles.Count;
        public float time { get; set; }
        public bool isPlaying { get; private set; }

        public void Play()
        {
            // Only this system starts here. Unity's Play takes withChildren, which is true by
            // default, and also plays the child systems.
            if (!isPlaying) time = 0f;
            isPlaying = true;
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem ps in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
            {
                ps.isPlaying = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.particles.Clear();
            }
        }

        public bool IsAlive(bool withChildren = true)
        {
            if (particles.Count > 0 || isPlaying && (loop || time < startDelay.constant + duration)) return true;
            if (!withChildren) return false;
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps != this && ps.IsAlive(false)) return true;
            }
            return false;
        }

        public int GetParticles(Particle[] buffer)
        {
            int n = Math.Min(buffer.Length, particles.Count);
            particles.CopyTo(0, buffer, 0, n);
            return n;
        }

        public void SetParticles(Particle[] buffer, int size)
        {
            particles.Clear();
            for (int i = 0; i < size && i < maxParticles; i++) particles.Add(buffer[i]);
        }

        internal void Simulate(float dt)
        {
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                Particle p = particles[i];
                p.remainingLifetime -= dt;
                p.position += p.velocity * dt;
                if (p.remainingLifetime <= 0f) particles.RemoveAt(i);
                else particles[i] = p;
            }
            if (!isPlaying) return;
            // Only startDelay.constant is read, so a curve mode other than Constant is ignored
            // here. Unity evaluates the curve or picks between its two constants.
            float end = startDelay.constant + duration;
            time = loop ? time + dt : Math.Min(time + dt, end);
            // A finished system stops once its particles are gone.
            if (!loop && time >= end && particles.Count == 0) isPlaying = false;
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material material { get; set; }
        public Material sharedMaterial { get; set; }
    }

    public class ParticleSystemRenderer : Renderer
    {
    }
}
