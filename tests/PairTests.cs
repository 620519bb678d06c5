/*
 * Runs a dual-wield pair carrier through its life. The carrier prefabs must exist, and two axes
 * are stored in one carrier and read back with all their data. The carrier is repaired only at the
 * station that governs it. Splitting gives back both axes with their repaired durability, and the
 * carrier's enchantment goes to the half it names.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimArmory.Duals;
using Xunit;

namespace ValheimArmory.Tests
{
    public class PairTests
    {
        [Fact]
        public void J12_CarriersBuiltStoredPairReadRepairedAndSplit()
        {
            using var h = new Host();
            ObjectDB odb = Session.World();
            Assert.NotNull(odb.GetItemPrefab("VA_Pair_Axes_Axes"));
            Assert.NotNull(ZNetScene.instance.GetPrefab("VA_Pair_Knives_Knives"));
            Assert.NotNull(ZNetScene.instance.GetPrefab("VA_Pair_Tool__CultivatorPieceTable"));
            Player p = Session.SpawnPlayer(odb, Vector3.zero, true);
            Inventory inv = p.GetInventory();
            ItemDrop.ItemData r = inv.GetAllItems().Find(i => i.m_dropPrefab.name == "AxeBerzerkr");
            ItemDrop.ItemData l = inv.GetAllItems().Find(i => i.m_dropPrefab.name == "AxeIron");
            // Crafter names and custom data containing |, ;, = and % test that the stored halves
            // survive characters that could act as separators.
            r.m_quality = 3; r.m_variant = 2; r.m_durability = 150f; r.m_crafterID = 42; r.m_crafterName = "Ann|a;=%"; r.m_worldLevel = 1;
            l.m_quality = 1; l.m_durability = 180f; l.m_customData["rune"] = "x;y"; l.m_crafterName = "Bo";
            ItemDrop.ItemData c = PairCore.NewCarrier(PairCore.CarrierFor(PairStyle.Axes, r));
            PairCore.Store(c, PairCore.FromItem(r), PairCore.FromItem(l));
            c.m_customData["epicloot_magic"] = "fire";
            // KEnch set to L sends the carrier's epicloot_magic to the left half on split, as
            // checked at the end.
            c.m_customData[PairCore.KEnch] = "L";
            inv.RemoveItem(r); inv.RemoveItem(l);
            Assert.True(inv.AddItem(c));

            PairInfo pi = PairCore.Get(c);
            Assert.Equal(("AxeBerzerkr", 3, 2, 42L, "Ann|a;=%", 1), (pi.RI.m_dropPrefab.name, pi.RI.m_quality, pi.RI.m_variant, pi.RI.m_crafterID, pi.RI.m_crafterName, pi.RI.m_worldLevel));
            Assert.Equal(("AxeIron", 180f, "x;y", "Bo"), (pi.LI.m_dropPrefab.name, pi.LI.m_durability, pi.LI.m_customData["rune"], pi.LI.m_crafterName));
            Assert.Equal(50f, c.m_durability);   // right 150/300 is the weaker half
            c.m_durability = 40f;                 // worn in use

            // the right half needs the forge, the left the workbench: the forge decides
            var forge = new GameObject("forge", typeof(CraftingStation)).GetComponent<CraftingStation>();
            var bench = new GameObject("piece_workbench", typeof(CraftingStation)).GetComponent<CraftingStation>();
            forge.m_name = "$piece_forge";
            odb.m_recipes.Add(new Recipe { m_item = odb.GetItemPrefab("AxeBerzerkr").GetComponent<ItemDrop>(), m_craftingStation = forge });
            odb.m_recipes.Add(new Recipe { m_item = odb.GetItemPrefab("AxeIron").GetComponent<ItemDrop>(), m_craftingStation = bench });
            var gui = new GameObject("InventoryGui", typeof(InventoryGui)).GetComponent<InventoryGui>();
            // RepairOneItem is private, so it is called by reflection.
            void Repair() => AccessTools.Method(typeof(InventoryGui), "RepairOneItem").Invoke(gui, null);
            p.m_currentStation = bench;
            Repair();
            Assert.Equal(40f, c.m_durability);
            p.m_currentStation = forge;
            Repair();
            // Both halves go back to full, 300 and 200, so the carrier reads 100; the left half's
            // maximum is thus 200, which makes its earlier 180 the stronger 90%.
            Assert.Equal(100f, c.m_durability);
            Assert.Equal((300f, 200f), (PairCore.ReadHalf(c.m_customData, "R").Dur, PairCore.ReadHalf(c.m_customData, "L").Dur));

            // Split removes the carrier and puts both axes back in the inventory; on failure msg
            // carries the reason shown by the assert.
            Assert.True(PairCore.Split(p, c, out string msg), msg);
            Assert.False(inv.ContainsItem(c));
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            ItemDrop.ItemData r2 = all.Find(i => i.m_dropPrefab.name == "AxeBerzerkr"), l2 = all.Find(i => i.m_dropPrefab.name == "AxeIron");
            Assert.Equal((3, 2, 300f, "Ann|a;=%"), (r2.m_quality, r2.m_variant, r2.m_durability, r2.m_crafterName));
            Assert.Equal((200f, "x;y", "fire"), (l2.m_durability, l2.m_customData["rune"], l2.m_customData["epicloot_magic"]));
            Assert.False(r2.m_customData.ContainsKey("epicloot_magic"));
        }
    }
}
