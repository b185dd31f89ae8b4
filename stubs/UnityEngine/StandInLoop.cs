// The stand-in's player loop: the host's part that Unity plays (not Unity API, not Unity's code).
// It keeps the scene, sends the scripts' messages in Unity's order, runs Invoke and coroutines,
// simulates the particle systems and records what Graphics.DrawMesh was given.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEditor;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        public static bool isPlaying { get; internal set; } = true;
    }

    // One Graphics.DrawMesh call of the current frame.
    public sealed class DrawnMesh
    {
        public Mesh Mesh;
    }

    public static class StandInLoop
    {
        sealed class Routine
        {
            public MonoBehaviour Owner;
            public IEnumerator Body;
            public double Due;
            public int Frame;
        }

        internal static readonly List<GameObject> scene = new List<GameObject>();
        static readonly List<Object> doomed = new List<Object>();
        static readonly List<(MonoBehaviour owner, MethodInfo method, double due)> invokes = new List<(MonoBehaviour, MethodInfo, double)>();
        static readonly List<Routine> routines = new List<Routine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly HashSet<Assembly> loaded = new HashSet<Assembly>();
        static bool stepping;
        static double now, fixedNow;

        public static readonly List<DrawnMesh> Drawn = new List<DrawnMesh>();

        // Empties the scene, zeroes Time and sets Application.isPlaying.
        public static void Reset(bool playing = true)
        {
            foreach (GameObject go in scene.ToArray()) go.DestroyNow();
            scene.Clear();
            doomed.Clear();
            invokes.Clear();
            routines.Clear();
            Drawn.Clear();
            Application.isPlaying = playing;
            now = fixedNow = 0;
            Time.time = Time.deltaTime = 0f;
            Time.frameCount = 0;
        }

        // One play-mode frame in Unity's order.
        public static void Step(float dt)
        {
            Drawn.Clear();
            Time.frameCount++;
            Time.deltaTime = dt;
            now += dt;
            Time.time = (float)now;
            stepping = true;
            foreach (MonoBehaviour b in Active<MonoBehaviour>())
            {
                if (b.started || !b.isActiveAndEnabled || !b) continue;
                b.started = true;
                if (Call(b, "Start") is IEnumerator routine) b.StartCoroutine(routine);
            }
            while (fixedNow + Time.fixedDeltaTime <= now + 1e-6)
            {
                fixedNow += Time.fixedDeltaTime;
                // FixedUpdate runs with Time.deltaTime still holding the frame's dt. In Unity,
                // Time.deltaTime read inside FixedUpdate returns fixedDeltaTime.
                Broadcast("FixedUpdate");
            }
            Broadcast("Update");
            foreach (var call in invokes.ToArray())
            {
                if (call.due > now + 1e-6) continue;
                invokes.Remove(call);
                if (call.owner) call.method.Invoke(call.owner, BindingFlags.DoNotWrapExceptions, null, null, null);
            }
            foreach (Routine r in routines.ToArray())
            {
                if (routines.Contains(r) && r.Frame < Time.frameCount && r.Due <= now + 1e-6) Resume(r);
            }
            foreach (ParticleSystem ps in Active<ParticleSystem>()) ps.Simulate(dt);
            Broadcast("LateUpdate");
            stepping = false;
            foreach (Object o in doomed.ToArray()) Object.DestroyImmediate(o);
            doomed.Clear();
        }

        // One editor frame while not playing.
        public static void EditorUpdate(double seconds)
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!loaded.Add(a) || !a.GetReferencedAssemblies().Any(n => n.Name == "UnityEngine")) continue;
                foreach (Type t in a.GetTypes())
                {
                    if (t.IsDefined(typeof(InitializeOnLoadAttribute), false)) RuntimeHelpers.RunClassConstructor(t.TypeHandle);
                }
            }
            EditorApplication.timeSinceStartup += seconds;
            Drawn.Clear();
            foreach (ParticleSystem ps in Active<ParticleSystem>())
            {
                if (ps.isPlaying) ps.Simulate((float)seconds);
            }
            EditorApplication.update?.Invoke();
        }

        // Components of type T on active objects, in scene order.
        internal static List<T> Active<T>() where T : Component
        {
            var found = new List<T>();
            foreach (GameObject go in scene)
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.components)
                {
                    if (c is T t) found.Add(t);
                }
            }
            return found;
        }

        static void Broadcast(string message)
        {
            foreach (MonoBehaviour b in Active<MonoBehaviour>())
            {
                if (b && b.isActiveAndEnabled) Call(b, message);
            }
        }

        static bool Runs(MonoBehaviour b) => Application.isPlaying || b.GetType().IsDefined(typeof(ExecuteInEditMode), true);

        static MethodInfo Find(Type type, string name)
        {
            if (!messages.TryGetValue((type, name), out MethodInfo m))
            {
                m = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                messages[(type, name)] = m;
            }
            return m;
        }

        static object Call(MonoBehaviour b, string message)
            => Find(b.GetType(), message)?.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null);

        // Awake the first time the object is active, then OnEnable; OnDisable when it goes inactive.
        internal static void ActiveChanged(GameObject go, bool active)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (!(c is MonoBehaviour b)) continue;
                if (!active) routines.RemoveAll(r => r.Owner == b);
                if (!Runs(b)) continue;
                if (active && !b.awoken)
                {
                    b.awoken = true;
                    Call(b, "Awake");
                }
                if (b.enabled && b.awoken && go.activeInHierarchy == active) Call(b, active ? "OnEnable" : "OnDisable");
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf) ActiveChanged(child.gameObject, active);
            }
        }

        internal static void Added(Component c)
        {
            if (!(c is MonoBehaviour b) || !c.gameObject.activeInHierarchy || !Runs(b)) return;
            b.awoken = true;
            Call(b, "Awake");
            if (b.isActiveAndEnabled) Call(b, "OnEnable");
        }

        internal static void Toggled(MonoBehaviour b)
        {
            if (b.awoken && Runs(b)) Call(b, b.enabled ? "OnEnable" : "OnDisable");
        }

        internal static void Removed(Component c)
        {
            if (!(c is MonoBehaviour b)) return;
            invokes.RemoveAll(i => ReferenceEquals(i.owner, b));
            routines.RemoveAll(r => ReferenceEquals(r.Owner, b));
            if (!b.awoken || !Runs(b)) return;
            if (b.isActiveAndEnabled) Call(b, "OnDisable");
            Call(b, "OnDestroy");
        }

        internal static void Destroy(Object obj)
        {
            if (!obj) return;
            // The destroy is deferred to the end of Step only while a frame is running, so a call
            // made between frames destroys at once. Unity's Object.Destroy always waits until
            // after the current Update loop.
            if (stepping) doomed.Add(obj);
            else obj.DestroyNow();
        }

        internal static void AddInvoke(MonoBehaviour b, string method, float seconds)
            => invokes.Add((b, Find(b.GetType(), method), now + seconds));

        internal static void CancelInvoke(MonoBehaviour b) => invokes.RemoveAll(i => ReferenceEquals(i.owner, b));

        // Runs to the first yield at once, as Unity does.
        internal static void AddCoroutine(MonoBehaviour b, IEnumerator body)
        {
            var r = new Routine { Owner = b, Body = body };
            routines.Add(r);
            Resume(r);
        }

        static void Resume(Routine r)
        {
            if (!r.Body.MoveNext())
            {
                routines.Remove(r);
                return;
            }
            r.Frame = Time.frameCount;
            // Only WaitForSeconds sets a delay here. Any other yielded value, including
            // WaitForEndOfFrame, WaitForFixedUpdate or a nested IEnumerator, just resumes on a
            // later frame's pass. Unity would instead wait for that event or run the nested
            // routine to its end.
            r.Due = r.Body.Current is WaitForSeconds wait ? now + wait.seconds : now;
        }
    }
}
