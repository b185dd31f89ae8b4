// Stand-in for Unity's physics and audio, written from the scripts' calls (not Unity's code): raycasts
// against axis-aligned box colliders, torque that only adds to a body's angular velocity, and audio
// sources that play for the length of their clip.
using System;

namespace UnityEngine
{
    public enum ForceMode
    {
        Impulse = 1,
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide,
    }

    public struct LayerMask
    {
        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    // Axis-aligned: the object's rotation is not applied.
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    // Unit inertia, every torque taken as an impulse; the body is not integrated.
    public class Rigidbody : Component
    {
        public Vector3 angularVelocity { get; set; }

        public void AddTorque(Vector3 torque, ForceMode mode) => angularVelocity += torque;
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
            => Cast(origin, direction, maxDistance, layerMask, true, out hitInfo);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction != QueryTriggerInteraction.Ignore, out _);

        // The nearest box face the ray enters within maxDistance; a ray that starts inside a box does not hit it.
        static bool Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, bool hitTriggers, out RaycastHit hit)
        {
            hit = default;
            Vector3 d = direction.normalized;
            foreach (BoxCollider box in StandInLoop.Active<BoxCollider>())
            {
                if (!box.enabled || (layerMask & (1 << box.gameObject.layer)) == 0 || box.isTrigger && !hitTriggers) continue;
                Vector3 c = box.transform.TransformPoint(box.center), e = Vector3.Scale(box.size, box.transform.lossyScale) * 0.5f;
                float near = 0f, far = maxDistance;
                int axis = -1;
                for (int i = 0; i < 3 && near <= far; i++)
                {
                    float o = origin[i] - c[i], h = Math.Abs(e[i]);
                    if (Math.Abs(d[i]) < 1e-8f)
                    {
                        if (Math.Abs(o) > h) far = -1f;
                        continue;
                    }
                    float t1 = (-h - o) / d[i], t2 = (h - o) / d[i];
                    if (Math.Min(t1, t2) > near)
                    {
                        near = Math.Min(t1, t2);
                        axis = i;
                    }
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                if (axis < 0 || near > far || hit.collider != null && near >= hit.distance) continue;
                Vector3 n = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
                hit = new RaycastHit { point = origin + d * near, normal = d[axis] > 0f ? -n : n, distance = near, collider = box };
            }
            return hit.collider != null;
        }
    }

    public class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, length = (float)lengthSamples / frequency };
    }

    // Plays while the clip's length / pitch has not passed.
    public class AudioSource : Behaviour
    {
        float endTime;

        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool isPlaying => Time.time < endTime;

        public void PlayOneShot(AudioClip clip) => endTime = Math.Max(endTime, Time.time + clip.length / pitch);
    }
}
