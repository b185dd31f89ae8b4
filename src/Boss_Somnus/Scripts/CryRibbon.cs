/*
 * Draws camera-facing ribbons through the live particles of this object's particle system, with
 * one strip per parent particle they are bound to. LateUpdate runs at most once per CryEditClock
 * frame. It first mirrors the parent system's particles into reusable slots keyed by random seed.
 * It then binds each new own particle to a slot, by nearest distance or, when two parents are
 * about equally close, by matching velocity direction. BuildAndDraw groups the bound particles by
 * slot, sorts each group oldest first, and has BuildStrip append vertex pairs into shared lists
 * that become one world-space mesh. In edit mode, EditorTick drives the same path.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Ribbon: a camera-facing tape strip stitched through a particle system's live
/// particles (oldest to newest) and from a chosen parent bullet. Per ribbon, one
/// own PS (this component) + one parent PS are read each LateUpdate and drawn as
/// one camera-facing quad-strip.
/// </summary>
[ExecuteInEditMode]
public class CryRibbon : MonoBehaviour
{
    /// <summary>
    /// Enabled instances outside play mode: OnEnable adds one only when not playing, and OnDisable
    /// removes it again, so callers of EditorTick can walk this list.
    /// </summary>
    public static readonly List<CryRibbon> EditInstances = new List<CryRibbon>();

    public ParticleSystem OwnPs;
    public ParticleSystem ParentSystem;
    public Transform EffectRoot;

    public Material RibbonMaterial;

    public float SizeConstant = 1f;
    public AnimationCurve SizeOverLife = new AnimationCurve();
    public AnimationCurve SizeBySpawnFraction = new AnimationCurve();

    public float OpacityConstant = 1f;
    public AnimationCurve OpacityOverLife = new AnimationCurve();
    public AnimationCurve OpacityBySpawnFraction = new AnimationCurve();
    public Gradient ColorOverLife = new Gradient();

    public bool StreamFromAge;
    public float TextureFrequency = 1f;
    public bool FlipU;
    public bool FlipV;

    /// <summary>
    /// When set, and a parent system exists, each strip gets one extra vertex pair at its live
    /// parent's position.
    /// </summary>
    public bool ConnectToParent;
    /// <summary>Off = connector at full opacity always.</summary>
    public bool SampleParentAlpha;
    public AnimationCurve ParentOpacityOverLife = null;
    /// <summary>null or length 0 = edge-on-to-camera fade OFF.</summary>
    public AnimationCurve FacingOpacity = null;

    public int PerParentTotal = 1;
    public float CountMin = 1f;
    public float CountMax = 1f;
    public float LifetimeMin = 1f;
    public float LifetimeMax = 1f;
    public bool LifetimePerInstance;

    public int VelocityMode;
    public Vector3 AxisLocal = Vector3.up;
    public float ConeAngle;
    public float SpeedMin;
    public float SpeedMax;
    public AnimationCurve SpeedBySpawnFraction = new AnimationCurve();
    public float GravityScale;
    public float Drag;
    public AnimationCurve DragParentAge = null;
    public AnimationCurve DragSpawnFraction = null;

    public float SpawnDelay;
    public float SpawnDuration;
    public bool RateMode;
    public float SpawnRate;
    public float RestartPeriod;

    /// <summary>
    /// RecycleDeadSlots does nothing until at least this many parent slots exist, so small effects
    /// never reuse slots.
    /// </summary>
    private const int k_slotRecycleThreshold = 32;

    /// <summary>
    /// Mirror of one parent particle, identified by its random seed; Dead marks a slot whose
    /// particle was missing from the latest GetParticles result.
    /// </summary>
    private sealed class ParentSlot
    {
        public uint Seed;
        public Vector3 Pos;
        public Vector3 Vel;
        public bool Dead;
        public float Age01 = 1f;
    }
    /// <summary>
    /// Indexed by slot number; slots are never removed from this list, only handed out again
    /// through m_freeSlots.
    /// </summary>
    private readonly List<ParentSlot> m_parents = new List<ParentSlot>();
    private readonly Dictionary<uint, int> m_parentIndex = new Dictionary<uint, int>();
    /// <summary>
    /// Binds each own particle's seed to a parent slot and a spawn fraction; an entry lasts until
    /// that particle disappears.
    /// </summary>
    private readonly Dictionary<uint, SeedInfo> m_vertSlot = new Dictionary<uint, SeedInfo>();
    /// <summary>
    /// CryEditClock frame on which each unbound own seed was first seen, used for the three-frame
    /// wait before binding.
    /// </summary>
    private readonly Dictionary<uint, int> m_seedFirstFrame = new Dictionary<uint, int>();
    private readonly List<uint> m_prune = new List<uint>();
    /// <summary>
    /// Number of own particles bound so far to each slot; this feeds the spawn fraction.
    /// </summary>
    private readonly Dictionary<int, int> m_slotBirthCount = new Dictionary<int, int>();

    private Mesh m_mesh;

    private ParticleSystem.Particle[] m_ownBuf = new ParticleSystem.Particle[0];
    private ParticleSystem.Particle[] m_parentBuf = new ParticleSystem.Particle[0];
    private readonly HashSet<uint> m_liveSeeds = new HashSet<uint>();
    private readonly List<bool> m_seen = new List<bool>();
    private readonly List<int> m_freeSlots = new List<int>();
    private readonly Dictionary<int, int> m_slotRefs = new Dictionary<int, int>();
    private readonly Dictionary<int, int> m_groupIndex = new Dictionary<int, int>();
    private readonly List<List<int>> m_groupLists = new List<List<int>>();
    private readonly List<int> m_groupSlots = new List<int>();
    private readonly AgeComparer m_ageComparer = new AgeComparer();
    private readonly List<Vector3> m_verts = new List<Vector3>();
    private readonly List<Vector2> m_uvs = new List<Vector2>();
    private readonly List<Color32> m_cols = new List<Color32>();
    private readonly List<Vector3> m_norms = new List<Vector3>();
    private readonly List<Vector4> m_tans = new List<Vector4>();
    private readonly List<int> m_tris = new List<int>();

    /// <summary>
    /// Sorts particle indices by age, descending, so each strip runs from oldest to newest and its
    /// last point is the one nearest the connector.
    /// </summary>
    private sealed class AgeComparer : IComparer<int>
    {
        public ParticleSystem.Particle[] Buf;
        public int Compare(int a, int b)
        {
            float ageA = Buf[a].startLifetime - Buf[a].remainingLifetime;
            float ageB = Buf[b].startLifetime - Buf[b].remainingLifetime;
            if (ageA > ageB) return -1;
            if (ageA < ageB) return 1;
            return 0;
        }
    }

    /// <summary>
    /// Fixed per-strip scratch space; BuildStrip caps a strip at 256 points to fit it.
    /// </summary>
    private readonly Vector3[] m_posBuf = new Vector3[256];
    private readonly float[] m_fracBuf = new float[256];
    private readonly float[] m_ageBuf = new float[256];

    private int m_lastFrame = -1;
    /// <summary>
    /// Shared by all instances, so the camera lookup is repeated only when the cached camera is
    /// gone or disabled.
    /// </summary>
    private static Camera s_viewerCamera;

    /// <summary>
    /// True while own particles exist or the parent system, children included, is still alive;
    /// false when this component is inactive.
    /// </summary>
    public bool IsBusy
    {
        get
        {
            if (!isActiveAndEnabled) return false;
            if (OwnPs == null) OwnPs = GetComponent<ParticleSystem>();
            if (OwnPs != null && OwnPs.particleCount > 0) return true;
            if (ParentSystem != null && ParentSystem.IsAlive(true)) return true;
            return false;
        }
    }

    public int InstanceCount => m_parents.Count;
    public int TrackCount => m_parents.Count;

    private struct SeedInfo
    {
        public int Slot;
        public float Fraction;
    }

    /// <summary>
    /// Clears all slot and binding state so that a re-enabled ribbon starts with no stale seeds;
    /// the dynamic mesh is created once and reused.
    /// </summary>
    private void OnEnable()
    {
        if (!Application.isPlaying && !EditInstances.Contains(this)) EditInstances.Add(this);
        m_parents.Clear();
        m_parentIndex.Clear();
        m_freeSlots.Clear();
        m_vertSlot.Clear();
        m_seedFirstFrame.Clear();
        m_slotBirthCount.Clear();
        if (OwnPs == null) OwnPs = GetComponent<ParticleSystem>();
        if (m_mesh == null)
        {
            m_mesh = new Mesh
            {
                hideFlags = HideFlags.HideAndDontSave,
                name = "CryRibbon",
            };
            m_mesh.MarkDynamic();
        }
    }

    private void OnDisable()
    {
        EditInstances.Remove(this);
    }

    public void EditorTick()
    {
        // The `this == null` test catches a destroyed component that is still held in
        // EditInstances.
        if (Application.isPlaying || this == null) return;
        LateUpdate();
    }

    private void OnDestroy()
    {
        if (m_mesh == null) return;
        if (Application.isPlaying) Destroy(m_mesh);
        else DestroyImmediate(m_mesh);
    }

    private void LateUpdate()
    {
        if (RibbonMaterial == null) return;
        int frame = CryEditClock.Frame;
        // Both EditorTick and Unity's LateUpdate can reach this point; the frame stamp keeps slots
        // and birth counts from being advanced twice in one frame.
        if (m_lastFrame == frame) return;
        m_lastFrame = frame;
        if (OwnPs == null) OwnPs = GetComponent<ParticleSystem>();
        if (OwnPs == null) return;
        UpdateParents();
        Camera cam = ResolveViewerCamera();
        if (cam == null) return;
        BuildAndDraw(cam.transform.position);
    }

    // -------------------- parent handshake --------------------

    private void UpdateParents()
    {
        if (ParentSystem == null) return;

        // The buffer grows to the parent's maxParticles and never shrinks, so GetParticles can
        // return every live particle.
        int maxN = ParentSystem.main.maxParticles;
        if (m_parentBuf.Length < maxN) m_parentBuf = new ParticleSystem.Particle[maxN];
        int pn = ParentSystem.GetParticles(m_parentBuf);

        // Recycling runs before this frame's matching, so a freed slot can be reused by a parent
        // particle that appears in this same pass.
        RecycleDeadSlots();

        m_seen.Clear();
        // One flag per existing slot; slots created in the loop below append their own flag.
        for (int i = 0; i < m_parents.Count; i++) m_seen.Add(false);

        for (int k = 0; k < pn; k++)
        {
            uint seed = m_parentBuf[k].randomSeed;
            int slot;
            if (!m_parentIndex.TryGetValue(seed, out slot))
            {
                // Free slots are reused from the end of the list. The slot keeps its old Pos and
                // Vel until the assignments below overwrite them.
                if (m_freeSlots.Count > 0)
                {
                    slot = m_freeSlots[m_freeSlots.Count - 1];
                    m_freeSlots.RemoveAt(m_freeSlots.Count - 1);
                    m_parents[slot].Seed = seed;
                }
                else
                {
                    ParentSlot fresh = new ParentSlot();
                    fresh.Seed = seed;
                    slot = m_parents.Count;
                    m_parents.Add(fresh);
                    m_seen.Add(false);
                }
                m_parentIndex[seed] = slot;
            }

            ParentSlot ps = m_parents[slot];
            ps.Pos = ToWorldPoint(ParentSystem, m_parentBuf[k].position);
            ps.Vel = ToWorldVector(ParentSystem, m_parentBuf[k].velocity);
            float startLife = m_parentBuf[k].startLifetime;
            float age = startLife - m_parentBuf[k].remainingLifetime;
            // Normalised age from 0 to 1; a zero start lifetime counts as fully aged (1).
            ps.Age01 = startLife > 1e-6f ? Mathf.Clamp01(age / startLife) : 1f;
            ps.Dead = false;
            m_seen[slot] = true;
        }

        // Any slot not matched this frame is marked dead. It stays in the list and keeps its last
        // position.
        for (int i = 0; i < m_parents.Count; i++)
            if (!m_seen[i]) m_parents[i].Dead = true;
    }

    /// <summary>
    /// Frees dead slots that no own particle still references. The index check skips a slot whose
    /// seed entry now points at a different slot.
    /// </summary>
    private void RecycleDeadSlots()
    {
        if (m_parents.Count < k_slotRecycleThreshold) return;

        m_slotRefs.Clear();
        foreach (KeyValuePair<uint, SeedInfo> kv in m_vertSlot)
            m_slotRefs[kv.Value.Slot] = 1;

        for (int i = 0; i < m_parents.Count; i++)
        {
            ParentSlot ps = m_parents[i];
            if (!ps.Dead) continue;
            if (m_slotRefs.ContainsKey(i)) continue;

            int indexed;
            if (!m_parentIndex.TryGetValue(ps.Seed, out indexed) || indexed != i) continue;

            m_parentIndex.Remove(ps.Seed);
            m_slotBirthCount.Remove(i);
            m_freeSlots.Add(i);
        }
    }

    /// <summary>
    /// Out-of-range slots read as fully aged (1).
    /// </summary>
    private float ParentAge01(int slot)
    {
        if (slot < 0 || slot >= m_parents.Count) return 1f;
        return m_parents[slot].Age01;
    }

    // -------------------- assembly + draw --------------------

    private void BuildAndDraw(Vector3 camPos)
    {
        m_verts.Clear(); m_uvs.Clear(); m_cols.Clear(); m_norms.Clear(); m_tans.Clear(); m_tris.Clear();

        int maxN = OwnPs.main.maxParticles;
        if (m_ownBuf.Length < maxN) m_ownBuf = new ParticleSystem.Particle[maxN];
        int n = OwnPs.GetParticles(m_ownBuf);

        bool haveParents = m_parents.Count > 0;
        int frame = CryEditClock.Frame;
        for (int i = 0; i < n; i++)
        {
            uint seed = m_ownBuf[i].randomSeed;
            // Particles that are already bound keep their slot and fraction for life.
            if (m_vertSlot.ContainsKey(seed)) continue;

            if (!m_seedFirstFrame.ContainsKey(seed)) m_seedFirstFrame[seed] = frame;

            Vector3 ownVelW = ToWorldVector(OwnPs, m_ownBuf[i].velocity);
            bool drifting = ownVelW.sqrMagnitude > 1e-8f;
            bool aged = (frame - m_seedFirstFrame[seed]) >= 3;
            // While parents exist, a freshly seen particle that is not moving is left unbound
            // until three frames after it was first seen, and is not drawn until then.
            if (!drifting && !aged && haveParents) continue;

            SeedInfo info = new SeedInfo { Slot = 0, Fraction = 0f };
            if (haveParents)
            {
                // Tracks the nearest and second-nearest live parent by squared distance.
                int bestSlot = 0; float bestSq = float.MaxValue; float secondSq = float.MaxValue;
                Vector3 pos = ToWorldPoint(OwnPs, m_ownBuf[i].position);
                for (int s = 0; s < m_parents.Count; s++)
                {
                    if (m_parents[s].Dead) continue;
                    float sq = (pos - m_parents[s].Pos).sqrMagnitude;
                    if (sq < bestSq) { secondSq = bestSq; bestSq = sq; bestSlot = s; }
                    else if (sq < secondSq) { secondSq = sq; }
                }
                // Requires the nearest parent to be at most half as far as the runner-up (a
                // squared ratio of 0.25). For example, squared distances 1 and 4 pass, while 1 and
                // 3 do not. With a single live parent, secondSq stays at MaxValue, so the test
                // passes.
                bool unambiguous = secondSq > 1e-12f && bestSq <= secondSq * 0.25f;
                // In the ambiguous case, a moving particle takes the live parent whose velocity
                // direction best matches its own. A still particle stays unbound and is retried
                // next frame.
                if (!unambiguous && drifting)
                {
                    float bestDot = -2f;
                    Vector3 ownDir = ownVelW.normalized;
                    for (int s = 0; s < m_parents.Count; s++)
                    {
                        if (m_parents[s].Dead) continue;
                        Vector3 pv = m_parents[s].Vel;
                        if (pv.sqrMagnitude < 1e-8f) continue;
                        float dot = Vector3.Dot(ownDir, pv.normalized);
                        if (dot > bestDot) { bestDot = dot; bestSlot = s; }
                    }
                    unambiguous = true;
                }
                if (!unambiguous) continue;
                info.Slot = bestSlot;
            }

            // Spawn fraction is k / (max(2, PerParentTotal) - 1), clamped. With PerParentTotal 5,
            // the first five births on a slot get 0, 0.25, 0.5, 0.75 and 1, and later births stay
            // at 1.
            int k; m_slotBirthCount.TryGetValue(info.Slot, out k);
            int perParent = Mathf.Max(2, PerParentTotal);
            info.Fraction = Mathf.Clamp01((float)k / (perParent - 1));
            m_slotBirthCount[info.Slot] = k + 1;

            m_vertSlot[seed] = info;
        }

        // Drops bindings and first-seen frames for seeds that are no longer live, so the
        // dictionaries track only current particles.
        m_liveSeeds.Clear();
        for (int i = 0; i < n; i++) m_liveSeeds.Add(m_ownBuf[i].randomSeed);
        m_prune.Clear();
        foreach (KeyValuePair<uint, SeedInfo> kv in m_vertSlot)
            if (!m_liveSeeds.Contains(kv.Key)) m_prune.Add(kv.Key);
        for (int i = 0; i < m_prune.Count; i++)
        {
            m_vertSlot.Remove(m_prune[i]);
            m_seedFirstFrame.Remove(m_prune[i]);
        }

        // Groups bound particle indices by slot. The inner lists are kept between frames and
        // cleared when reused, so the group count only ever grows.
        m_groupIndex.Clear();
        m_groupSlots.Clear();
        for (int i = 0; i < n; i++)
        {
            SeedInfo info;
            if (!m_vertSlot.TryGetValue(m_ownBuf[i].randomSeed, out info)) continue;

            int g;
            if (!m_groupIndex.TryGetValue(info.Slot, out g))
            {
                g = m_groupSlots.Count;
                if (g == m_groupLists.Count) m_groupLists.Add(new List<int>());
                else m_groupLists[g].Clear();
                m_groupIndex[info.Slot] = g;
                m_groupSlots.Add(info.Slot);
            }
            m_groupLists[g].Add(i);
        }

        m_ageComparer.Buf = m_ownBuf;
        for (int g = 0; g < m_groupSlots.Count; g++)
        {
            List<int> order = m_groupLists[g];
            order.Sort(m_ageComparer);
            BuildStrip(order, m_groupSlots[g], camPos);
            // No further strips are built once 500 vertices exist; the check comes after a whole
            // strip, so the total can exceed 500.
            if (m_verts.Count >= 500) break;
        }

        // The mesh is cleared before the early return, so a frame with nothing to draw leaves no
        // stale geometry.
        m_mesh.Clear();
        // Four vertices are the least that form one quad segment.
        if (m_verts.Count < 4) return;

        m_mesh.SetVertices(m_verts);
        m_mesh.SetUVs(0, m_uvs);
        m_mesh.SetColors(m_cols);
        m_mesh.SetNormals(m_norms);
        m_mesh.SetTangents(m_tans);
        m_mesh.SetTriangles(m_tris, 0);
        m_mesh.RecalculateBounds();

        // Vertices are already in world space, hence the identity matrix. A null camera draws for
        // every camera, and both shadow flags are off.
        Graphics.DrawMesh(m_mesh, Matrix4x4.identity, RibbonMaterial, gameObject.layer, null, 0, null, false, false);
    }

    private void BuildStrip(List<int> order, int slot, Vector3 camPos)
    {
        int count = order.Count;
        bool connector = ConnectToParent && ParentSystem != null &&
                         slot >= 0 && slot < m_parents.Count && !m_parents[slot].Dead;
        // A strip needs at least two points, and the parent anchor counts as one.
        if (count + (connector ? 1 : 0) < 2) return;

        // Keeps only the first 256 sorted entries, which are the oldest particles.
        if (count > m_posBuf.Length)
        {
            count = m_posBuf.Length;
        }

        int baseIndex = m_verts.Count;

        for (int i = 0; i < count; i++)
        {
            int idx = order[i];
            m_posBuf[i] = ToWorldPoint(OwnPs, m_ownBuf[idx].position);
            float sf = 0f;
            SeedInfo seedInfo;
            if (m_vertSlot.TryGetValue(m_ownBuf[idx].randomSeed, out seedInfo)) sf = seedInfo.Fraction;
            m_fracBuf[i] = sf;
            float startLife = m_ownBuf[idx].startLifetime;
            float age = startLife - m_ownBuf[idx].remainingLifetime;
            m_ageBuf[i] = startLife > 1e-6f ? Mathf.Clamp01(age / startLife) : 1f;
        }

        // Initial values serve as fallbacks; `prev*` ends up holding the last point's values,
        // which the connector reuses.
        bool fadeFacing = FacingOpacity != null && FacingOpacity.length > 0;
        Vector3 lastRight = Vector3.right;
        float prevRibbonWidth = 0f;
        Color32 prevColor = new Color32(255, 255, 255, 0);
        float prevV = 0f;
        Vector3 prevNormal = Vector3.forward;

        for (int i = 0; i < count; i++)
        {
            float ageOverLife = m_ageBuf[i];

            // Central difference of the neighbouring points gives the local direction; the ends
            // fall back to a one-sided difference.
            Vector3 chord = m_posBuf[Mathf.Min(i + 1, count - 1)] - m_posBuf[Mathf.Max(i - 1, 0)];

            Vector3 toCam = m_posBuf[i] - camPos;
            // The cross product of the strip direction and the view ray is perpendicular to both,
            // so the strip faces the camera. When they are parallel, the previous point's side
            // vector is reused.
            Vector3 right = Vector3.Cross(chord, toCam);
            if (right.sqrMagnitude < 1e-12f) right = lastRight;
            else right.Normalize();
            lastRight = right;

            float width = SizeOverLife != null && SizeOverLife.length > 0 ? SizeOverLife.Evaluate(ageOverLife) : SizeConstant;
            if (SizeBySpawnFraction != null && SizeBySpawnFraction.length > 0)
                width *= SizeBySpawnFraction.Evaluate(m_fracBuf[i]);
            // Width is a half-width, because the vertices go out by ±right times it.
            float ribbonWidth = Mathf.Max(width, 0f);

            float alpha = OpacityOverLife != null && OpacityOverLife.length > 0 ? OpacityOverLife.Evaluate(ageOverLife) : OpacityConstant;
            if (OpacityBySpawnFraction != null && OpacityBySpawnFraction.length > 0)
                alpha *= OpacityBySpawnFraction.Evaluate(m_fracBuf[i]);
            if (SampleParentAlpha)
                alpha *= EvaluateParentAlpha(ParentAge01(slot));

            if (fadeFacing)
            {
                float chordLength = chord.magnitude;
                if (chordLength > 1e-6f)
                {
                    // cosTheta approaches 1 when the strip runs along the view ray, so
                    // FacingOpacity is sampled with edge-on views at 1.
                    float cosTheta = Mathf.Clamp01(Mathf.Abs(Vector3.Dot(chord / chordLength, toCam.normalized)));
                    alpha *= FacingOpacity.Evaluate(cosTheta);
                }
            }

            Color ribbonRGBA = ColorOverLife != null ? ColorOverLife.Evaluate(ageOverLife) : Color.white;
            // Fades the last 15% of life: age 0.85 keeps full alpha, 0.925 gives smoothstep 0.5
            // and so halves it, and 1.0 gives zero.
            alpha *= 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((ageOverLife - 0.85f) / 0.15f));
            ribbonRGBA.a = Mathf.Clamp01(alpha);
            Color32 ribbonColor = ribbonRGBA;

            // Wraps 1 - value × TextureFrequency into the 0–1 range. For example, fraction 0.75
            // with frequency 2 gives -0.5, which wraps to 0.5.
            float v = (1f - ((StreamFromAge ? ageOverLife : m_fracBuf[i]) * TextureFrequency));
            v -= Mathf.Floor(v);
            if (FlipV) v = 1f - v;
            float u0 = FlipU ? 1f : 0f, u1 = FlipU ? 0f : 1f;
            Vector3 normal = -toCam.normalized;
            Vector4 tangent = new Vector4(right.x, right.y, right.z, -1f);

            m_verts.Add(m_posBuf[i] - right * ribbonWidth);
            m_uvs.Add(new Vector2(u0, v));
            m_cols.Add(ribbonColor);
            m_norms.Add(normal);
            m_tans.Add(tangent);

            m_verts.Add(m_posBuf[i] + right * ribbonWidth);
            m_uvs.Add(new Vector2(u1, v));
            m_cols.Add(ribbonColor);
            m_norms.Add(normal);
            m_tans.Add(tangent);

            prevRibbonWidth = ribbonWidth;
            prevColor = ribbonColor;
            prevV = v;
            prevNormal = normal;
        }

        int segs = count - 1;

        // The anchor pair copies the last point's half-width, colour, V and side vector, so the
        // final segment reaches the parent without changing style.
        if (connector)
        {
            Vector3 anchor = m_parents[slot].Pos;
            Vector3 anchorNormal = anchor - camPos;
            if (anchorNormal.sqrMagnitude < 1e-12f) anchorNormal = prevNormal;
            else anchorNormal = -anchorNormal.normalized;
            Vector4 anchorTangent = new Vector4(lastRight.x, lastRight.y, lastRight.z, -1f);
            float cv = prevV;

            float ca0 = FlipU ? 1f : 0f, ca1 = FlipU ? 0f : 1f;
            m_verts.Add(anchor - lastRight * prevRibbonWidth);
            m_uvs.Add(new Vector2(ca0, cv));
            m_cols.Add(prevColor);
            m_norms.Add(anchorNormal);
            m_tans.Add(anchorTangent);

            m_verts.Add(anchor + lastRight * prevRibbonWidth);
            m_uvs.Add(new Vector2(ca1, cv));
            m_cols.Add(prevColor);
            m_norms.Add(anchorNormal);
            m_tans.Add(anchorTangent);

            segs = count;
        }

        // Each segment adds its two triangles in both windings, so the strip is visible from
        // either side without relying on material culling.
        for (int i = 0; i < segs; i++)
        {
            int a = baseIndex + i * 2;

            m_tris.Add(a);     m_tris.Add(a + 2); m_tris.Add(a + 1);
            m_tris.Add(a + 1); m_tris.Add(a + 2); m_tris.Add(a + 3);

            m_tris.Add(a);     m_tris.Add(a + 1); m_tris.Add(a + 2);
            m_tris.Add(a + 1); m_tris.Add(a + 3); m_tris.Add(a + 2);
        }
    }

    /// <summary>
    /// An empty or missing curve leaves the alpha unchanged (1); the result is clamped to 0–1.
    /// </summary>
    private float EvaluateParentAlpha(float parentAge01)
    {
        if (ParentOpacityOverLife == null || ParentOpacityOverLife.length == 0) return 1f;
        return Mathf.Clamp01(ParentOpacityOverLife.Evaluate(Mathf.Clamp01(parentAge01)));
    }

    /// <summary>
    /// Any simulation space other than World is converted through the system's own transform.
    /// </summary>
    private static Vector3 ToWorldPoint(ParticleSystem ps, Vector3 p)
        => ps.main.simulationSpace != ParticleSystemSimulationSpace.World
            ? ps.transform.TransformPoint(p) : p;
    private static Vector3 ToWorldVector(ParticleSystem ps, Vector3 v)
        => ps.main.simulationSpace != ParticleSystemSimulationSpace.World
            ? ps.transform.TransformVector(v) : v;

    private static Camera ResolveViewerCamera()
    {
        if (s_viewerCamera != null && s_viewerCamera.isActiveAndEnabled) return s_viewerCamera;

        s_viewerCamera = Camera.main;
        if (s_viewerCamera != null && s_viewerCamera.isActiveAndEnabled) return s_viewerCamera;

        s_viewerCamera = Camera.current;
        if (s_viewerCamera != null && s_viewerCamera.isActiveAndEnabled) return s_viewerCamera;

        // The last fallback takes the first camera in Camera.allCameras without checking whether
        // it is enabled, or null when there is none.
        Camera[] all = Camera.allCameras;
        s_viewerCamera = all != null && all.Length > 0 ? all[0] : null;
        return s_viewerCamera;
    }
}
