using System;
using System.IO;
using System.Linq;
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
        Directory.CreateDirectory(UserData);
        MelonEnvironment.UserDataOverride = UserData;
        before?.Invoke(UserData);
        MelonLoaderHost.Start(typeof(Core).Assembly);
        Player = HostWorld.Load(Path.Combine(UserData, "Save"), codes);
        Step();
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
