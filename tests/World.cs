using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Chassis.Api;
using Il2CppScheduleOne;
using Console = System.Console;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Chassis.Tests;

/// <summary>
/// A fresh engine, the mod started through the loader stand-in as the example does, and the "Main"
/// world with the given vehicles; UserData in a temporary folder; standard output captured.
/// </summary>
public sealed class World : IDisposable
{
    private readonly StringWriter _out = new();
    private readonly TextWriter _was = Console.Out;
    public readonly string UserData = Path.Combine(Path.GetTempPath(), "chassis-test-" + Guid.NewGuid().ToString("N"));
    public readonly Player Player;

    public World(params string[] codes) : this(null, codes) { }

    /// <param name="before">runs after UserData exists and before the mod starts (files, preferences)</param>
    public World(Action<string> before, params string[] codes)
    {
        Console.SetOut(_out);
        Engine.Reset();
        Fresh();
        Directory.CreateDirectory(UserData);
        MelonEnvironment.UserDataOverride = UserData;
        before?.Invoke(UserData);
        MelonLoaderHost.Start(typeof(Core).Assembly);
        Player = HostWorld.Load(Path.Combine(UserData, "Save"), codes);
        Step();
    }

    // The mod's state that outlives a world in one process, as a new process starts it: the profile
    // registry (what a test registered or changed), the fitted stock profiles, the once-logged relay line,
    // the console registration (each engine has a new console), the key bindings and the sound clips.
    static void Fresh()
    {
        const BindingFlags S = BindingFlags.NonPublic | BindingFlags.Static;
        foreach (var (t, names) in new[] {
            (typeof(ChassisApi), "_profiles _fromFile _fromCode _configure _configuredProfiles _loaded"),
            (typeof(Interior.BaseInterior), "_fitted _fittedCodes"),
            (typeof(Vehicles.Indicators), "_relayPhase _relayFailed _relayLogged _noCamera"),
            (typeof(Debugging.ConsoleRegistration), "_done"), (typeof(Vehicles.Bindings), "_created"),
            (typeof(Vehicles.Sounds), "_clips _missing") })
            foreach (var f in names.Split(' ').Select(n => t.GetField(n, S) ?? throw new MissingFieldException(t.Name, n)))
                if (f.FieldType == typeof(bool)) f.SetValue(null, false);
                else f.FieldType.GetMethod("Clear").Invoke(f.GetValue(null), null);
    }

    public LandVehicle Vehicle(int i = 0) => HostWorld.Vehicles[i];
    public string Log => _out.ToString();
    public void Step(int frames = 1) { for (int i = 0; i < frames; i++) Engine.Step(); }

    public void Dispose()
    {
        Engine.LoadScene("Menu");
        MelonLoaderHost.Stop();
        Engine.Reset();
        MelonEnvironment.UserDataOverride = null;
        Console.SetOut(_was);
        try { Directory.Delete(UserData, true); } catch (IOException) { }
    }
}
