using UnityEngine;

/// <summary>
/// Single time source for the simulation.
///
/// In play mode (Application.isPlaying) Unity Time is used. Outside play mode an accumulator
/// advanced through Advance supplies the frame count, delta time and current time.
/// </summary>
public static class CryEditClock
{
    private static int s_frame;
    private static double s_now;
    private static double s_last;
    /// <summary>
    /// Used as the delta until the first accepted Advance.
    /// </summary>
    private static float s_dt = 0.016f;

    public static int Frame => Application.isPlaying ? Time.frameCount : s_frame;
    public static float Dt => Application.isPlaying ? Time.deltaTime : s_dt;
    public static float Now => Application.isPlaying ? Time.time : (float)s_now;

    public static void Advance(double t)
    {
        // Times within 2 ms of the last accepted one, or earlier than it, change nothing.
        if ((t - s_last) <= 0.002) return;
        s_frame++;
        // For example, a 0.5 second gap gives a delta of 0.1.
        s_dt = Mathf.Clamp((float)(t - s_last), 0.0001f, 0.1f);
        s_last = t;
        s_now = t;
    }
}
