using UnityEngine;

// Plays the particle system when enabled in play mode.
public class PlayOnEnable : MonoBehaviour
{
    public ParticleSystem Ps;

    void Awake()
    {
        // Falls back to a ParticleSystem on the same object.
        if (Ps == null) Ps = GetComponent<ParticleSystem>();
    }

    void OnEnable()
    {
        if (!Application.isPlaying) return;
        if (Ps != null) Ps.Play();
    }
}
