using UnityEditor;
using UnityEngine;

/// <summary>
/// Edit-mode preview: while not playing, each editor update advances CryEditClock from the
/// editor's clock and ticks every coordinator and ribbon enabled in edit mode.
/// </summary>
[InitializeOnLoad]
public static class CryEditPreview
{
    static CryEditPreview()
    {
        EditorApplication.update += Tick;
    }

    static void Tick()
    {
        if (Application.isPlaying) return;
        CryEditClock.Advance(EditorApplication.timeSinceStartup);
        for (int i = 0; i < ParticleAffectorCoordinator.EditInstances.Count; i++) ParticleAffectorCoordinator.EditInstances[i].EditorTick();
        for (int i = 0; i < CryRibbon.EditInstances.Count; i++) CryRibbon.EditInstances[i].EditorTick();
    }
}
