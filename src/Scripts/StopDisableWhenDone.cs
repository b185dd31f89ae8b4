/*
 * Polls a particle system every PollInterval seconds and stops it once it has emitted and died. If
 * its parent has no ParticleSystem, it waits until every active particle system, CryRibbon and
 * playing audio source under that parent is done, then after ParkDelay deactivates the parent.
 * Deactivated parents join a static list shared by all instances, and past MaxParkedInstances the
 * oldest are destroyed. OnEnable restarts the system and takes its parent off that list.
 */
using System.Collections.Generic;
using UnityEngine;

public class StopDisableWhenDone : MonoBehaviour
{
    public ParticleSystem Ps;
    public float PollInterval = 0.25f;
    public float ParkDelay = 2f;
    const int MaxParkedInstances = 8;
    static readonly List<GameObject> s_parkedInstances = new List<GameObject>();
    public static bool EnsureSoftParticles = true;
    float nextPoll;
    bool seenEmission;
    bool parking;
    float parkAt;

    void Awake()
    {
        if (Ps == null) Ps = GetComponent<ParticleSystem>();
    }

    static void RequireDepthFade()
    {
        if (!EnsureSoftParticles || !Application.isPlaying) return;
        var cam = Camera.main;
        // Adds the depth texture flag only when it is missing, leaving the camera's other flags
        // untouched.
        if (cam != null && (cam.depthTextureMode & DepthTextureMode.Depth) == 0) cam.depthTextureMode |= DepthTextureMode.Depth;
    }

    void OnEnable()
    {
        RequireDepthFade();
        if (Ps != null) Ps.Play();
        seenEmission = false;
        parking = false;
        UntrackParked(transform.parent != null ? transform.parent.gameObject : gameObject);
        nextPoll = Time.time + PollInterval;
    }

    void Update()
    {
        if (!Application.isPlaying) return;
        if (Ps == null) return;
        if (Time.time < nextPoll) return;
        nextPoll = Time.time + PollInterval;

        if (Ps.particleCount > 0)
        {
            seenEmission = true;
            parking = false;
        }

        // Waits until at least one particle has been counted, so a system that has not started
        // emitting yet is not treated as finished.
        if (!seenEmission || Ps.IsAlive()) return;

        Ps.Stop();

        var parent = transform.parent;
        if (parent == null || parent.GetComponent<ParticleSystem>() != null)
        {
            // Only a system under a parent without its own ParticleSystem parks that parent.
            enabled = false;
            return;
        }

        // Anything still running in the hierarchy cancels a pending park, so ParkDelay starts over
        // at the next poll that finds everything done.
        if (!AllSystemsDone(parent))
        {
            parking = false;
            return;
        }

        // The first poll that finds everything done only schedules the park; the park itself
        // happens on a later poll at or after parkAt.
        if (!parking)
        {
            parking = true;
            parkAt = Time.time + ParkDelay;
            return;
        }
        if (Time.time < parkAt) return;

        ParkInstance(parent.gameObject);
    }

    static void ParkInstance(GameObject root)
    {
        UntrackParked(root);
        root.SetActive(false);
        s_parkedInstances.Add(root);
        // With the cap of 8, adding a ninth root removes and destroys the one at index 0; entries
        // already destroyed are just dropped.
        while (s_parkedInstances.Count > MaxParkedInstances)
        {
            var oldest = s_parkedInstances[0];
            s_parkedInstances.RemoveAt(0);
            if (oldest != null) Destroy(oldest);
        }
    }

    static void UntrackParked(GameObject root)
    {
        // Iterates backwards so RemoveAt does not skip entries; destroyed objects compare equal to
        // null and are removed too.
        for (int i = s_parkedInstances.Count - 1; i >= 0; i--)
        {
            var o = s_parkedInstances[i];
            if (o == null || o == root) s_parkedInstances.RemoveAt(i);
        }
    }

    // Checks the whole hierarchy: particle systems, ribbons and audio sources.
    static bool AllSystemsDone(Transform root)
    {
        var systems = root.GetComponentsInChildren<ParticleSystem>(true);
        for (int i = 0; i < systems.Length; i++)
        {
            if (!SystemDone(systems[i], 0)) return false;
        }
        var ribbons = root.GetComponentsInChildren<CryRibbon>(true);
        for (int i = 0; i < ribbons.Length; i++)
        {
            if (ribbons[i] != null && ribbons[i].IsBusy) return false;
        }
        // Keep the instance alive until every active AudioSource has stopped playing.
        var audio = root.GetComponentsInChildren<AudioSource>(true);
        for (int i = 0; i < audio.Length; i++)
        {
            if (!audio[i].gameObject.activeInHierarchy) continue;
            if (audio[i].isPlaying) return false;
        }
        return true;
    }

    static bool SystemDone(ParticleSystem ps, int depth)
    {
        if (depth > 8) return true;
        if (ps == null || !ps.gameObject.activeInHierarchy) return true;
        if (ps.IsAlive()) return false;
        if (!ps.isPlaying) return true;
        if (ps.main.loop) return false;
        var delay = ps.main.startDelay;
        // A curve-based start delay has no single value to compare against, so the system counts
        // as not done.
        if (delay.mode != ParticleSystemCurveMode.Constant) return false;
        // A playing, non-looping system with no live particles is done near its end; with delay 1
        // and duration 2 it is done from time 2.95.
        if (ps.time >= delay.constant + ps.main.duration - 0.05f) return true;
        // A time close to zero defers to the parent system, one level per call.
        if (ps.time > 0.05f) return false;
        var parent = ps.transform.parent;
        var parentPs = parent != null ? parent.GetComponent<ParticleSystem>() : null;
        if (parentPs == null) return false;
        return SystemDone(parentPs, depth + 1);
    }
}
