/*
 * Tests the Renvitro version exchange between client and host. The client scans plug-in DLLs on
 * disk, sends their GUIDs and versions in a hello, and compares the host's hello with them.
 * Gameplay mods whose versions differ, or that the host lacks, are turned off and each case is
 * reported; a host that never answers is logged. Suite DLLs are written with Mono.Cecil, and the
 * cached scan is cleared so each test sees its own files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Mono.Cecil;
using UnityEngine;
using Xunit;

namespace ValheimArmory.Tests
{
    public class NetTests
    {
        // A suite plug-in DLL on disk, not loaded: only its BepInPlugin attribute is there for the scan.
        private static void WriteSuiteDll(string path, string guid, string version)
        {
            // Builds a DLL holding one type, Suite.Plugin, whose BepInPlugin attribute takes three
            // strings: the GUID, the name "Suite" and the version.
            var asm = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition(Path.GetFileNameWithoutExtension(path), new Version(1, 0)), "m", ModuleKind.Dll);
            ModuleDefinition m = asm.MainModule;
            var bep = new AssemblyNameReference("BepInEx", new Version(0, 0));
            m.AssemblyReferences.Add(bep);
            var ctor = new MethodReference(".ctor", m.TypeSystem.Void, new TypeReference("BepInEx", "BepInPlugin", m, bep)) { HasThis = true };
            var ca = new CustomAttribute(ctor);
            foreach (string a in new[] { guid, "Suite", version })
            {
                ctor.Parameters.Add(new ParameterDefinition(m.TypeSystem.String));
                ca.ConstructorArguments.Add(new CustomAttributeArgument(m.TypeSystem.String, a));
            }
            var t = new TypeDefinition("Suite", "Plugin", Mono.Cecil.TypeAttributes.Public, m.TypeSystem.Object);
            t.CustomAttributes.Add(ca);
            m.Types.Add(t);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            asm.Write(path);
        }

        /// <summary>
        /// Clears VgNet's cached scan so the DLLs written afterwards are found.
        /// </summary>
        private static void ForgetScan() => typeof(VgNet).GetField("_scan", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

        /// <summary>
        /// Hello payload: a leading int 1, the pair count, then GUID and version strings
        /// alternating; Pack("a","1","b","2") writes 1, 2, "a", "1", "b", "2".
        /// </summary>
        private static ZPackage Pack(params string[] kv)
        {
            var p = new ZPackage();
            p.Write(1);
            p.Write(kv.Length / 2);
            foreach (string s in kv) p.Write(s);
            return p;
        }

        [Fact]
        public void J3_ClientSendsItsListAndTurnsOffAMismatchedGameplayMod()
        {
            using (var h = new Host())
            {
                ForgetScan();
                // Placed in a subfolder of plugins, so the scan has to look below the top folder.
                WriteSuiteDll(Path.Combine(h.Folder, "BepInEx", "plugins", "sub", "RenvitroForge.dll"), "com.melsatix.renvitroforge", "1.1.0");
                h.ConnectToRawHost();
                ObjectDB odb = Session.World();
                var hud = new GameObject("Hud", typeof(MessageHud)).GetComponent<MessageHud>();
                EngineHost.RunFrame();
                var server = h.AcceptRawHost();
                Dictionary<string, string> got = null;
                server.Register<ZPackage>("DalraVik_Hello", (r, p) =>
                {
                    // Skips the leading int, as Pack writes one too.
                    p.ReadInt();
                    got = new Dictionary<string, string>();
                    for (int i = p.ReadInt(); i > 0; i--) got[p.ReadString()] = p.ReadString();
                });
                // Polls up to 200 times at 5 ms, about one second, for the client's hello to
                // arrive.
                for (int i = 0; i < 200 && got == null; i++) { System.Threading.Thread.Sleep(5); server.Update(); }
                Assert.Equal("0.1.4", got["com.melsatix.dalravik"]);
                Assert.Equal("1.1.0", got["com.melsatix.renvitroforge"]);

                server.Invoke("DalraVik_Hello", Pack("com.melsatix.dalravik", "0.1.4", "com.melsatix.renvitroforge", "1.0.0"));
                for (int i = 0; i < 200 && !VgNet.HelloSeen; i++) { System.Threading.Thread.Sleep(5); EngineHost.RunFrame(); }
                Assert.False(VgNet.Allowed("com.melsatix.renvitroforge"));
                Assert.True(VgNet.Allowed(CorePlugin.GUID));
                // The mismatch is not shown while no player exists; one message appears after
                // spawning.
                Assert.Empty(hud.m_messages);
                Session.SpawnPlayer(odb, Vector3.zero, true);
                EngineHost.RunFrame();
                Assert.Contains("Renvitro Forge is OFF: yours 1.1.0, server 1.0.0.", Assert.Single(hud.m_messages));
                server.Dispose();
            }
        }

        [Fact]
        public void J3_HostThatNeverAnswersIsLoggedOnceAfter15Seconds()
        {
            using (var h = new Host())
            {
                h.ConnectToRawHost();
                Session.World();
                // Twenty frames of one second pass the 15-second wait, yet the warning must appear
                // only once and the core plug-in stays allowed.
                for (int i = 0; i < 20; i++) EngineHost.RunFrame(1f);
                Assert.Single(h.Log, l => l.Contains("sent no Renvitro hello"));
                Assert.True(VgNet.Allowed(CorePlugin.GUID));
            }
        }

        [Fact]
        public void Compare_ReportsEachCaseAndTurnsOffOnlyGameplayMods()
        {
            using (var h = new Host())
            {
                ForgetScan();
                string plugins = Path.Combine(h.Folder, "BepInEx", "plugins");
                WriteSuiteDll(Path.Combine(plugins, "RenvitroCombat.dll"), "com.melsatix.renvitrocombat", "2.0");
                WriteSuiteDll(Path.Combine(plugins, "RenvitroSheaths.dll"), "com.melsatix.renvitrosheaths", "1.0");
                var report = VgNet.Compare(new Dictionary<string, string>
                {
                    { CorePlugin.GUID, "0.1.4" }, { "com.melsatix.renvitrosheaths", "9.9" }, { "com.melsatix.renvitroforge", "3.0" },
                });
                // Sheaths differs from the server, 1.0 against 9.9, but gets no line and stays
                // allowed, as only gameplay mods are judged this way; a mod found only on the
                // server is reported but left allowed.
                Assert.Equal(new[] { "Renvitro Forge 3.0 is on the server but not installed here.", "Renvitro Combat 2.0 is OFF: the server does not run it." }, report);
                Assert.False(VgNet.Allowed("com.melsatix.renvitrocombat"));
                Assert.True(VgNet.Allowed("com.melsatix.renvitroforge"));
                Assert.True(VgNet.Allowed("com.melsatix.renvitrosheaths"));

                // A fully matching list gives an empty report, sets the summary text and allows
                // Combat again, so each Compare replaces the earlier verdict.
                Assert.Empty(VgNet.Compare(new Dictionary<string, string> { { CorePlugin.GUID, "0.1.4" }, { "com.melsatix.renvitrocombat", "2.0" } }));
                Assert.Equal("all Renvitro versions match the server", VgNet.LastReport);
                Assert.True(VgNet.Allowed("com.melsatix.renvitrocombat"));
            }
        }
    }
}
