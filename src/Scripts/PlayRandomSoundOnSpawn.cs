/*
 * On start, adds a fully 3D AudioSource and plays one random clip once at a random pitch; an empty
 * array adds nothing.
 */
using UnityEngine;

public class PlayRandomSoundOnSpawn : MonoBehaviour
{
    public AudioClip[] spawnSounds;
    AudioSource audioSource;

    public float volume = 1f;

    [Header("Pitch Settings")]
    public float minPitch = 0.9f;
    public float maxPitch = 1.1f;

    void Start()
    {
        if (spawnSounds.Length > 0)
        {
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.spatialBlend = 1f;
            audioSource.volume = volume;

            // The integer Random.Range excludes its upper bound, so the index stays inside the
            // array.
            AudioClip clip = spawnSounds[Random.Range(0, spawnSounds.Length)];
            audioSource.pitch = Random.Range(minPitch, maxPitch);
            audioSource.PlayOneShot(clip);
        }
    }
}
