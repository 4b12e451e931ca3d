// The start: does the host's part (the loader's and the game's) and nothing more. It loads the world,
// starts the mod through the MelonLoader stand-in, then reads lines from standard input: host verbs for
// what the player's hands and the world do, and any other line goes to the game console as if typed.
using System;
using System.Globalization;
using System.IO;
using Il2CppScheduleOne;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Weather;
using MelonLoader;
using UnityEngine;

static class Program
{
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static void Main(string[] args)
    {
        MelonLoaderHost.Start(typeof(Chassis.Core).Assembly);
        string save = Path.Combine(Environment.CurrentDirectory, "UserData", "Save");
        Player player = HostWorld.Load(save, "shitbox", "cheetah", "hounddog", "veeper");
        Engine.Step();
        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            int frames = 2;
            LandVehicle near = Nearest(player);
            switch (w[0])
            {
                case "quit": return;
                case "enter": // enter [vehicle index] [seat index]
                    var v = w.Length > 1 ? HostWorld.Vehicles[int.Parse(w[1])] : near;
                    if (w.Length > 2) player.EnterVehicle(v, v.Seats[int.Parse(w[2])]);
                    else { player.transform.position = v.transform.position + new Vector3(-2f, 0f, 0f); v.Interacted(); }
                    break;
                case "exit": player.ExitVehicle(); break;
                case "buy": UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.Dialogue.DialogueHandler_VehicleSalesman>().ChoiceCallback(w[1] == "online" ? "BUY_ONLINE" : "BUY_CASH"); break; // buy cash|online: the salesman's pay choice
                case "interact": Il2CppScheduleOne.Interaction.InteractableObject.HostInteract(player); break; // the interact key
                case "press": Input.HostPress(Key(w[1])); break;
                case "hold": Input.HostKeyDown(Key(w[1])); break;
                case "release": Input.HostKeyUp(Key(w[1])); break;
                case "click": GameInput.HostButtonDown(GameInput.ButtonCode.PrimaryClick); break;
                case "scroll": GameInput.HostScroll(F(w[1])); break;
                case "look": GameInput.HostMouse(new Vector2(F(w[1]), F(w[2]))); break;
                case "move": GameInput.MotionAxis = new Vector2(F(w[2]), F(w[1])); break; // move <throttle> <steer>
                case "speed": near.Rb.velocity = near.transform.forward * (F(w[1]) / 3.6f); break; // km/h
                case "time": TimeManager.Instance.SetTime(int.Parse(w[1])); break;
                case "rain": EnvironmentManager.Instance.SetRain(F(w[1])); break;
                case "save": SaveManager.Instance.Save(); break;
                case "step": frames = int.Parse(w[1]); break;
                default: Il2CppScheduleOne.Console.SubmitCommand(line); break;
            }
            for (int i = 0; i < frames; i++) Engine.Step();
        }
    }

    static KeyCode Key(string name) => Enum.Parse<KeyCode>(name, true);

    // The vehicle the player sits in, else the nearest one.
    static LandVehicle Nearest(Player p)
    {
        if (p.CurrentVehicle != null) return p.CurrentVehicle.GetComponent<LandVehicle>();
        LandVehicle best = null;
        foreach (var v in HostWorld.Vehicles)
            if (v != null && (best == null || Vector3.Distance(v.transform.position, p.transform.position) < Vector3.Distance(best.transform.position, p.transform.position))) best = v;
        return best;
    }
}
