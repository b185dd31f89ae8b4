using UnityEngine;

/// <summary>
/// Keeps a decal quad lying flat on the ground plane, preserving only its
/// world yaw (Y). Set rotation.x = 90, keep y, and hold rotation.z
/// at 0. Re-flattens on enable so the pose survives pool re-activation. No-ops
/// in the editor while stopped, so the authored local transform is what you see.
/// </summary>
public class DecalLayFlat : MonoBehaviour
{
    private void Awake() => Flatten();

    private void OnEnable()
    {
        // Awake also flattens on first activation.
        if (!Application.isPlaying) return;

        Flatten();
    }

    private void Flatten()
    {
        // Only world yaw survives; pitch becomes 90 and roll 0, whatever they were.
        float yaw = transform.rotation.eulerAngles.y;
        transform.rotation = Quaternion.Euler(90f, yaw, 0f);
    }
}
