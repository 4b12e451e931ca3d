/*
 * Carries co-op messages as strings through two existing QuestManager RPCs. ToHost and ToAll
 * encode a Msg, then either dispatch it locally or push it through SendQuestState or
 * ReceiveQuestState. The Harmony prefixes installed by Apply decode the message on arrival and
 * hand it to OnRequest or OnState. Those two delegates are the shared state, and both the
 * delegates and the patches must be in place before traffic flows.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Quests;
using Il2CppFishNet;
using Il2CppFishNet.Connection;

namespace Chassis.Net;

/// <summary>
/// The co-op carrier: message framing, co-op detection and routing.
///
/// Messages travel over the two RPCs QuestManager already runs between the
/// server and its clients (RpcLogic___SendQuestState and
/// RpcLogic___ReceiveQuestState). A Harmony prefix on each RPC's logic
/// recognises a Chassis message and routes it by role and direction. Any
/// other string payload (the quest machinery's own) is sent on.
///
/// Direction, client to host is the request: the host handles it and
/// regenerates the state. Host to all is the regenerated state: it runs the
/// state handlers and is never re-routed. Without a server (IsServer false
/// on a client only) the host path dispatches locally.
/// </summary>
internal static class ChassisNet
{
    private const string Prefix = "CHSS|";

    /// <summary>host: a client's request</summary>
    internal static Action<Msg> OnRequest;

    /// <summary>client: the host's state</summary>
    internal static Action<Msg> OnState;

    /// <summary>True on the server: the only place that regenerates world
    /// state. False on a client of a server.</summary>
    internal static bool IsHost
    {
        get
        {
            try { return InstanceFinder.IsServer; }
            catch (Exception e)
            {
                Core.Log.Warning("[Net] could not read the server role: " + e.Message);
                // If the FishNet role cannot be read, the machine counts as a client, so ToHost
                // sends over the RPC and ToAll refuses to broadcast.
                return false;
            }
        }
    }

    /// <summary>
    /// Anyone to host. The host handles the request directly; a client pushes
    /// it over the carrier RPC.
    /// </summary>
    internal static void ToHost(string op, params string[] args)
    {
        Msg m = new Msg(op, args);
        // On the host a request never touches the network and goes straight to OnRequest, the same
        // handler a client's request reaches once a prefix catches it.
        if (IsHost) { Dispatch(OnRequest, m, "request"); return; }

        try
        {
            QuestManager q = NetworkSingleton<QuestManager>.Instance;
            if (q == null) { Core.Log.Warning("[Net] no QuestManager - request " + m + " dropped."); return; }
            // The encoded message rides as the quest-state string, and the prefixes never read the
            // EQuestState value. Any exception, including Encode rejecting an argument containing
            // '|', is logged and the request is dropped.
            q.SendQuestState(m.Encode(), EQuestState.Inactive);
            if (!Quiet(op)) Core.Log.Msg("[Net] -> host " + m);
        }
        catch (Exception e) { Core.Log.Error("[Net] sending " + m + " to the host failed: " + e.Message); }
    }

    /// <summary>The host tells every client, its own machine included.
    /// Asserted host-side.</summary>
    internal static void ToAll(string op, params string[] args)
    {
        Msg m = new Msg(op, args);
        if (!IsHost) { Core.Log.Warning("[Net] a client tried to broadcast " + m + " - only the host does."); return; }

        // The host applies the state locally first, then sends it out.
        Dispatch(OnState, m, "state");

        try
        {
            QuestManager q = NetworkSingleton<QuestManager>.Instance;
            if (q == null) { Core.Log.Warning("[Net] no QuestManager - broadcast " + m + " reaches no client."); return; }
            // The connection argument is null, and ReceivePrefix reads only the string at index 1.
            // If this logic also runs on the host, ReceivePrefix ignores the state there, because
            // the host dispatches only requests, so the local copy applied above is not applied
            // twice.
            q.ReceiveQuestState(null, m.Encode(), EQuestState.Inactive);
        }
        catch (Exception e) { Core.Log.Error("[Net] broadcasting " + m + " failed: " + e.Message); }
    }

    // Per-frame and per-loop traffic the log must never carry.
    private static bool Quiet(string op)
    {
        return op == "req.pedal" || op == "pedal" || op == "odo";
    }

    /// <summary>
    /// Until ChassisSync.Init assigns the delegates, every message is logged and dropped here. A
    /// handler's exception, such as a number parse failing on a missing argument, is caught and
    /// logged, so it never escapes into the sender or the prefix.
    /// </summary>
    private static void Dispatch(Action<Msg> handler, Msg m, string what)
    {
        if (handler == null) { Core.Log.Warning("[Net] no handler for " + what + " " + m + "."); return; }
        try { handler(m); }
        catch (Exception e) { Core.Log.Error("[Net] handling " + what + " " + m + " failed: " + e); }
    }

    // ---- interception ----

    /// <summary>Patch the two carrier RPCs. Call once, after auto-patch.</summary>
    internal static void Apply(Harmony h)
    {
        Patch(h, "RpcLogic___SendQuestState", nameof(SendPrefix));
        Patch(h, "RpcLogic___ReceiveQuestState", nameof(ReceivePrefix));
    }

    private static void Patch(Harmony h, string namePrefix, string prefix)
    {
        // IL2CPP method names are mangled, so match by prefix rather than Type.GetMethod.
        try
        {
            MethodInfo m = typeof(QuestManager).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(x => x.Name.StartsWith(namePrefix, StringComparison.Ordinal));
            if (m == null) { Core.Log.Error("[Net] " + namePrefix + " not found - Chassis co-op stays local."); return; }
            // The prefix is found by name as a non-public static method of ChassisNet, so
            // SendPrefix and ReceivePrefix must stay private and static.
            h.Patch(m, prefix: new HarmonyMethod(typeof(ChassisNet).GetMethod(prefix, BindingFlags.NonPublic | BindingFlags.Static)));
            Core.Log.Msg("[Net] carrier patched: " + m.Name + ".");
        }
        catch (Exception e) { Core.Log.Error("[Net] patching " + namePrefix + " failed - Chassis co-op stays local: " + e.Message); }
    }

    // SendQuestState     - pushed toward the server; the host handles a
    //                      request here, and the message goes no further.
    // ReceiveQuestState  - the host handles a request; a client enacts a
    //                      state. Neither reaches the quest handling.
    // Anything that is not a Chassis message is sent on.
    private static bool SendPrefix(string __0)
    {
        Msg m;
        // Harmony injects the logic's first argument as __0, and returning true lets the original
        // quest logic run.
        if (!Msg.TryDecode(__0, out m)) return true; // not ours: send it on
        // On a client, or for a state message on the host, the Chassis message is swallowed
        // without dispatch.
        if (IsHost && m.IsRequest) Dispatch(OnRequest, m, "request");
        return false; // pushed toward the server: dies here
    }

    private static bool ReceivePrefix(string __1)
    {
        Msg m;
        // __1 is the string, the second argument, after the connection that ToAll passes as null.
        if (!Msg.TryDecode(__1, out m)) return true; // not ours: game's handling
        if (IsHost)
        {
            if (m.IsRequest) Dispatch(OnRequest, m, "request");
        }
        else if (!m.IsRequest) Dispatch(OnState, m, "state");
        return false; // a Chassis message never reaches the quest handling
    }

    // ---- framing ----

    internal sealed class Msg
    {
        internal readonly string Op;
        internal readonly string[] Args;

        internal Msg(string op, string[] args) { Op = op; Args = args ?? new string[0]; }

        // op prefixes name direction: req.* to the host, the rest to a client.
        internal bool IsRequest { get { return Op.StartsWith("req.", StringComparison.Ordinal); } }
        /// <summary>
        /// A missing argument reads as an empty string, which the numeric parses in ChassisSync
        /// reject by throwing.
        /// </summary>
        internal string Arg(int i) { return i < Args.Length ? Args[i] : string.Empty; }

        internal string Encode()
        {
            // '|' is the field separator, so an argument containing it would split into extra
            // fields when decoded. Null arguments pass this check and join as empty fields.
            foreach (string a in Args) if (a != null && a.IndexOf('|') >= 0)
                throw new ArgumentException("a Chassis message argument may not contain '|': " + a);
            // Example: op req.honk with args 3, 7, 1, 0 encodes as CHSS|req.honk|3|7|1|0, and with
            // no args only CHSS| and the op are written.
            return Prefix + Op + (Args.Length > 0 ? "|" + string.Join("|", Args) : string.Empty);
        }

        internal static bool TryDecode(string s, out Msg m)
        {
            m = null;
            if (s == null || !s.StartsWith(Prefix, StringComparison.Ordinal)) return false;
            // Split keeps empty fields, so CHSS|side||1 decodes to op side with args "" and 1.
            // CHSS|op comes back with zero args, and a bare CHSS| gives an empty op.
            string[] p = s.Substring(Prefix.Length).Split('|');
            m = new Msg(p[0], p.Skip(1).ToArray());
            return true;
        }

        public override string ToString() { return Op + "(" + string.Join(", ", Args) + ")"; }
    }
}
