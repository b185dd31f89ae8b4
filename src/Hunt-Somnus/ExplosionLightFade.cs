using System.Linq;
using UnityEngine;

public class ExplosionLightFade : MonoBehaviour
{
    public Light Light;             // Reference to the light component
    public float BaseIntensity = 1f;
    public float Lifetime = 1f;
    public float Delay;
    public AnimationCurve IntensityOverLife;
    public float FlickerMin, FlickerMax;
    public float FlickerSpeed = 1f;

    private float startTime;
    private float noiseOffset;      // For per-instance variation in flicker

    void Awake()
    {
        if (Light == null)
            Light = GetComponent<Light>();
        // Random per-instance offset (0 to 1000) so explosions spawned together don't flicker in
        // step.
        noiseOffset = Random.value * 1000f;
    }

    void OnEnable()
    {
        startTime = Time.time;
        // Reused instances start lit again
        if (Light != null) Light.enabled = true;
    }

    void Update()
    {
        if (Light == null)
        {
            return;
        }
        // Compute how far we are through the lifetime (0 = just created, 1 = finished)
        if (Lifetime <= 0f) return; // avoid div by zero

        // Delay shifts the start. With Delay 0.5 and Lifetime 2, t is 0.5 at 1.5 s after enable.
        float t = (Time.time - startTime - Delay) / Lifetime;
        if(t < 0f)
        {
            // The light stays dark during the delay rather than keeping its last intensity.
            Light.intensity = 0f;
            return;
        }
        // If we're done, disable
        if (t >= 1f)
        {
            Light.enabled = false;
            // Turning the component off stops Update; re-enabling runs OnEnable, which resets
            // startTime.
            this.enabled = false;
            return;
        }
        // Evaluate the fade via animation curve (full intensity if none given)
        float curveVal = (IntensityOverLife != null) ? Mathf.Max(0f,IntensityOverLife.Evaluate(t)) : 1f;

        // Add subtle flicker via Perlin noise (optional)
        float flicker = 1f;
        // Flicker is skipped when max <= min, so the default 0/0 gives a steady multiplier of 1.
        if (FlickerMax > FlickerMin)
        {
            // Use Perlin to vary the flicker over time
            flicker = Mathf.Lerp(FlickerMin, FlickerMax,
                                 Mathf.PerlinNoise(Time.time * FlickerSpeed + noiseOffset, 0f));
        }

        // Combine base intensity, curve, and flicker
        Light.intensity = BaseIntensity * curveVal * flicker;
    }
}
