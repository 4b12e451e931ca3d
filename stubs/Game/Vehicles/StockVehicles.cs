// Stand-in for the game's stock vehicle prefabs (the art is not available here): blank placeholder cars built from boxes, one per vehicle code.
using System.Collections.Generic;
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Vehicles.AI;
using Il2CppScheduleOne.Vehicles.Sound;
using UnityEngine;

namespace Il2CppScheduleOne.Vehicles;

/// Builds each stock car as the mod measures it: a closed body shell (paint, a "window_opaque" glass
/// band from the belt to the roof, trims), a lid at belt height on the lidded models, seats, four
/// wheels with colliders and rim/tyre models, lamps, the interaction box and the usual named points.
/// Root at ground level, +z forward, +x right.
internal static class StockVehicles
{
    internal sealed class Spec
    {
        public string Code, Name;
        public float Price, Length, HalfWidth, Underside, Belt, Roof, CabinRear, CabinFront;
        public float WindshieldRun, RearRun, WheelRadius, FrontAxle, RearAxle, Mass, TopSpeed, Torque;
        public bool Lidded, RearIndicators, AllWheelDrive;
        public Vector3[] Seats;   // seat points; the first is the driver's
    }

    static Vector3[] Rows(params float[] rowZ)
    {
        var l = new List<Vector3>();
        foreach (float z in rowZ) { l.Add(new Vector3(-0.37f, 0f, z)); l.Add(new Vector3(0.37f, 0f, z)); }
        return l.ToArray();
    }

    internal static readonly Spec[] Specs =
    {
        new() { Code = "shitbox", Name = "Shitbox", Price = 12800f, Length = 3.9f, HalfWidth = 0.85f, Underside = 0.3f, Belt = 1.0f, Roof = 1.75f,
                CabinRear = -1.45f, CabinFront = 0.6f, WindshieldRun = 0.35f, RearRun = 0.25f, WheelRadius = 0.3f, FrontAxle = 1.25f, RearAxle = -1.3f,
                Mass = 950f, TopSpeed = 110f, Torque = 180f, Lidded = true, Seats = Rows(-0.1f, -0.9f) },
        new() { Code = "shitbox_police", Name = "Police Shitbox", Price = 0f, Length = 3.9f, HalfWidth = 0.85f, Underside = 0.3f, Belt = 1.0f, Roof = 1.75f,
                CabinRear = -1.45f, CabinFront = 0.6f, WindshieldRun = 0.35f, RearRun = 0.25f, WheelRadius = 0.3f, FrontAxle = 1.25f, RearAxle = -1.3f,
                Mass = 980f, TopSpeed = 130f, Torque = 220f, Lidded = true, Seats = Rows(-0.1f, -0.9f) },
        new() { Code = "cheetah", Name = "Cheetah", Price = 48000f, Length = 4.3f, HalfWidth = 0.95f, Underside = 0.22f, Belt = 0.95f, Roof = 1.6f,
                CabinRear = -0.9f, CabinFront = 0.7f, WindshieldRun = 0.45f, RearRun = 0.35f, WheelRadius = 0.33f, FrontAxle = 1.4f, RearAxle = -1.35f,
                Mass = 1250f, TopSpeed = 190f, Torque = 420f, Lidded = true, Seats = Rows(0f) },
        new() { Code = "dinkler", Name = "Dinkler", Price = 26000f, Length = 5.2f, HalfWidth = 1.0f, Underside = 0.45f, Belt = 1.3f, Roof = 2.1f,
                CabinRear = -0.3f, CabinFront = 1.1f, WindshieldRun = 0.3f, RearRun = 0.1f, WheelRadius = 0.4f, FrontAxle = 1.8f, RearAxle = -1.6f,
                Mass = 2100f, TopSpeed = 120f, Torque = 380f, AllWheelDrive = true, Seats = Rows(0.35f) },
        new() { Code = "hounddog", Name = "Hounddog", Price = 32000f, Length = 4.8f, HalfWidth = 0.95f, Underside = 0.3f, Belt = 1.05f, Roof = 1.8f,
                CabinRear = -1.55f, CabinFront = 0.7f, WindshieldRun = 0.4f, RearRun = 0.3f, WheelRadius = 0.34f, FrontAxle = 1.55f, RearAxle = -1.5f,
                Mass = 1500f, TopSpeed = 160f, Torque = 350f, RearIndicators = true, Seats = Rows(0f, -0.85f) },
        new() { Code = "bruiser", Name = "Bruiser", Price = 38000f, Length = 4.9f, HalfWidth = 1.0f, Underside = 0.45f, Belt = 1.3f, Roof = 2.25f,
                CabinRear = -1.9f, CabinFront = 0.9f, WindshieldRun = 0.3f, RearRun = 0.1f, WheelRadius = 0.4f, FrontAxle = 1.6f, RearAxle = -1.55f,
                Mass = 2300f, TopSpeed = 140f, Torque = 400f, AllWheelDrive = true,
                Seats = new[] { new Vector3(-0.4f, 0f, 0.2f), new Vector3(0.4f, 0f, 0.2f), new Vector3(-0.45f, 0f, -0.75f), new Vector3(0f, 0f, -0.75f), new Vector3(0.45f, 0f, -0.75f) } },
        new() { Code = "bruiser_police", Name = "Police Bruiser", Price = 0f, Length = 4.9f, HalfWidth = 1.0f, Underside = 0.45f, Belt = 1.3f, Roof = 2.25f,
                CabinRear = -1.9f, CabinFront = 0.9f, WindshieldRun = 0.3f, RearRun = 0.1f, WheelRadius = 0.4f, FrontAxle = 1.6f, RearAxle = -1.55f,
                Mass = 2350f, TopSpeed = 150f, Torque = 430f, AllWheelDrive = true,
                Seats = new[] { new Vector3(-0.4f, 0f, 0.2f), new Vector3(0.4f, 0f, 0.2f), new Vector3(-0.45f, 0f, -0.75f), new Vector3(0f, 0f, -0.75f), new Vector3(0.45f, 0f, -0.75f) } },
        new() { Code = "veeper", Name = "Veeper", Price = 29000f, Length = 5.0f, HalfWidth = 1.0f, Underside = 0.4f, Belt = 1.25f, Roof = 2.4f,
                CabinRear = -2.2f, CabinFront = 1.3f, WindshieldRun = 0.2f, RearRun = 0.05f, WheelRadius = 0.36f, FrontAxle = 1.7f, RearAxle = -1.7f,
                Mass = 2000f, TopSpeed = 120f, Torque = 300f, RearIndicators = true, Seats = Rows(0.6f) },
        new() { Code = "hotbox", Name = "Hotbox", Price = 35000f, Length = 5.4f, HalfWidth = 1.05f, Underside = 0.45f, Belt = 1.3f, Roof = 2.6f,
                CabinRear = -2.4f, CabinFront = 1.4f, WindshieldRun = 0.2f, RearRun = 0.05f, WheelRadius = 0.38f, FrontAxle = 1.9f, RearAxle = -1.8f,
                Mass = 2600f, TopSpeed = 110f, Torque = 320f, RearIndicators = true, Seats = Rows(0.7f) },
    };

    internal const string WindowMaterial = "window_opaque";

    static readonly List<LandVehicle> built = new();

    /// The prefabs, built once and kept across worlds like assets (inactive, so none runs as a car), and
    /// put on the spawnable list; built again after the engine was reset.
    internal static List<LandVehicle> Prefabs()
    {
        if (built.Count > 0 && built.TrueForAll(p => p != null)) return built;
        built.Clear();
        var holder = new GameObject("StockVehiclePrefabs");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        var spawnables = InstanceFinder.NetworkManager.SpawnablePrefabs;
        foreach (var s in Specs)
        {
            LandVehicle lv = Build(s, holder.transform);
            built.Add(lv);
            if (spawnables != null) spawnables.AddObject(lv.GetComponent<NetworkObject>(), true);
        }
        return built;
    }

    static Material Mat(string name, Color c)
    {
        var m = new Material(Shader.Find("Standard")) { name = name };
        m.color = c;
        return m;
    }

    static Material Lit(string name, Color c, float glow)
    {
        var m = Mat(name, c);
        m.EnableKeyword("_EMISSION");
        m.SetColor("_EmissionColor", c * glow);
        return m;
    }

    static GameObject Child(Transform parent, string name, Vector3 at)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        return go;
    }

    static MeshRenderer Part(Transform parent, string name, Mesh mesh, params Material[] mats)
    {
        var go = Child(parent, name, Vector3.zero);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterials = mats;
        return r;
    }

    static BoxCollider Box(Transform parent, string name, Vector3 center, Vector3 size, bool trigger)
    {
        var c = Child(parent, name, Vector3.zero).AddComponent<BoxCollider>();
        c.center = center; c.size = size; c.isTrigger = trigger;
        return c;
    }

    static LandVehicle Build(Spec s, Transform holder)
    {
        var root = new GameObject(s.Name);
        root.transform.SetParent(holder, false);
        var t = root.transform;
        float hw = s.HalfWidth, half = s.Length * 0.5f;

        root.AddComponent<NetworkObject>();
        var rb = root.AddComponent<Rigidbody>();
        rb.mass = s.Mass;
        var lv = root.AddComponent<LandVehicle>();
        lv.vehicleCode = s.Code; lv.vehicleName = s.Name; lv.vehiclePrice = s.Price;
        lv.TopSpeed = s.TopSpeed; lv.Rb = rb;
        lv.motorTorque = new AnimationCurve();
        lv.motorTorque.AddKey(0f, s.Torque);
        lv.motorTorque.AddKey(s.TopSpeed * 0.5f, s.Torque * 0.9f);
        lv.motorTorque.AddKey(s.TopSpeed, s.Torque * 0.25f);

        // ---- body: paint, glass and trim slots on one mesh, the first of the LOD group ----
        var paint = Mat(s.Code + "_paint", new Color(0.95f, 0.95f, 0.95f));
        var glass = Mat(WindowMaterial, new Color(0.1f, 0.12f, 0.14f, 0.6f));
        var trim = Mat(s.Code + "_trim", new Color(0.08f, 0.08f, 0.08f));
        var body = Part(t, "Body", BodyMesh(s), paint, glass, trim);
        var far = Part(body.transform, "Body_LOD1", BoxMesh(s.Code + "_body_lod1",
            new Vector3(-hw, s.Underside, -half), new Vector3(hw, s.Roof, half)), paint);
        var lod = body.gameObject.AddComponent<LODGroup>();
        lod.SetLODs(new[] { new LOD(0.4f, new Renderer[] { body }), new LOD(0.05f, new Renderer[] { far }) });
        var color = root.AddComponent<VehicleColor>();
        color.paintRenderers = new[] { body, far };
        color.paintSlots = new[] { 0, 0 };
        lv.Color = color;

        // ---- lamps, on the body's faces ----
        var lampsT = Child(body.transform, "Lamps", Vector3.zero).transform;
        var lights = root.AddComponent<VehicleLights>();
        float lampY = s.Belt - 0.22f;
        var headOff = Mat("headlight_off", new Color(0.8f, 0.8f, 0.75f));
        lights.headlightMatOff = headOff;
        lights.headlightMat_On = Lit("headlight_on", new Color(1f, 0.97f, 0.85f), 3f);
        lights.brakeMatOff = Mat("brakelight_off", new Color(0.45f, 0.02f, 0.02f));
        lights.brakeMatOn = Lit("brakelight_on", new Color(1f, 0.05f, 0.03f), 2f);
        lights.reverseMatOff = Mat("reverselight_off", new Color(0.7f, 0.7f, 0.7f));
        lights.reverseMatOn = Lit("reverselight_on", Color.white, 2f);
        var amber = Mat("indicator_amber", new Color(1f, 0.45f, 0f));
        var heads = new List<MeshRenderer>(); var beams = new List<HeadlightSource>();
        var brakes = new List<MeshRenderer>(); var reverses = new List<MeshRenderer>();
        foreach (int side in new[] { -1, 1 })
        {
            string lr = side < 0 ? "L" : "R";
            float outer = side * (hw - 0.22f), inner = side * (hw - 0.5f);
            heads.Add(Part(lampsT, "Headlight_" + lr, BoxMesh("headlight_" + lr,
                new Vector3(outer - 0.15f, lampY - 0.06f, half - 0.01f), new Vector3(outer + 0.15f, lampY + 0.06f, half + 0.03f)), headOff));
            var beam = Child(lampsT, "HeadlightBeam_" + lr, new Vector3(outer, lampY, half + 0.05f)).AddComponent<HeadlightSource>();
            beam._Light = beam.gameObject.AddComponent<Light>();
            beam._Light.type = LightType.Spot; beam._Light.range = 40f; beam._Light.enabled = false;
            beams.Add(beam);
            Part(lampsT, "Indicator_F" + lr, BoxMesh("indicator_f" + lr,
                new Vector3(side * hw - 0.08f, lampY - 0.04f, half - 0.12f), new Vector3(side * hw + 0.02f, lampY + 0.04f, half + 0.02f)), amber);
            if (s.RearIndicators)
                Part(lampsT, "Indicator_R" + lr, BoxMesh("indicator_r" + lr,
                    new Vector3(side * hw - 0.08f, lampY + 0.08f, -half - 0.02f), new Vector3(side * hw + 0.02f, lampY + 0.14f, -half + 0.1f)), amber);
            // The tail lamp: an outer brake lamp and an inner section behind the reverse lamp.
            var tail = new MeshBuilder();
            tail.Box(0, new Vector3(outer - 0.12f, lampY - 0.07f, -half - 0.03f), new Vector3(outer + 0.12f, lampY + 0.07f, -half + 0.01f));
            tail.Box(0, new Vector3(inner - 0.06f, lampY - 0.05f, -half - 0.02f), new Vector3(inner + 0.06f, lampY + 0.05f, -half + 0.01f));
            brakes.Add(Part(lampsT, "Brakelight_" + lr, tail.Build("brakelight_" + lr), lights.brakeMatOff));
            reverses.Add(Part(lampsT, "Reverselight_" + lr, BoxMesh("reverselight_" + lr,
                new Vector3(inner - 0.07f, lampY - 0.06f, -half - 0.035f), new Vector3(inner + 0.07f, lampY + 0.06f, -half + 0.015f)), lights.reverseMatOff));
        }
        lights.headLightMeshes = heads.ToArray();
        lights.headLightSources = beams.ToArray();
        lights.brakeLightMeshes = brakes.ToArray();
        lights.reverseLightMeshes = reverses.ToArray();
        lv.lights = lights;

        // ---- seats and the points around them ----
        var seatsT = Child(t, "Seats", Vector3.zero).transform;
        var exits = Child(t, "ExitPoints", Vector3.zero).transform;
        var seats = new VehicleSeat[s.Seats.Length];
        for (int i = 0; i < seats.Length; i++)
        {
            Vector3 p = s.Seats[i];
            seats[i] = Child(seatsT, "Seat_" + i, new Vector3(p.x, s.Underside + 0.25f, p.z)).AddComponent<VehicleSeat>();
            seats[i].isDriverSeat = i == 0;
            Child(exits, "Exit_" + i, new Vector3(p.x < 0f ? -(hw + 0.7f) : hw + 0.7f, 0f, p.z));
        }
        lv.Seats = seats;
        Child(t, "CenterOfMass", new Vector3(0f, s.Underside + 0.25f, 0f));
        rb.centerOfMass = new Vector3(0f, s.Underside + 0.25f, 0f);
        Child(t, "CameraOrigin", new Vector3(0f, s.Roof + 0.3f, 0f));

        // ---- colliders and the interaction box ----
        Box(t, "BodyCollider", new Vector3(0f, (s.Underside + s.Belt) * 0.5f, 0f), new Vector3(2f * hw, s.Belt - s.Underside, s.Length), false);
        Box(t, "CabinCollider", new Vector3(0f, (s.Belt + s.Roof) * 0.5f, (s.CabinRear + s.CabinFront) * 0.5f),
            new Vector3(2f * (hw - 0.1f), s.Roof - s.Belt, s.CabinFront - s.CabinRear), false);
        lv.boundingBox = Box(t, "BoundingBox", new Vector3(0f, s.Roof * 0.5f, 0f), new Vector3(2f * hw + 0.1f, s.Roof, s.Length + 0.1f), true);
        var intBox = Box(t, "IntObj", new Vector3(0f, (s.Underside + s.Roof) * 0.5f, 0f), new Vector3(2f * hw + 0.2f, s.Roof - s.Underside, s.Length), true);
        lv.intObj = intBox.gameObject.AddComponent<InteractableObject>();

        // ---- wheels: collider on the wheel, steer pivot, spinning model with a tyre and a rim ----
        var rubber = Mat("tyre", new Color(0.05f, 0.05f, 0.05f));
        var rimMat = Mat("rim", new Color(0.7f, 0.7f, 0.72f));
        var all = new List<WheelCollider>(); var front = new List<WheelCollider>(); var rear = new List<WheelCollider>();
        foreach (var (key, x, z) in new[] { ("FL", -1, s.FrontAxle), ("FR", 1, s.FrontAxle), ("RL", -1, s.RearAxle), ("RR", 1, s.RearAxle) })
        {
            float r = s.WheelRadius;
            var wgo = Child(t, "Wheel_" + key, new Vector3(x * (hw - 0.13f), r, z));
            var wc = wgo.AddComponent<WheelCollider>();
            wc.radius = r; wc.suspensionDistance = 0.2f; wc.mass = 20f;
            var w = wgo.AddComponent<Wheel>();
            w.vehicle = lv; w.wheelCollider = wc;
            w.modelContainer = Child(wgo.transform, "ModelContainer", Vector3.zero).transform;
            w.wheelModel = Child(w.modelContainer, "Model", Vector3.zero).transform;
            var tyre = Part(w.wheelModel, "Tyre", BoxMesh("tyre", new Vector3(-0.11f, -r, -r), new Vector3(0.11f, r, r)), rubber);
            var rim = Part(w.wheelModel, "Rim", BoxMesh("rim", new Vector3(-0.12f, -r * 0.62f, -r * 0.62f), new Vector3(0.12f, r * 0.62f, r * 0.62f)), rimMat);
            w.wheelModel.gameObject.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.1f, new Renderer[] { tyre, rim }) });
            var still = Box(wgo.transform, "StaticCollider", Vector3.zero, new Vector3(0.22f, 2f * r, 2f * r), false);
            still.enabled = false;
            w.staticCollider = still;
            w.DriftParticles = Child(wgo.transform, "DriftSmoke", new Vector3(0f, -r, 0f)).AddComponent<ParticleSystem>();
            lv.wheels.Add(w);
            all.Add(wc);
            (z > 0f ? front : rear).Add(wc);
        }
        lv.steerWheels = front.ToArray();
        lv.driveWheels = s.AllWheelDrive ? all.ToArray() : rear.ToArray();
        lv.handbrakeWheels = rear.ToArray();

        // ---- the rest of the car ----
        var cam = root.AddComponent<VehicleCamera>();
        cam.vehicle = lv;
        cam.cameraOrigin = t.Find("CameraOrigin");
        lv.Agent = root.AddComponent<VehicleAgent>();
        lv.Storage = Child(t, "Storage", new Vector3(0f, s.Belt, -half + 0.5f)).AddComponent<VehicleStorage>();
        var sound = Child(t, "Sound", new Vector3(0f, s.Belt - 0.3f, half - 0.6f)).AddComponent<VehicleSound>();
        var idle = Child(sound.transform, "EngineIdle", Vector3.zero).AddComponent<VehicleAudioSource>();
        idle.AudioSource = idle.gameObject.AddComponent<AudioSource>();
        idle.AudioSource.loop = true;
        idle.AudioSource.playOnAwake = false;
        sound.EngineIdleSource = idle;
        return lv;
    }

    internal static Mesh BoxMesh(string name, Vector3 min, Vector3 max)
    {
        var b = new MeshBuilder();
        b.Box(0, min, max);
        return b.Build(name);
    }

    /// The body as one closed shell: the lower tub (floor, sides, nose, tail, and its top around the
    /// cabin opening), the glass band from the belt to the roof, the roof; on a lidded model a lid
    /// closes the opening at belt height. Bumpers are closed boxes on the trim slot.
    static Mesh BodyMesh(Spec s)
    {
        const int Paint = 0, Glass = 1, Trim = 2;
        var b = new MeshBuilder();
        float hw = s.HalfWidth, half = s.Length * 0.5f, y0 = s.Underside, yb = s.Belt, yt = s.Roof;
        float wc = hw - 0.1f, wt = wc - 0.1f;                 // the greenhouse's base and top half widths
        float c0 = s.CabinRear, c1 = s.CabinFront, r0 = c0 + s.RearRun, r1 = c1 - s.WindshieldRun;
        // the tub
        b.Quad(Paint, P(-hw, y0, -half), P(hw, y0, -half), P(hw, y0, half), P(-hw, y0, half), Vector3.down);
        b.Quad(Paint, P(-hw, y0, -half), P(-hw, yb, -half), P(-hw, yb, half), P(-hw, y0, half), Vector3.left);
        b.Quad(Paint, P(hw, y0, -half), P(hw, yb, -half), P(hw, yb, half), P(hw, y0, half), Vector3.right);
        b.Quad(Paint, P(-hw, y0, half), P(hw, y0, half), P(hw, yb, half), P(-hw, yb, half), Vector3.forward);
        b.Quad(Paint, P(-hw, y0, -half), P(hw, y0, -half), P(hw, yb, -half), P(-hw, yb, -half), Vector3.back);
        // the tub's top: bonnet, boot and the strips beside the cabin
        b.Quad(Paint, P(-hw, yb, c1), P(hw, yb, c1), P(hw, yb, half), P(-hw, yb, half), Vector3.up);
        b.Quad(Paint, P(-hw, yb, -half), P(hw, yb, -half), P(hw, yb, c0), P(-hw, yb, c0), Vector3.up);
        b.Quad(Paint, P(-hw, yb, c0), P(-wc, yb, c0), P(-wc, yb, c1), P(-hw, yb, c1), Vector3.up);
        b.Quad(Paint, P(wc, yb, c0), P(hw, yb, c0), P(hw, yb, c1), P(wc, yb, c1), Vector3.up);
        if (s.Lidded) b.Quad(Paint, P(-wc, yb, c0), P(wc, yb, c0), P(wc, yb, c1), P(-wc, yb, c1), Vector3.up);
        // the glass band and the roof
        b.Quad(Glass, P(-wc, yb, c1), P(wc, yb, c1), P(wt, yt, r1), P(-wt, yt, r1), Vector3.forward);
        b.Quad(Glass, P(-wc, yb, c0), P(wc, yb, c0), P(wt, yt, r0), P(-wt, yt, r0), Vector3.back);
        b.Quad(Glass, P(-wc, yb, c0), P(-wc, yb, c1), P(-wt, yt, r1), P(-wt, yt, r0), Vector3.left);
        b.Quad(Glass, P(wc, yb, c0), P(wc, yb, c1), P(wt, yt, r1), P(wt, yt, r0), Vector3.right);
        b.Quad(Paint, P(-wt, yt, r0), P(wt, yt, r0), P(wt, yt, r1), P(-wt, yt, r1), Vector3.up);
        // bumpers
        b.Box(Trim, new Vector3(-hw - 0.02f, y0 + 0.05f, half - 0.1f), new Vector3(hw + 0.02f, y0 + 0.3f, half + 0.12f));
        b.Box(Trim, new Vector3(-hw - 0.02f, y0 + 0.05f, -half - 0.12f), new Vector3(hw + 0.02f, y0 + 0.3f, -half + 0.1f));
        return b.Build(s.Code + "_body", 3);
    }

    static Vector3 P(float x, float y, float z) => new(x, y, z);

    /// Flat-shaded quads and boxes per submesh, each face turned to the outward side it is given.
    sealed class MeshBuilder
    {
        readonly List<Vector3> verts = new(), norms = new();
        readonly List<Vector2> uvs = new();
        readonly List<List<int>> subs = new();

        public void Quad(int sub, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 outward)
        {
            // Winding as the engine draws a front face: (b - a) x (c - a) points out of the shell.
            Vector3 n = Vector3.Cross(b - a, c - a);
            if (Vector3.Dot(n, outward) < 0f) { (b, d) = (d, b); n = -n; }
            n = n.normalized;
            while (subs.Count <= sub) subs.Add(new List<int>());
            int i = verts.Count;
            foreach (var p in new[] { a, b, c, d }) { verts.Add(p); norms.Add(n); }
            uvs.Add(new Vector2(0f, 0f)); uvs.Add(new Vector2(0f, 1f)); uvs.Add(new Vector2(1f, 1f)); uvs.Add(new Vector2(1f, 0f));
            subs[sub].AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
        }

        public void Box(int sub, Vector3 lo, Vector3 hi)
        {
            Quad(sub, P(lo.x, lo.y, lo.z), P(hi.x, lo.y, lo.z), P(hi.x, lo.y, hi.z), P(lo.x, lo.y, hi.z), Vector3.down);
            Quad(sub, P(lo.x, hi.y, lo.z), P(hi.x, hi.y, lo.z), P(hi.x, hi.y, hi.z), P(lo.x, hi.y, hi.z), Vector3.up);
            Quad(sub, P(lo.x, lo.y, lo.z), P(lo.x, hi.y, lo.z), P(lo.x, hi.y, hi.z), P(lo.x, lo.y, hi.z), Vector3.left);
            Quad(sub, P(hi.x, lo.y, lo.z), P(hi.x, hi.y, lo.z), P(hi.x, hi.y, hi.z), P(hi.x, lo.y, hi.z), Vector3.right);
            Quad(sub, P(lo.x, lo.y, lo.z), P(hi.x, lo.y, lo.z), P(hi.x, hi.y, lo.z), P(lo.x, hi.y, lo.z), Vector3.back);
            Quad(sub, P(lo.x, lo.y, hi.z), P(hi.x, lo.y, hi.z), P(hi.x, hi.y, hi.z), P(lo.x, hi.y, hi.z), Vector3.forward);
        }

        public Mesh Build(string name, int submeshes = 1)
        {
            while (subs.Count < submeshes) subs.Add(new List<int>());
            var m = new Mesh { name = name };
            m.vertices = verts.ToArray();
            m.normals = norms.ToArray();
            m.uv = uvs.ToArray();
            m.subMeshCount = subs.Count;
            for (int i = 0; i < subs.Count; i++) m.SetTriangles(subs[i].ToArray(), i);
            m.RecalculateBounds();
            return m;
        }
    }
}
