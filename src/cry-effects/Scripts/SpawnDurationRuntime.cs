/*
 * Turns emission back on each time it is enabled and schedules a single stop call; particles
 * already emitted keep living after the stop.
 */
using UnityEngine;

// Enables emission when enabled and stops emitting after Delay + Duration seconds.
public class SpawnDurationRuntime : MonoBehaviour
{
    public float Delay;
    public float Duration;
    ParticleSystem ps;

    void Awake()
    {
        ps = GetComponent<ParticleSystem>();
    }

    void OnEnable()
    {
        if (ps == null) ps = GetComponent<ParticleSystem>();
        if (ps != null)
        {
            var e = ps.emission;
            e.enabled = true;
        }

        // Cancels a stop left pending from an earlier enable, so only the latest timer fires.
        CancelInvoke();
        if (Duration > 0f) Invoke(nameof(StopEmission), Delay + Duration);
    }

    void StopEmission()
    {
        if (ps != null) ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
    }
}
