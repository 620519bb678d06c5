// Test helper: a fresh engine and game folder with the plug-in loaded by the example's loader; disposing destroys it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimArmory.Tests
{
    internal sealed class Host : IDisposable
    {
        internal readonly string Folder = Path.Combine(Path.GetTempPath(), "dalravik-" + Guid.NewGuid().ToString("N"));
        internal readonly List<string> Log = new List<string>();
        internal GameObject Plugin;
        private TcpListener _rawHost;

        internal Host(Action<string> beforeLoad = null)
        {
            EngineHost.Reset();
            // a new process: settings files not yet read
            ((System.Collections.IDictionary)typeof(VgConfig).GetField("Files", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
            VgConfig.MigratedKeys.Clear();
            // and window art and font not yet picked
            typeof(KitStyle).GetField("_tried", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
            NativeStyle.Ready = NativeStyle.FromKit = false; NativeStyle.Font = null;
            // and the orphan list not yet read
            HarmonyLib.Traverse.Create(typeof(OrphanList)).Field("_names").SetValue(null);
            HarmonyLib.Traverse.Create(typeof(VgOrphanCleanup)).Field("_byHash").SetValue(null);
            ZNet.StubSolo();
            Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
            beforeLoad?.Invoke(Path.Combine(Folder, "BepInEx", "config"));
            ManualLogSource.AnyLog += OnLog;
            Plugin = Loader.Load(Folder);
        }

        private void OnLog(ManualLogSource s, LogLevel l, string text) => Log.Add(text);

        // plays the client of a host that is the test itself: a loopback listener, the test's end taken by AcceptRawHost
        internal void ConnectToRawHost()
        {
            _rawHost = new TcpListener(IPAddress.Loopback, 0);
            _rawHost.Start();
            ZNet.StubConnect(null, ((IPEndPoint)_rawHost.LocalEndpoint).Port);
        }

        internal ZRpc AcceptRawHost() => new ZRpc(_rawHost.AcceptSocket());

        internal string CfgText => File.ReadAllText(Path.Combine(Folder, "BepInEx", "config", CorePlugin.GUID + ".cfg"));

        public void Dispose()
        {
            UnityEngine.Object.Destroy(Plugin);
            EngineHost.RunFrame();
            ManualLogSource.AnyLog -= OnLog;
            EngineHost.Reset();
            _rawHost?.Stop();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
