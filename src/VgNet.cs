/*
 * Keeps the suite's plugins in step between a host and its clients over one named RPC. When a
 * connection opens, both sides register the hello handler. A client then clears its earlier result
 * and sends its local guid-to-version list. The host logs that list and replies with its own, and
 * the client passes the reply to Compare, which fills Off and a report. Allowed reads Off and
 * Compared notifies listeners. The per-frame Tick shows the pending report once the player and HUD
 * exist, logs a host that gave no answer within 15 s, and drops the session state once the network
 * object is gone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Mono.Cecil;
using UnityEngine;

namespace ValheimArmory
{
    // Shared version check for the Renvitro suite. The host and each client exchange their lists
    // of suite plugins (guid -> version). A client whose GAMEPLAY mod differs from the host's, or
    // that the host does not run, marks that mod off for this session (see Allowed). Every suite
    // mod registers its guid here.
    [HarmonyPatch]
    public static class VgNet
    {
        /// <summary>
        /// Both sides register and invoke the handler under this same name, so the host's reply
        /// reaches OnHello on the client.
        /// </summary>
        private const string Rpc = "DalraVik_Hello";

        // Every Renvitro plugin guid -> (display name, gameplay?).
        public static readonly Dictionary<string, KeyValuePair<string, bool>> Known =
            new Dictionary<string, KeyValuePair<string, bool>>
            {
                { "com.melsatix.dalravik",      new KeyValuePair<string, bool>("DalraVik", true) },
                { "com.melsatix.valheimarmory",      new KeyValuePair<string, bool>("Renvitro Armory", true) },
                { "com.melsatix.renvitroforge",     new KeyValuePair<string, bool>("Renvitro Forge", true) },
                { "com.melsatix.renvitrocombat",    new KeyValuePair<string, bool>("Renvitro Combat", true) },
                { "com.melsatix.renvitrosheaths",   new KeyValuePair<string, bool>("Renvitro Sheaths", false) },
                { "com.melsatix.renvitrocustomiser",new KeyValuePair<string, bool>("Renvitro Customiser", false) },
            };

        /// <summary>
        /// Versions that suite mods passed to Register, already normalised; LocalList prefers these
        /// over every other source.
        /// </summary>
        private static readonly Dictionary<string, string> Registered = new Dictionary<string, string>();
        /// <summary>
        /// Guids turned off for this session. Only Compare adds to it, and it is emptied on a new
        /// connection, at the start of each Compare and when the network object is gone.
        /// </summary>
        private static readonly HashSet<string> Off = new HashSet<string>();
        /// <summary>
        /// Report lines waiting for the on-screen message; Tick empties it after showing it.
        /// </summary>
        private static readonly List<string> Pending = new List<string>();

        // Called by each suite mod with its final version.
        public static void Register(string guid, string name, string version, int netVersion, bool gameplay)
        {
            // Normalised so that the same version written differently compares equal in Compare,
            // for example "01.2.3" becomes "1.2.3".
            Registered[guid] = NormVersion(version);
            // A guid outside the built-in table is added with the caller's name and gameplay flag,
            // so Compare checks it too; an existing entry keeps its table values.
            if (!Known.ContainsKey(guid))
                Known[guid] = new KeyValuePair<string, bool>(name, gameplay);
        }

        // True unless this mod was turned off after a mismatch with the host.
        public static bool Allowed(string guid) { return !Off.Contains(guid); }

        // Fires once the host's versions have been compared, with `gameplay mismatch found?`.
        public static event Action<bool> Compared;

        /// <summary>
        /// Text of the last comparison, empty until Compare has run.
        /// </summary>
        internal static string LastReport = "";

        // Version of every known suite plugin on this machine: registered first, then the loaded
        // plugin info, then the DLL scan.
        internal static Dictionary<string, string> LocalList()
        {
            // Only guids in Known are listed. A known plugin found nowhere is left out, and
            // Compare treats it as not installed.
            Dictionary<string, string> list = new Dictionary<string, string>();
            foreach (KeyValuePair<string, KeyValuePair<string, bool>> k in Known)
            {
                string own;
                // A registered version wins over the loader's plugin metadata.
                if (Registered.TryGetValue(k.Key, out own))
                    list[k.Key] = own;
                else if (Chainloader.PluginInfos.TryGetValue(k.Key, out PluginInfo pi) && pi?.Metadata != null)
                    list[k.Key] = pi.Metadata.Version.ToString();
            }
            // The DLL scan only fills guids that are still missing, for example a suite plugin
            // present on disk but not loaded.
            foreach (KeyValuePair<string, string> k in ScanDlls())
                if (!list.ContainsKey(k.Key)) list[k.Key] = k.Value;
            return list;
        }

        // Own version of every known suite plugin, read by Mono.Cecil from the Renvitro*.dll files
        // under BepInEx/plugins (cached after the first scan).
        private static Dictionary<string, string> _scan;
        internal static Dictionary<string, string> ScanDlls()
        {
            // The result is cached for the rest of the run, so DLLs added or changed later are not
            // seen.
            if (_scan != null) return _scan;
            _scan = new Dictionary<string, string>();
            try
            {
                // Recursive search under the plugin folder; only files matching the suite's name
                // pattern are opened.
                foreach (string dll in Directory.GetFiles(Paths.PluginPath, "Renvitro*.dll", SearchOption.AllDirectories))
                {
                    try
                    {
                        // Cecil reads the assembly's metadata without loading it into the process,
                        // and the using block releases the file after each DLL.
                        using (AssemblyDefinition asm = AssemblyDefinition.ReadAssembly(dll))
                            foreach (TypeDefinition td in asm.MainModule.Types)
                                foreach (CustomAttribute a in td.CustomAttributes)
                                {
                                    if (a.AttributeType.FullName != "BepInEx.BepInPlugin") continue;
                                    // The guid is the first constructor argument and the version
                                    // the third; attributes with fewer arguments are ignored.
                                    if (a.ConstructorArguments.Count < 3) continue;
                                    string guid = a.ConstructorArguments[0].Value as string;
                                    string ver = a.ConstructorArguments[2].Value as string;
                                    // Unknown guids and non-string argument values are skipped.
                                    if (guid != null && Known.ContainsKey(guid) && ver != null)
                                        _scan[guid] = NormVersion(ver);
                                }
                    }
                    catch { /* locked or not a .NET assembly: skip */ }
                }
            }
            catch (Exception e) { CorePlugin.Log?.LogWarning("[net] plugin scan: " + e.Message); }
            return _scan;
        }

        /// <summary>
        /// Returns the input unchanged when System.Version cannot parse it, so such strings are
        /// compared as written.
        /// </summary>
        private static string NormVersion(string v)
        {
            Version pv;
            try { pv = new Version(v); } catch { return v; }
            return pv.ToString();
        }

        /// <summary>
        /// Wire layout: an int format number (1), an int count, then that many key/value string
        /// pairs; Unpack reads them in the same order.
        /// </summary>
        private static ZPackage Pack(Dictionary<string, string> list)
        {
            ZPackage p = new ZPackage();
            p.Write(1);                 // hello format version
            p.Write(list.Count);
            foreach (KeyValuePair<string, string> kv in list) { p.Write(kv.Key); p.Write(kv.Value); }
            return p;
        }

        private static Dictionary<string, string> Unpack(ZPackage p)
        {
            Dictionary<string, string> list = new Dictionary<string, string>();
            // The format number is read and dropped so the reader stays in step with Pack; its
            // value is not checked.
            p.ReadInt();                // format version, reserved
            int n = p.ReadInt();
            // A duplicate key keeps the last value read.
            for (int i = 0; i < n; i++) { string k = p.ReadString(); list[k] = p.ReadString(); }
            return list;
        }

        /// <summary>
        /// Runs after the game sets up each new connection, on host and client alike.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        [HarmonyPostfix]
        private static void OnNewConnection(ZNet __instance, ZNetPeer peer)
        {
            try
            {
                // Nothing is done for a peer without an RPC channel.
                if (peer?.m_rpc == null) return;
                // Registered on both sides: the host uses it to receive client lists, and the
                // client uses it to receive the host's reply.
                peer.m_rpc.Register<ZPackage>(Rpc, OnHello);
                if (!__instance.IsServer())
                {
                    // A new connection starts a fresh comparison.
                    HelloSeen = false;
                    // Off flags left from an earlier session are cleared before the new answer
                    // arrives, so every mod is allowed until Compare runs.
                    Off.Clear();
                    // Starts the 15 s wait that Tick checks while HelloSeen is false.
                    _connectedAt = Time.realtimeSinceStartup;
                    // Only the client opens the exchange; the host sends its list only as a reply
                    // in OnHello.
                    peer.m_rpc.Invoke(Rpc, Pack(LocalList()));
                }
            }
            catch (Exception e) { CorePlugin.Log?.LogWarning("[net] hello: " + e.Message); }
        }

        private static void OnHello(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                Dictionary<string, string> list = Unpack(pkg);
                // On the host the received list is only logged and answered; Off and Compare are
                // not touched there.
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    CorePlugin.Log?.LogInfo("[net] client mods: " +
                        string.Join(", ", list.Select(kv => kv.Key + " " + kv.Value).ToArray()));
                    rpc.Invoke(Rpc, Pack(LocalList()));     // answer with the server's own versions
                    return;
                }
                // Set before Compare, so Tick's no-answer timeout does not fire even if Compare
                // throws.
                HelloSeen = true;
                Compare(list);
            }
            catch (Exception e) { CorePlugin.Log?.LogWarning("[net] hello read: " + e.Message); }
        }

        // True once the host's Renvitro list is known this session.
        internal static bool HelloSeen;

        /// <summary>
        /// Can also be called directly with any host list; it recomputes Off from scratch and
        /// returns the report lines.
        /// </summary>
        public static List<string> Compare(Dictionary<string, string> server)
        {
            Off.Clear();
            List<string> report = new List<string>();
            Dictionary<string, string> loc = LocalList();
            foreach (KeyValuePair<string, KeyValuePair<string, bool>> k in Known)
            {
                bool has = loc.TryGetValue(k.Key, out string mine);
                bool onS = server.TryGetValue(k.Key, out string theirs);
                // A mod the host runs but this machine lacks is only reported and never turned
                // off, gameplay or not.
                if (!has && onS)
                {
                    report.Add(k.Value.Key + " " + theirs + " is on the server but not installed here.");
                    continue;
                }
                if (!has) continue;
                // Non-gameplay mods fall through without a report line even when their versions
                // differ.
                if (k.Value.Value)                              // gameplay mod
                {
                    // For example, a gameplay mod at 1.2.0 here and 1.3.0 on the host goes into
                    // Off, and Allowed returns false for its guid.
                    if (!onS) { Off.Add(k.Key); report.Add(k.Value.Key + " " + mine + " is OFF: the server does not run it."); }
                    else if (theirs != mine) { Off.Add(k.Key); report.Add(k.Value.Key + " is OFF: yours " + mine + ", server " + theirs + "."); }
                }
            }
            LastReport = report.Count == 0 ? "all Renvitro versions match the server" : string.Join(" ", report.ToArray());
            CorePlugin.Log?.Log(report.Count == 0 ? LogLevel.Info : LogLevel.Warning, "[net] " + LastReport);
            // Pending is replaced only when there is something to show; a clean result leaves an
            // earlier unshown report in place.
            if (report.Count > 0) { Pending.Clear(); Pending.AddRange(report); }
            // Listener exceptions are swallowed so they cannot break the comparison. The flag is
            // true only when a gameplay mod was turned off, not when the only line is about a
            // missing mod.
            try { Compared?.Invoke(Off.Count > 0); } catch { }
            return report;
        }

        // Connect-watch: a host without this Core never answers the hello; after 15 s that is
        // logged once and nothing is turned off.
        private static float _connectedAt = -1f;

        // The mismatch popup shows once the player and the message HUD exist.
        internal static void Tick()
        {
            // Only runs after a client connection has set _connectedAt. Resetting it to -1 makes
            // the log line appear once.
            if (_connectedAt > 0f && !HelloSeen && Time.realtimeSinceStartup - _connectedAt > 15f)
            {
                _connectedAt = -1f;
                CorePlugin.Log?.LogInfo("[net] the server sent no Renvitro hello (no DalraVik there): " +
                    "version check skipped, everything stays on.");
            }
            // Waits until both exist, since the message needs the HUD; until then the report stays
            // pending.
            if (Pending.Count > 0 && Player.m_localPlayer != null && MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    "Renvitro: version mismatch with the server\n" + string.Join("\n", Pending.ToArray()));
                Pending.Clear();
            }
            // Without a network instance there is no session, so all turn-off state is dropped and
            // every mod counts as allowed again.
            if (ZNet.instance == null) { Off.Clear(); HelloSeen = false; _connectedAt = -1f; }
        }
    }
}
