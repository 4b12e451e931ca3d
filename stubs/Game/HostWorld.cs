// Stand-in for the game's loading of its world scene (host side, not game API): the managers, the
// console, the local player and a few vehicles, as the "Main" scene would hold them.
using System.Collections.Generic;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Input;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Weather;
using UnityEngine;

namespace Il2CppScheduleOne;

public static class HostWorld
{
    public static readonly List<LandVehicle> Vehicles = new();

    /// Loads "Main" from the save folder: managers first (their Awake runs as they are added), then
    /// the player, then one vehicle per code in a row in front of the player, 6 m apart.
    public static Player Load(string saveFolder, params string[] codes)
    {
        Vehicles.Clear();
        Engine.LoadScene("Main");
        // The console lives across scenes, as the game's does: its command list is made once.
        if (Object.FindObjectOfType<Console>() == null)
        { var console = new GameObject("Console"); Object.DontDestroyOnLoad(console); console.AddComponent<Console>(); }
        new GameObject("GameInput").AddComponent<GameInput>();
        new GameObject("HUD").AddComponent<HUD>();
        new GameObject("InputPromptsManager").AddComponent<InputPromptsManager>();
        new GameObject("TimeManager").AddComponent<TimeManager>();
        new GameObject("EnvironmentManager").AddComponent<EnvironmentManager>();
        new GameObject("AudioManager").AddComponent<AudioManager>();
        new GameObject("MoneyManager").AddComponent<MoneyManager>();
        new GameObject("QuestManager").AddComponent<QuestManager>();
        System.IO.Directory.CreateDirectory(saveFolder); // the game loads a world from a save folder that exists
        new GameObject("LoadManager").AddComponent<LoadManager>().LoadedGameFolderPath = saveFolder;
        new GameObject("SaveManager").AddComponent<SaveManager>();
        var vm = new GameObject("VehicleManager").AddComponent<VehicleManager>();
        Player p = Player.Create("Host", "host", true);
        for (int i = 0; i < codes.Length; i++)
            Vehicles.Add(vm.SpawnAndReturnVehicle(codes[i], new Vector3(i * 6f, 0f, 5f), Quaternion.identity, true));
        // The save's cars come back with their GUIDs: the k-th car of a code takes the k-th one saved.
        string listed = System.IO.Path.Combine(saveFolder, "Vehicles.txt");
        var saved = System.IO.File.Exists(listed) ? new List<string>(System.IO.File.ReadAllLines(listed)) : new List<string>();
        foreach (var v in Vehicles)
        {
            int k = v == null ? -1 : saved.FindIndex(l => l.StartsWith(v.vehicleCode + "|", System.StringComparison.Ordinal));
            if (k < 0) continue;
            v.GUID = System.Guid.Parse(saved[k].Substring(v.vehicleCode.Length + 1));
            saved.RemoveAt(k);
        }
        // Blank placeholders away from the row: the ground, a wheelchair prop beside the player, two dealer displays.
        var ground = new GameObject("Ground").AddComponent<BoxCollider>();
        ground.center = new Vector3(0f, -0.5f, 0f); ground.size = new Vector3(200f, 1f, 200f);
        WheelchairProp(new Vector3(-1.5f, 0f, -0.5f));
        Display(vm, "cheetah", Il2CppScheduleOne.Vehicles.Modification.EVehicleColor.Red, new Vector3(-6f, 0f, 20f));
        Display(vm, "hotbox", Il2CppScheduleOne.Vehicles.Modification.EVehicleColor.Blue, new Vector3(6f, 0f, 20f));
        // The dealership's salesman with a dinkler picked in his dialogue, and the player's money (cash short of it).
        var salesman = new GameObject("Salesman").AddComponent<Il2CppScheduleOne.Dialogue.DialogueHandler_VehicleSalesman>();
        salesman.transform.position = new Vector3(-10f, 0f, 0f);
        salesman.selectedVehicle = new Il2CppScheduleOne.NPCs.CharacterClasses.Jeremy.DealershipListing("dinkler", vm.GetVehiclePrefab("dinkler").vehiclePrice);
        MoneyManager.Instance.cashBalance = 20000f;
        MoneyManager.Instance.onlineBalance = 50000f;
        // The player's RV, a blank box glazed with the world's glass material ("Rv glass mat"), which the base interior copies by name.
        var rv = new GameObject("RV");
        rv.transform.position = new Vector3(-20f, 0f, -10f);
        rv.AddComponent<MeshFilter>().sharedMesh = StockVehicles.BoxMesh("rv_windows", new Vector3(-1.2f, 1.2f, -3f), new Vector3(1.2f, 2.2f, 3f));
        rv.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Rv glass mat" };
        return p;
    }

    static void Part(Transform parent, string name, Vector3 at, Mesh mesh)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Standard")) { name = name } };
    }

    /// A placed wheelchair prop: a body named after it with a solid collider and a "wheelchair" model
    /// (frame, two rims, two casters).
    static void WheelchairProp(Vector3 at)
    {
        var root = new GameObject("Wheelchair");
        root.transform.position = at;
        root.AddComponent<Rigidbody>().mass = 15f;
        var col = root.AddComponent<BoxCollider>();
        col.center = new Vector3(0f, 0.5f, 0f); col.size = new Vector3(0.65f, 1f, 0.8f);
        var model = new GameObject("wheelchair").transform;
        model.SetParent(root.transform, false);
        Part(model, "Frame", Vector3.zero, StockVehicles.BoxMesh("wheelchair_frame", new Vector3(-0.25f, 0.45f, -0.3f), new Vector3(0.25f, 1f, 0.35f)));
        foreach (var (name, x, y, z, r) in new[] { ("Wheel", 0.297f, 0.347f, -0.233f, 0.33f), ("Wheel (1)", -0.297f, 0.347f, -0.233f, 0.33f),
                                                   ("SmallWheel", 0.28f, 0.119f, 0.306f, 0.1f), ("SmallWheel (1)", -0.28f, 0.119f, 0.306f, 0.1f) })
            Part(model, name, new Vector3(x, y, z), StockVehicles.BoxMesh("wheelchair_wheel", new Vector3(-0.02f, -r, -r), new Vector3(0.02f, r, r)));
    }

    /// A dealer's display: a copy of the car's body in the display's paint, its collider, and the sale
    /// sign naming the car.
    static void Display(VehicleManager vm, string code, Il2CppScheduleOne.Vehicles.Modification.EVehicleColor paint, Vector3 at)
    {
        LandVehicle prefab = vm.GetVehiclePrefab(code);
        var root = new GameObject("Display_" + code);
        root.transform.position = at;
        Mesh body = prefab.transform.Find("Body").GetComponent<MeshFilter>().sharedMesh;
        Part(root.transform, "Body", Vector3.zero, body);
        var col = root.AddComponent<BoxCollider>();
        col.center = body.bounds.center; col.size = body.bounds.size;
        var color = root.AddComponent<VehicleColor>();
        color.paintRenderers = new[] { root.transform.Find("Body").GetComponent<MeshRenderer>() };
        color.paintSlots = new[] { 0 };
        color.ApplyColor(paint);
        Part(root.transform, "SaleSign", new Vector3(body.bounds.max.x + 0.8f, 0f, 0f), StockVehicles.BoxMesh("sale_sign", new Vector3(-0.3f, 0.8f, -0.02f), new Vector3(0.3f, 1.2f, 0.02f)));
        root.transform.Find("SaleSign").gameObject.AddComponent<VehicleSaleSign>().VehiclePrefab = prefab;
    }
}
