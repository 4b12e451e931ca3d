// Stand-in for MelonLoader's mod base, attributes, logger and environment (the loader is not available here).
using System;
using System.IO;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author)
        { SystemType = type; Name = name; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
    }

    /// A mod: the loader sets its logger and Harmony instance, then calls these as the game runs.
    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
    }

    /// Console logging: `[Name] line`, warnings and errors marked.
    public static class MelonLogger
    {
        // The static methods speak for the running mod, as the loader attributes them to the calling melon.
        internal static string DefaultName = "MelonLoader";

        public static void Warning(string txt) => Write(DefaultName, "[WARNING] ", txt);
        public static void Error(string txt) => Write(DefaultName, "[ERROR] ", txt);

        static readonly object _lock = new object();
        static void Write(string name, string mark, string txt)
        {
            lock (_lock) Console.Out.WriteLine("[" + name + "] " + mark + txt);
        }

        public class Instance
        {
            readonly string _name;
            public Instance(string name) { _name = name; }

            public void Msg(string txt) => Write(_name, "", txt);
            public void Warning(string txt) => Write(_name, "[WARNING] ", txt);
            public void Error(string txt) => Write(_name, "[ERROR] ", txt);
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// Host side (not loader API): a test points UserData to its own folder.
        public static string UserDataOverride;

        public static string UserDataDirectory => UserDataOverride ?? Path.Combine(Environment.CurrentDirectory, "UserData");
    }
}
