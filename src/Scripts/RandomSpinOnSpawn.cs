using UnityEngine;

public class RandomSpinOnSpawn : MonoBehaviour
{
    Rigidbody rb;

    public float spinForce = 0.5f; // Adjust spin strength
    /// <summary>
    /// The axis is normalized, so only its direction matters; a zero axis gives no spin.
    /// </summary>
    public Vector3 torqueAxis = new Vector3(1, 0, 0); // Default to spinning forward

    void Start()
    {
        rb = GetComponent<Rigidbody>();

        // Without a Rigidbody, neither the rotation nor the torque is applied.
        if (rb != null)
        {
            // Set a random Y rotation to randomize spin direction
            transform.rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);

            // Apply torque to spin in the set axis
            rb.AddTorque(torqueAxis.normalized * spinForce, ForceMode.Impulse);
        }
    }
}
