using UnityEngine;

public class FireLightFlicker : MonoBehaviour
{
    public Light Light;                 // Reference to the Light component on this GameObject
   
    public float BaseIntensity = 1f;   // The base intensity of the light
    public float FlickerMin = 1f;      // Minimum flicker multiplier
    public float FlickerMax = 1f;      // Maximum flicker multiplier
    public float FlickerSpeed = 1f;    // Speed of the flicker effect
    private float noiseOffset;

    void Awake()
    {
        if (Light == null)
            Light = GetComponent<Light>();
        // Random per-instance offset keeps several fires from flickering in unison.
        noiseOffset = Random.value * 1000f;
    }

    void Update()
    {
        if (Light == null)
        {
            return;
        }

        // Calculate flicker using Perlin noise
        float perlinValue = Mathf.PerlinNoise(Time.time * FlickerSpeed + noiseOffset, 0f);
        // Lerp clamps its factor, so the multiplier stays within FlickerMin..FlickerMax. The
        // defaults of 1/1 give a steady BaseIntensity.
        float flickerMultiplier = Mathf.Lerp(FlickerMin, FlickerMax, perlinValue);

        // Apply the flicker to the light intensity
        Light.intensity = BaseIntensity * flickerMultiplier;
    }
}
