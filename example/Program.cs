/*
 * Main builds the scene, writes one report line per component and prints them. Top-level objects
 * made by New stay inactive until every field is set, then all are activated at once. The
 * play-mode part steps StandInLoop 200 times at 0.02 s, or 4 s. It emits trail and spark particles
 * by hand on the way and samples each component at fixed frames or as running minima and maxima. A
 * second, edit-mode scene then runs only through StandInLoop.EditorUpdate so that CryEditPreview
 * drives a coordinator and a ribbon. The report is printed last.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

// The host's part of Unity: builds one scene from the real components (fields set on inactive
// objects, then activated, as Unity's loader does), emits particles with SetParticles as the engine
// would, runs the stand-in's loop for four seconds, then a few editor updates in edit mode, and
// prints what each component did.
static class Program
{
    /// <summary>
    /// Every top-level object made by New, in creation order. Main activates each of them in one
    /// pass, so no component wakes before all the scene's fields are set.
    /// </summary>
    static readonly List<GameObject> roots = new List<GameObject>();

    /// <summary>
    /// Only root objects are deactivated and recorded. A child takes its root's inactive state
    /// through the hierarchy. The position is set after parenting, so it is a world position: the
    /// hinge graphic gets the hinge's own position.
    /// </summary>
    static GameObject New(string name, Vector3 position, GameObject parent = null)
    {
        var go = new GameObject(name);
        if (parent == null)
        {
            go.SetActive(false);
            roots.Add(go);
        }
        else go.transform.parent = parent.transform;
        go.transform.position = position;
        return go;
    }

    // The engine's emission: adds newborn particles to a system.
    static void Emit(ParticleSystem ps, uint seed, Vector3 position, Vector3 velocity, float life)
    {
        // The array has one slot more than the live particles. GetParticles fills the front and
        // returns how many it copied, and the newborn goes at index n. SetParticles with n + 1
        // then replaces the whole set, so the existing particles are kept. For example, the second
        // bullet finds one particle, uses an array of 2 and writes the new one at index 1.
        var all = new ParticleSystem.Particle[ps.particleCount + 1];
        int n = ps.GetParticles(all);
        all[n] = new ParticleSystem.Particle
        {
            randomSeed = seed,
            position = position,
            velocity = velocity,
            startLifetime = life,
            remainingLifetime = life,
            startSize = 0.01f,
            startColor = new Color32(255, 220, 150, 255),
        };
        ps.SetParticles(all, n + 1);
    }

    static ParticleSystem.Particle[] Read(ParticleSystem ps)
    {
        // This returns a copy sized to the current count. Edits to it do not reach the system
        // unless they go back through SetParticles.
        var buffer = new ParticleSystem.Particle[ps.particleCount];
        ps.GetParticles(buffer);
        return buffer;
    }

    static void Main()
    {
        // Uses the invariant culture so the vectors and F2 numbers in the report use a '.' decimal
        // point on any machine.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        StandInLoop.Reset();
        // A fixed seed makes the random values repeat from run to run, such as the flicker range,
        // the clink pitch and the spin.
        Random.InitState(7);
        var camera = New("Main Camera", new Vector3(0f, 1f, -10f)).AddComponent<Camera>();
        // Unity's Camera.main looks up the camera through this tag.
        camera.gameObject.tag = "MainCamera";

        var decal = New("Scorch decal", new Vector3(0f, 0f, 3f)).AddComponent<DecalLayFlat>();
        decal.transform.rotation = Quaternion.Euler(30f, 45f, 10f);

        var hinge = New("Hinge", new Vector3(-4f, 2f, 0f)).AddComponent<CustomWaggleJoint>();
        hinge.waggleAxis = Vector3.right;
        hinge.rotationAxis = Vector3.forward;
        hinge.hingeGraphic = New("Hinge graphic", hinge.transform.position, hinge.gameObject).transform;

        var lace = New("Gun stock lace", new Vector3(4f, 1f, 0f)).AddComponent<GunStockLace>();
        // Mask 1 selects only layer 0, the layer the gun stock is on by default.
        lace.collisionMask = 1;
        // The box spans x 4.7 to 5.0. After the lace is shoved 0.5 m to x 4.5, the box's near face
        // is 0.2 m ahead of it.
        var stock = New("Gun stock", new Vector3(4.85f, 0.75f, 0f)).AddComponent<BoxCollider>();
        stock.size = new Vector3(0.3f, 1f, 4f);

        var blast = New("Explosion light", new Vector3(0f, 1f, 2f)).AddComponent<ExplosionLightFade>();
        blast.gameObject.AddComponent<Light>();
        blast.BaseIntensity = 8f;
        blast.Delay = 0.2f;
        // With flat tangents, this curve eases from 1 down to 0 over the light's life.
        blast.IntensityOverLife = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
        blast.FlickerMin = 0.8f;
        blast.FlickerMax = 1.2f;

        var fire = New("Fire light", new Vector3(-2f, 0.5f, 2f)).AddComponent<FireLightFlicker>();
        fire.gameObject.AddComponent<Light>();
        fire.BaseIntensity = 2f;
        fire.FlickerMin = 0.6f;
        fire.FlickerMax = 1.4f;
        fire.FlickerSpeed = 3f;

        var casing = New("Shell casing", new Vector3(1f, 0f, 0f));
        // The clips last 22050 / 44100 = 0.5 s and 33075 / 44100 = 0.75 s.
        casing.AddComponent<PlayRandomSoundOnSpawn>().spawnSounds = new[]
        {
            AudioClip.Create("clink-1", 22050, 1, 44100, false),
            AudioClip.Create("clink-2", 33075, 1, 44100, false),
        };
        casing.AddComponent<Rigidbody>();
        casing.AddComponent<RandomSpinOnSpawn>();

        var dollar = New("Hunt dollar", new Vector3(2f, 0f, 0f));
        dollar.AddComponent<HuntDollarSR>();
        New("Dollar mesh", dollar.transform.position, dollar).AddComponent<BoxCollider>();

        // A pooled tracer: two bullets shaped by the coordinator, a ribbon trail behind them.
        var tracer = New("Tracer", Vector3.zero);
        var bulletsGo = New("Bullets", Vector3.zero, tracer);
        var bullets = bulletsGo.AddComponent<ParticleSystem>();
        var main = bullets.main;
        main.loop = false;
        main.duration = 1f;
        var shaping = bulletsGo.AddComponent<ParticleAffectorCoordinator>();
        // Spreads the compass sweep over two newborns, one per bullet emitted below.
        shaping.SpawnCountHint = 2;
        shaping.CompassEntries = new[]
        {
            new ParticleAffectorCoordinator.CompassEntry { PolarBaseDeg = -60f, PolarCurve = "0,0;1,1", SpeedMin = 4f, SpeedMax = 4f },
        };
        shaping.HasUniformAccel = true;
        shaping.UniformAccel = new Vector3(0f, -9.81f, 0f);
        shaping.HasPixelClamp = true;
        shaping.PixelSizeMin = 4f;
        // The camera is about 10 m from the bullets, well inside 30 m, so the renderer stays
        // shown.
        shaping.MaxCameraDistance = 30f;
        bulletsGo.AddComponent<StopDisableWhenDone>().ParkDelay = 1f;
        // Both bullets are emitted while the tracer is still inactive, so the coordinator sees
        // them as newborns on the first step.
        Emit(bullets, 1, Vector3.zero, Vector3.zero, 1.2f);
        Emit(bullets, 2, Vector3.zero, Vector3.zero, 1.2f);

        var trailGo = New("Trail", Vector3.zero, tracer);
        var trail = trailGo.AddComponent<ParticleSystem>();
        main = trail.main;
        main.loop = false;
        main.duration = 1f;
        var ribbon = trailGo.AddComponent<CryRibbon>();
        // The ribbon follows the bullets. Its own particles are the trail points that the loop
        // emits at each bullet's position.
        ribbon.ParentSystem = bullets;
        ribbon.RibbonMaterial = new Material();
        ribbon.SizeConstant = 0.05f;
        ribbon.ConnectToParent = true;
        trailGo.AddComponent<StopDisableWhenDone>().ParkDelay = 1f;

        // Sparks: played on enable, emitting for Delay + Duration.
        var sparksGo = New("Sparks", new Vector3(0f, 0.5f, 1f));
        var sparks = sparksGo.AddComponent<ParticleSystem>();
        sparksGo.AddComponent<PlayOnEnable>();
        var burst = sparksGo.AddComponent<SpawnDurationRuntime>();
        burst.Delay = 0.2f;
        burst.Duration = 0.8f;

        // Activation in creation order runs the components' enable-time work, such as starting the
        // sparks through PlayOnEnable.
        foreach (GameObject root in roots) root.SetActive(true);

        // Index 0 is never filled. Jobs are numbered 1 to 17 so that each line's index is its
        // report number.
        var line = new string[18];
        line[1] = $"DecalLayFlat: rotation (30, 45, 10) laid flat to {decal.transform.rotation.eulerAngles}, yaw kept";
        line[9] = $"PlayOnEnable: sparks playing after enable = {sparks.isPlaying}";
        // Read right after activation and before any step, so it shows what enabling alone set.
        string depth = camera.depthTextureMode.ToString();
        float laceBack = 0f, laceForward = 0f, fireMin = float.MaxValue, fireMax = 0f, sparksStopped = 0f, parkedAt = 0f;
        int sparksLeft = 0;
        // 200 frames of 0.02 s each. Time after frame k is 0.02 k s, so frame 5 is 0.1 s, frame 30
        // is 0.6 s and frame 140 is 2.8 s.
        for (int frame = 1; frame <= 200; frame++)
        {
            // Moves the lace 0.05 m per frame for the first 10 frames, 0.5 m in all.
            if (frame <= 10) lace.transform.position += new Vector3(0.05f, 0f, 0f);
            // On every fifth frame before 50, that is frames 5 to 45, each live bullet drops a
            // half-second trail point. The seed 100 + 10 frame + bullet seed differs for each
            // pair: frame 5 gives 151 and 152.
            if (frame % 5 == 0 && frame < 50)
            {
                foreach (var b in Read(bullets)) Emit(trail, (uint)(100 + frame * 10 + b.randomSeed), b.position, Vector3.zero, 0.5f);
            }
            // While the sparks play, one spark rises from the emitter every fifth frame.
            if (frame % 5 == 0 && sparks.isPlaying) Emit(sparks, (uint)(1000 + frame), sparksGo.transform.position, Vector3.up, 2f);
            StandInLoop.Step(0.02f);

            if (frame == 1)
            {
                // Sampled after the first step, when the spawn shaping has just acted on the two
                // bullets.
                var p = Read(bullets);
                line[12] = $"ParticleAffectorCoordinator spawn: compass over SpawnCountHint 2 gave the newborn bullets {p[0].velocity} and {p[1].velocity} (4 m/s up and 30 deg up, less a frame of gravity)";
                line[14] = $"ParticleAffectorCoordinator view: bullet size 0.010 clamped to {p[0].startSize:F4} (4 px at 10 m), renderer shown within 30 m = {bulletsGo.GetComponent<ParticleSystemRenderer>().enabled}";
            }
            if (frame == 5) line[4] = $"ExplosionLightFade: intensity {blast.Light.intensity:F2} during the 0.2 s delay";
            if (frame == 25) line[13] = $"ParticleAffectorCoordinator forces: after 0.5 s under UniformAccel (0, -9.81, 0) the first bullet moves at {Read(bullets)[0].velocity}";
            if (frame == 30)
            {
                line[4] += $", {blast.Light.intensity:F2} at 0.6 s";
                // Takes the first mesh drawn this frame, which in this scene is the ribbon's. Each
                // triangle uses three indices.
                Mesh mesh = StandInLoop.Drawn[0].Mesh;
                line[15] = $"CryRibbon: at 0.6 s drew {mesh.vertices.Length} vertices, {mesh.triangles.Length / 3} triangles: a camera-facing strip behind each bullet, joined to it";
            }
            if (frame == 140) line[8] = $"HuntDollarSR: at 2.8 s still '{dollar.name}'";
            // The lace's local down in world space. A negative x means it leans back against the
            // +x shove. The largest angle from straight down is kept separately for each side.
            Vector3 hang = lace.transform.rotation * Vector3.down;
            if (hang.x < 0f) laceBack = Mathf.Max(laceBack, Vector3.Angle(Vector3.down, hang));
            else laceForward = Mathf.Max(laceForward, Vector3.Angle(Vector3.down, hang));
            fireMin = Mathf.Min(fireMin, fire.Light.intensity);
            fireMax = Mathf.Max(fireMax, fire.Light.intensity);
            // Time.time is above 0 after any step, so 0 can mark "not yet seen". Only the first
            // frame the sparks stop, and the count then, are recorded.
            if (sparksStopped == 0f && !sparks.isPlaying)
            {
                sparksStopped = Time.time;
                sparksLeft = sparks.particleCount;
            }
            // The same 0 sentinel records when StopDisableWhenDone first deactivates the tracer
            // root.
            if (parkedAt == 0f && !tracer.activeSelf) parkedAt = Time.time;
        }

        line[2] = $"CustomWaggleJoint: gravity swung the particle to the 45 deg limit; the hinge graphic looks at it, forward {hinge.hingeGraphic.forward}";
        line[3] = $"GunStockLace: shoved 0.5 m along +x, it trailed back {laceBack:F1} deg (limit 45), then swung forward at most {laceForward:F1} deg, sliding off the gun stock's face 0.2 m ahead";
        line[4] += $", then light and component off (enabled {blast.Light.enabled}/{blast.enabled})";
        line[5] = $"FireLightFlicker: intensity flickered between {fireMin:F2} and {fireMax:F2} (base 2 x 0.6..1.4)";
        var source = casing.GetComponent<AudioSource>();
        line[6] = $"PlayRandomSoundOnSpawn: added a 3D AudioSource (spatialBlend {source.spatialBlend}, volume {source.volume}) and played a clink at pitch {source.pitch:F2}";
        var body = casing.GetComponent<Rigidbody>();
        line[7] = $"RandomSpinOnSpawn: random rotation {casing.transform.rotation.eulerAngles}, torque impulse gave angular velocity {body.angularVelocity}";
        line[8] += $", after 3 s it and its collider child are '{dollar.name}', '{dollar.transform.GetComponentsInChildren<BoxCollider>()[0].gameObject.name}'";
        line[10] = $"SpawnDurationRuntime: sparks stopped emitting at {sparksStopped:F2} s (Delay 0.2 + Duration 0.8), {sparksLeft} sparks live on";
        line[11] = $"StopDisableWhenDone: camera depth texture {depth}; the finished tracer root was parked (active {tracer.activeSelf}) at {parkedAt:F2} s";
        // Taken before Reset so it reflects the play-mode clock.
        int playFrame = CryEditClock.Frame;

        // Edit mode: the editor previews a coordinator and a ribbon.
        StandInLoop.Reset(false);
        var sceneCamera = New("Scene camera", new Vector3(0f, 1f, -10f));
        sceneCamera.tag = "MainCamera";
        sceneCamera.AddComponent<Camera>();
        sceneCamera.SetActive(true);
        var previewGo = New("Preview", Vector3.zero);
        var preview = previewGo.AddComponent<ParticleSystem>();
        var drift = previewGo.AddComponent<ParticleAffectorCoordinator>();
        drift.HasUniformAccel = true;
        drift.UniformAccel = new Vector3(0f, 2f, 0f);
        previewGo.AddComponent<CryRibbon>().RibbonMaterial = new Material();
        // Two particles moving right at 1 m/s for 5 s. The coordinator's upward 2 m/s² turns them
        // during the updates.
        Emit(preview, 1, Vector3.zero, Vector3.right, 5f);
        Emit(preview, 2, Vector3.right, Vector3.right, 5f);
        previewGo.SetActive(true);
        int drawn = 0;
        // Five editor updates of 1/60 s each, summing how many meshes each update drew.
        for (int i = 0; i < 5; i++)
        {
            StandInLoop.EditorUpdate(1.0 / 60.0);
            drawn += StandInLoop.Drawn.Count;
        }
        int editFrame = CryEditClock.Frame;
        float editDt = CryEditClock.Dt;
        // A 1 ms editor step taken after the frame and dt are saved. The report compares the
        // clock's frame before and after it.
        StandInLoop.EditorUpdate(0.001);
        line[16] = $"Edit-mode preview: 5 editor updates turned the coordinator's particle to {Read(preview)[0].velocity} and drew the ribbon {drawn} times";
        line[17] = $"CryEditClock: frame {playFrame} from Time in play mode; in edit mode frame {editFrame} at dt {editDt:F4}, a 1 ms step ignored (frame {CryEditClock.Frame})";

        // {job,2} right-aligns the number in two columns so the single digits line up with 10 to
        // 17.
        for (int job = 1; job < line.Length; job++) System.Console.WriteLine($"{job,2}. {line[job]}");
    }
}
