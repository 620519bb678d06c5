/*
 * Checks the world cleanup: objects whose prefab is on the orphan list but not installed are
 * deleted and counted per name, installed listed prefabs are kept, and chunks left empty are still
 * saved.
 */
using System.IO;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ValheimArmory.Tests
{
    public class OrphanTests
    {
        [Fact]
        public void J11_ListedPrefabsNotInstalledAreRemovedCountedAndTheirChunksSavedEmpty()
        {
            using var h = new Host();
            Traverse.Create(typeof(OrphanList)).Field("_names").SetValue(new[] { "GoneBlade", "GoneStatue", "SwordIron" });
            File.WriteAllLines(Path.Combine(h.Folder, "world-objects.txt"), new[] { "GoneBlade", "GoneStatue", "GoneStatue", "SwordIron" });
            Session.World();
            EngineHost.RunFrame();   // ZNet.Start
            Assert.Contains(h.Log, l => l.StartsWith("[cleanup] removed 3 orphan objects of removed mods (GoneStatue 2, GoneBlade 1); 1 listed prefabs are installed and kept;"));
            Assert.Equal(1, ZDOMan.instance.NrOfObjects());
            var chunks = ZDOMan.instance.GetSaveClonePerChunk();
            // Of the four saved chunks, three are empty and the remaining one holds the kept
            // SwordIron.
            Assert.Equal(4, chunks.Count);
            Assert.Equal(3, chunks.FindAll(c => c.Item2.Count == 0).Count);
            Assert.Equal("SwordIron".GetStableHashCode(), chunks.Find(c => c.Item2.Count == 1).Item2[0].GetPrefab());
        }
    }
}
