/*
 * Runs session-level systems in a simulated world. These are attachment specs published in a
 * player's ZDO and rebuilt on other players by distance band, the AI level-of-detail gate that
 * throttles far creatures, and creatures marked for simple combat, including the RPC path used
 * when the marking client does not own the creature. Until advances frames until a condition
 * holds, and Models lists the attached decor under a socket.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ValheimArmory.Tests
{
    public class WorldTests
    {
        // frames until cond holds (at most 6000 frames)
        private static bool Until(Func<bool> cond, float dt = 1f / 60f)
        {
            // Returns the condition's final value for the caller to assert on; the 6000-frame cap
            // keeps a failing test from hanging.
            for (int i = 0; i < 6000 && !cond(); i++) EngineHost.RunFrame(dt);
            return cond();
        }

        private static List<GameObject> Models(Transform socket)
        {
            var l = new List<GameObject>();
            // Only children named RPG_Decor count, and the implicit bool test on gameObject
            // excludes destroyed ones.
            foreach (Transform t in socket) if (t.gameObject && t.name == "RPG_Decor") l.Add(t.gameObject);
            return l;
        }

        [Fact]
        public void J7_PublishesOwnSpecsAndAttachesRemoteModelsByBand()
        {
            // Two specs on the (back) bone: an 'L' record with an offset and a rotation, and a 'D'
            // record at half scale.
            var specs = new List<AttachSpec>
            {
                new AttachSpec { kind = 'L', prefab = "AxeIron", bone = "(back)", pos = new Vector3(0f, 0.1f, 0f), rot = new Vector3(0f, 90f, 0f), scale = 1f },
                new AttachSpec { kind = 'D', prefab = "SwordIron", bone = "(back)", scale = 0.5f },
            };
            Func<List<AttachSpec>> source = () => specs;
            // SpecSources is static, so the source is added before the Host and removed in finally
            // whatever the outcome.
            VgAttach.SpecSources.Add(source);
            try
            {
                using (var h = new Host())
                {
                    ObjectDB odb = Session.World();
                    ZDO mine = Session.SpawnPlayer(odb, Vector3.zero, true).GetComponent<ZNetView>().GetZDO();
                    Player other = Session.SpawnPlayer(odb, new Vector3(10f, 0f, 0f), false);
                    VisEquipment ve = other.GetComponentInChildren<VisEquipment>();
                    ve.m_backMelee = new GameObject("BackMelee").transform;
                    ve.m_backMelee.SetParent(ve.transform, false);

                    // Records are joined by '|'. Each lists kind, prefab, a 0 field, bone,
                    // position xyz, rotation xyz and scale, in the order the specs were given.
                    const string blob = "L,AxeIron,0,(back),0,0.1,0,0,90,0,1|D,SwordIron,0,(back),0,0,0,0,0,0,0.5";
                    // The local player's ZDO receives the blob under RPG_bodyAtt.
                    Assert.True(Until(() => mine.GetString("RPG_bodyAtt") == blob));
                    // the other player's peer published the same set; within 24 m both models attach
                    other.GetComponent<ZNetView>().GetZDO().Set("RPG_bodyAtt", blob);
                    Assert.True(Until(() => Models(ve.m_backMelee).Count == 2));
                    List<GameObject> first = Models(ve.m_backMelee);
                    Session.Frames(60);
                    Assert.Equal(first, Models(ve.m_backMelee));          // same band and string: not rebuilt
                    // 24..48 m: weapons only
                    other.transform.position = new Vector3(30f, 0f, 0f);
                    Assert.True(Until(() => Models(ve.m_backMelee).Count == 1));
                    Assert.Equal(0.1f, Models(ve.m_backMelee)[0].transform.localPosition.y, 3);     // the 'L' record

                    // a change is written only while this client owns its player object
                    specs.RemoveAt(1);
                    // With ownership passed to peer 42, the shortened list is not written.
                    mine.SetOwner(42L);
                    Session.Frames(60);
                    Assert.Equal(blob, mine.GetString("RPG_bodyAtt"));
                    // Once this session owns the object again, the list without the 'D' spec is
                    // published.
                    mine.SetOwner(ZDOMan.GetSessionID());
                    Assert.True(Until(() => mine.GetString("RPG_bodyAtt") == "L,AxeIron,0,(back),0,0.1,0,0,90,0,1"));

                    // Turning LoadoutSync off removes the attached models within two frames and
                    // logs nothing tagged [Sync].
                    LoadoutSync.Enable.Value = false;
                    EngineHost.RunFrame();
                    EngineHost.RunFrame();
                    Assert.Empty(Models(ve.m_backMelee));
                    Assert.DoesNotContain(h.Log, l => l.Contains("[Sync]"));
                }
            }
            finally { VgAttach.SpecSources.Remove(source); }
        }

        [Fact]
        public void J9_GateSlowsFarIdleCreaturesAndPaysBackTheirTime()
        {
            using (var h = new Host())
            {
                ObjectDB odb = Session.World();
                // The local player anchors distances: near stands at 15 m and the six far
                // creatures at 100 m.
                Session.SpawnPlayer(odb, Vector3.zero, true);
                new GameObject("MonoUpdaters", typeof(MonoUpdaters));
                // The gate goes on at 7 creatures and off below 4.
                VgAiLod.LoadThreshold.Value = 7;
                VgAiLod.LoadThresholdOff.Value = 4;
                MonsterAI near = Session.SpawnCreature("Greyling", new Vector3(15f, 0f, 0f));
                var far = new List<MonsterAI>();
                var hurt = AccessTools.FieldRefAccess<BaseAI, float>("m_timeSinceHurt");
                for (int i = 0; i < 6; i++) far.Add(Session.SpawnCreature("Greyling", new Vector3(100f, 0f, i * 5f)));
                // Hurt timers start at 20 so the pay-back can be checked at the end.
                foreach (MonsterAI ai in far) hurt(ai) = 20f;
                float t0 = Time.time;

                // 7 creatures and 30 ms frames: the gate goes on, each far one thinks once every 4 ticks
                Assert.True(Until(() => VgAiLod.Crowd, 0.03f));
                // The counters are sampled only after eight more frames have run with the gate on.
                for (int i = 0; i < 8; i++) EngineHost.RunFrame(0.03f);
                long full = VgAiLod.RunsFull, thr = VgAiLod.RunsThrottled, skipped = VgAiLod.RunsSkipped, aims = VgAiLod.SteerAims;
                for (int i = 0; i < 40; i++) EngineHost.RunFrame(0.03f);
                // Worked over 40 frames: the near creature runs in full every frame (1 × 40 = 40).
                // Each far one runs once in 4 frames (6 × 10 = 60) and skips the other three (6 ×
                // 30 = 180).
                Assert.Equal(40, VgAiLod.RunsFull - full);
                Assert.Equal(60, VgAiLod.RunsThrottled - thr);
                Assert.Equal(180, VgAiLod.RunsSkipped - skipped);
                Assert.True(VgAiLod.SteerAims > aims);                  // walking on along the path between runs
                Assert.True(VgAiLod.IsThrottled(far[0]) && !VgAiLod.IsThrottled(near));

                // below LoadThresholdOff (after the hold) the gate goes off and every held-back tick is paid out
                for (int i = 0; i < 4; i++) UnityEngine.Object.Destroy(far[i].gameObject);
                // Destroying four leaves three creatures, under the off threshold of 4.
                Assert.True(Until(() => !VgAiLod.Crowd, 0.03f));
                skipped = VgAiLod.RunsSkipped;
                for (int i = 0; i < 10; i++) EngineHost.RunFrame(0.03f);
                Assert.Equal(skipped, VgAiLod.RunsSkipped);
                // far[5]'s hurt timer equals its starting 20 plus all elapsed game time, so no
                // throttled time was lost.
                Assert.Equal(20f + Time.time - t0, far[5].GetTimeSinceHurt(), 2);
            }
        }

        [Fact]
        public void J10_MarkedCreatureFightsPlayersAndTheTamedAttackerWithItsFieldsRestored()
        {
            using (var h = new Host())
            {
                // A raw host connection is opened before the world and accepted after one frame,
                // so the test can capture and replay routed RPCs.
                h.ConnectToRawHost();
                ObjectDB odb = Session.World();
                EngineHost.RunFrame();
                var server = h.AcceptRawHost();
                Player player = Session.SpawnPlayer(odb, Vector3.zero, true);
                new GameObject("MonoUpdaters", typeof(MonoUpdaters));
                // A threshold of 1 turns the gate on with just the two creatures.
                VgAiLod.LoadThreshold.Value = 1;
                VgCrowd.EscalateSeconds.Value = 60f;                 // level 1: only marked creatures go simple
                MonsterAI marked = Session.SpawnCreature("Greyling", new Vector3(5f, 0f, 0f));
                MonsterAI plain = Session.SpawnCreature("Greyling", new Vector3(-5f, 0f, 0f));
                var eaten = new List<ItemDrop>();
                // As owner of the creature, MarkSimple writes the flag straight into its ZDO.
                Assert.True(VgCrowd.MarkSimple(marked.GetComponent<Character>()));
                Assert.True(marked.GetComponent<ZNetView>().GetZDO().GetBool(VgCrowd.ZdoKey));
                Assert.True(Until(() => VgAiLod.Crowd, 0.03f));

                // both badly hurt: the plain one flees, the marked one has no flee threshold while it thinks
                foreach (MonsterAI m in new[] { marked, plain })
                {
                    // Each creature gets health 20, a flee threshold of 0.5, fear of fire, a 2 s
                    // circle interval and a shared consume list; these values are checked again
                    // after the fight.
                    m.GetComponent<Character>().m_health = 20f;
                    m.m_fleeIfLowHealth = 0.5f; m.m_afraidOfFire = true; m.m_circleTargetInterval = 2f; m.m_consumeItems = eaten;
                }
                int markedHits = marked.m_attacks, plainHits = plain.m_attacks;
                for (int i = 0; i < 150; i++) EngineHost.RunFrame(0.03f);
                Assert.True(marked.m_attacks > markedHits);
                Assert.Equal(plainHits, plain.m_attacks);
                Assert.True(marked.m_fleeIfLowHealth == 0.5f && marked.m_afraidOfFire && marked.m_circleTargetInterval == 2f && marked.m_consumeItems == eaten);

                // another creature's target is dropped and never picked; a tamed one that hits it is
                var target = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
                Character undead = new GameObject("Draugr", typeof(Character)).GetComponent<Character>();
                undead.m_faction = Character.Faction.Undead;
                undead.transform.position = marked.transform.position;
                target(marked) = undead;
                // One frame is enough for the undead target to be cleared.
                EngineHost.RunFrame(0.03f);
                Assert.Null(target(marked));
                Assert.True(Until(() => target(marked) != null, 0.03f));
                Assert.Same(player, target(marked));
                Character pet = new GameObject("Wolf", typeof(Character)).GetComponent<Character>();
                pet.m_tamed = true;
                pet.transform.position = marked.transform.position;
                // Damage dealt by the tamed wolf makes it the marked creature's next target.
                marked.GetComponent<Character>().Damage(1f, pet);
                Assert.True(Until(() => target(marked) == pet, 0.03f));

                // not the owner: the mark goes out as RPC VGC_MarkSimple, and the owner's handler from Awake writes it
                ZNetView view = plain.GetComponent<ZNetView>();
                // Ownership goes to peer 42, so this client no longer owns the plain creature.
                view.GetZDO().SetOwner(42L);
                ZPackage sent = null;
                server.Register<ZPackage>("RoutedRPC", (r, p) => sent = p);
                Assert.True(VgCrowd.MarkSimple(plain.GetComponent<Character>()));
                // Polls the server for up to 200 × 5 ms until the routed RPC arrives.
                for (int i = 0; i < 200 && sent == null; i++) { System.Threading.Thread.Sleep(5); server.Update(); }
                // The two leading long fields are skipped before reading the target ZDO id and the
                // method's stable hash.
                sent.ReadLong(); sent.ReadLong();
                Assert.Equal(view.GetZDO().m_uid, sent.ReadZDOID());
                Assert.Equal("VGC_MarkSimple".GetStableHashCode(), sent.ReadInt());
                // Nothing is written locally while another peer owns the ZDO.
                Assert.False(view.GetZDO().GetBool(VgCrowd.ZdoKey));
                view.ClaimOwnership();
                server.Invoke("RoutedRPC", sent);
                Assert.True(Until(() => view.GetZDO().GetBool(VgCrowd.ZdoKey)));
                server.Dispose();
            }
        }
    }
}
