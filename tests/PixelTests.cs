/*
 * Drives armour recolouring, the item preview, the player preview camera and bone attachment
 * through an in-process engine host, and asserts exact pixels, camera positions and hierarchy.
 * Each test opens a Host for its whole body and builds fixtures with the helpers at the end. Tex
 * and GreyPng make textures and role maps, Item and AddModel make renderers with known bounds,
 * Read samples a texture through the GPU, and Near compares vectors. Wakes counts Awake calls, so
 * a test can tell whether a clone's scripts ran.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace ValheimArmory.Tests
{
    public class PixelTests
    {
        [Fact]
        public void J13_RecolourSwapsClonedTexturesPixelByPixelTintsIconAndLogsMissingMaps()
        {
            using var h = new Host();
            // the zip's top folder has its own name, so FindDir has to search for the RoleMaps folder
            string dir = Path.Combine(h.Folder, "BepInEx", "plugins", "pack-1.0", "RenvitroArmoryAssets", "assets", "RoleMaps");
            Directory.CreateDirectory(dir);
            // Palette table with tab-separated id, kind and roles: rust is a plain palette giving
            // leather #804020, and moth is a wing palette giving cloth #406080. The leading # line
            // is a header.
            File.WriteAllText(Path.Combine(dir, "palettes.tsv"), "# id\tkind\troles\nrust\tplain\tleather=#804020:1\nmoth\twing\tcloth=#406080:1\n");
            // PNG rows run top-down: the top half is skin (never recoloured), the bottom half leather
            File.WriteAllBytes(Path.Combine(dir, "tex_Tunic_roleid.png"), GreyPng(8, 8, (x, row) => row < 4 ? 1 : 6));
            // The MothWing map gives every pixel the same role id.
            File.WriteAllBytes(Path.Combine(dir, "tex_MothWing_roleid.png"), GreyPng(8, 8, (x, row) => 14));

            // Texture2D row y=0 is the bottom, so the grey rows y<4 line up with the leather half
            // of the PNG map and the tan rows line up with the skin half. The grey alternates 100
            // and 150 across x, for a mean of 125.
            var tunicTex = Tex("Tunic_d", (x, y) => y < 4 ? Grey(x % 2 == 0 ? 100 : 150) : new Color32(200, 150, 120, 255));
            tunicTex.Apply(false, true);                     // as game textures are: read back through a render texture
            GameObject tunic = Item("Tunic", tunicTex, out Material tunicMat);
            var armour = new Material(Shader.Find("Custom/Player"));
            // The armour material's _ChestTex has no role map in the folder, and EndPass reports
            // this later.
            armour.SetTexture("_ChestTex", Tex("ArmorTunic", (x, y) => Grey(90)));
            var data = new ItemDrop.ItemData.SharedData
            {
                m_itemType = ItemDrop.ItemData.ItemType.Chest, m_armorMaterial = armour,
                m_icons = new[] { Sprite.Create(Tex("TunicIcon", (x, y) => Grey(128)), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f)) },
            };

            // Apply returns true for a recoloured item. The checks below show that it puts a new
            // material on the renderer and leaves the original material, that material's texture
            // and the armour material in place.
            Assert.True(ArmourRecolour.Apply(tunic, data, "rust"));
            Material made = tunic.GetComponentInChildren<MeshRenderer>().sharedMaterial;
            Assert.NotSame(tunicMat, made);
            Assert.Same(tunicTex, tunicMat.mainTexture);
            // Read returns pixels bottom row first. So px[0] and px[1] are (0,0) and (1,0) in the
            // leather half, and px[56] is (0,7), top-left in the skin half.
            Color32[] px = Read(made.mainTexture);
            // leather keeps its shading against the role's mean luma: 100/125 and 150/125 of #804020
            Assert.Equal(new Color32(102, 51, 26, 255), px[0]);
            // At 150/125: 153.6 → 154, 76.8 → 77 and 38.4 → 38.
            Assert.Equal(new Color32(154, 77, 38, 255), px[1]);
            // The top-row pixel lies in the skin role and keeps its original colour.
            Assert.Equal(new Color32(200, 150, 120, 255), px[7 * 8]);
            Assert.Same(armour, data.m_armorMaterial);
            // the icon is tinted with the leather colour, its grey shading on top
            Assert.Equal(new Color32(132, 76, 47, 255), (Color32)data.m_icons[0].texture.GetPixel(0, 0));

            // wing palette: shading, the embedded grain and the veins around #406080 (the shading path would give it flat)
            GameObject wing = Item("MothWing", Tex("MothWing_d", (x, y) => Grey(230)), out _);
            // The wing item's shared data carries no armour material and no icons, and Apply still
            // returns true.
            Assert.True(ArmourRecolour.Apply(wing, new ItemDrop.ItemData.SharedData { m_itemType = ItemDrop.ItemData.ItemType.Shoulder }, "moth"));
            px = Read(wing.GetComponentInChildren<MeshRenderer>().sharedMaterial.mainTexture);
            Assert.Equal(new Color32(88, 120, 152, 255), px[0]);
            Assert.Equal(new Color32(76, 108, 140, 255), px[5]);
            Assert.Equal(new Color32(95, 127, 159, 255), px[6 * 8 + 3]);

            // EndPass writes one summary line for the pass: counts of items, textures and vanilla
            // sources, then the textures that had no role map.
            ArmourRecolour.EndPass();
            // Tunic and MothWing each produced one texture, while the armour texture is listed
            // under its Overlay_ name and kept as it was.
            Assert.Contains(h.Log, l => l.StartsWith("[looks] armour recolour: 2 item(s), 2 texture(s) from 2 vanilla source(s)")
                                        && l.EndsWith("no role map for: Overlay_ArmorTunic_roleid.png (Tunic, vanilla kept)."));
        }

        [Fact]
        public void J14_ItemPreviewStagesModelAndDecorAndOrbitsTheCamera()
        {
            using var h = new Host();
            // AddModel gives the SwordIron and AxeIron prefabs renderers with known bounds for the
            // preview to frame.
            ObjectDB odb = Session.World();
            AddModel(odb.GetItemPrefab("SwordIron"), new Vector3(0f, 0.4f, 0f), new Vector3(0.6f, 0.8f, 0f));
            AddModel(odb.GetItemPrefab("AxeIron"), Vector3.zero, new Vector3(1f, 0.2f, 0.2f));
            odb.GetItemPrefab("SwordIron").AddComponent<Wakes>();
            Wakes.Count = 0;
            // Before any Sync nothing is staged, so Render leaves Cam null.
            ItemPreview.Render();
            Assert.Null(ItemPreview.Cam);

            // Stages SwordIron with AxeIron as decor in slot 3 at a 0.1 m offset.
            ItemPreview.Sync("SwordIron", new List<VgAttach.ItemDecor> { new VgAttach.ItemDecor { slot = 3, prefab = "AxeIron", pos = new Vector3(0f, 0.1f, 0f) } });
            Assert.Equal(0, Wakes.Count);                    // the clone's scripts go before it is activated
            Assert.Same(ItemPreview.Texture, ItemPreview.Cam.targetTexture);
            Assert.Equal(360, ItemPreview.Texture.width);
            // The stage sits at a height of 21000, so slot 3's decor is at 21000 + 0.1.
            Near(new Vector3(0f, 21000.1f, 0f), ItemPreview.DecorWorld(3).Value, 0.01f);
            ItemPreview.Rotate(30f, 20f);                    // yaw 150 -> 180, pitch 10 -> -10
            ItemPreview.Zoom(1f);                            // 2.2 -> 1.9, radius 0.5: 0.95 from the centre
            ItemPreview.Render();
            // Worked: at yaw 180 and pitch -10, the camera sits 0.95 × sin 10° = 0.164966 below
            // the centre (0, 21000.4, 0) and 0.95 × cos 10° = 0.935567 out along +z.
            Near(new Vector3(0f, 21000.4f - 0.164966f, 0.935567f), ItemPreview.Cam.transform.position, 0.01f);
            // CamForward points from the camera back at the centre: (0, sin 10°, -cos 10°).
            Near(new Vector3(0f, 0.173648f, -0.984808f), ItemPreview.CamForward);

            // An empty decor list removes slot 3's decor.
            ItemPreview.Sync("SwordIron", new List<VgAttach.ItemDecor>());
            Assert.Null(ItemPreview.DecorWorld(3));
        }

        [Fact]
        public void J15_PreviewRendererOrbitsPlayerBoundsAndConvertsPanelPoints()
        {
            using var h = new Host();
            // Non-local player at x 5. The body bounds have centre (0,1,0) and extents
            // (0.4,1,0.3), which make the framed centre (5,1,0) and the radius sqrt(0.16 + 1 +
            // 0.09) = sqrt(1.25) ≈ 1.118034.
            Player p = Session.SpawnPlayer(Session.World(), new Vector3(5f, 0f, 0f), false);
            SkinnedMeshRenderer body = p.GetComponentInChildren<VisEquipment>().m_bodyModel;
            body.localBounds = new Bounds(new Vector3(0f, 1f, 0f), new Vector3(0.8f, 2f, 0.6f));
            // Layer 9 is set so that a check after Render can confirm the body's layer is
            // unchanged.
            body.gameObject.layer = 9;
            PreviewRenderer.Show(p);
            PreviewRenderer.SetAspect(800, 400);
            Assert.Equal(2f, PreviewRenderer.Cam.aspect);
            PreviewRenderer.SetView(0);
            PreviewRenderer.Zoom(1f);                        // 2.4 -> 2.1 times radius sqrt(1.25)
            PreviewRenderer.Render();
            // Worked: distance 2.1 × 1.118034 = 2.347871. At pitch 8° and yaw 0 this gives
            // 2.347871 × sin 8° = 0.326761 up and 2.347871 × cos 8° = 2.325022 back along -z.
            Near(new Vector3(5f, 1f + 0.326761f, -2.325022f), PreviewRenderer.Cam.transform.position);
            Assert.Equal(9, body.gameObject.layer);

            // a left drag over the panel turns the orbit: yaw 0 -> 90 and, inverted, pitch 8 -> 8
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            var panel = new GameObject("Preview", typeof(RectTransform), typeof(RawImage), typeof(PreviewInput));
            panel.transform.SetParent(canvas.transform, false);
            ((RectTransform)panel.transform).sizeDelta = new Vector2(800f, 400f);
            // A 90-pixel horizontal drag that starts inside the centred panel.
            PointerInput.Drag(new Vector2(900f, 540f), new Vector2(990f, 540f));
            PreviewRenderer.Render();
            // At yaw 90 the same offset lies along -x instead of -z.
            Near(new Vector3(5f - 2.325022f, 1f + 0.326761f, 0f), PreviewRenderer.Cam.transform.position);

            var rect = new Rect(100f, 50f, 800f, 400f);
            // The orbit centre projects to the middle of the 800×400 rect placed at (100, 50),
            // which is (500, 250).
            Assert.True(PreviewRenderer.WorldToPanel(new Vector3(5f, 1f, 0f), rect, out Vector2 mid));
            Near(new Vector3(500f, 250f, 0f), mid);
            var pt = new Vector3(5f, 1.4f, 0.3f);
            Assert.True(PreviewRenderer.WorldToPanel(pt, rect, out Vector2 at));
            Ray ray = PreviewRenderer.PanelRay(at, rect);
            // PanelRay inverts WorldToPanel: the ray through the projected point passes through
            // pt, so its direction is parallel to pt minus the origin.
            Assert.True(Vector3.Cross(ray.direction, pt - ray.origin).magnitude < 1e-3f);
            // (-5,1,0) lies behind the camera, which stands near x 2.675 looking toward +x, so the
            // point has no panel position.
            Assert.False(PreviewRenderer.WorldToPanel(new Vector3(-5f, 1f, 0f), rect, out _));

            PreviewRenderer.CenterOn(new Vector3(5f, 2f, 0f));
            PreviewRenderer.Render();
            // The expected distance is now 2 radii: 2 × 1.118034 × cos 8° back along -x and 2 ×
            // 1.118034 × sin 8° up from the new centre (5,2,0), with yaw and pitch unchanged.
            Near(new Vector3(5f - 2f * 1.118034f * 0.990268f, 2f + 2f * 1.118034f * 0.139173f, 0f), PreviewRenderer.Cam.transform.position);
        }

        [Fact]
        public void J16_AttachPlacesHolderUnderBoneAndFallsBackToDropModel()
        {
            using var h = new Host();
            ObjectDB odb = Session.World();
            VisEquipment ve = Session.SpawnPlayer(odb, Vector3.zero, false).GetComponentInChildren<VisEquipment>();
            Transform body = ve.m_bodyModel.transform;
            // Gives the skinned mesh three bones: the two hand attach points and Head.
            ve.m_bodyModel.bones = new[] { body.Find("RightHand_Attach"), body.Find("LeftHand_Attach"), body.Find("Head") };
            Assert.True(VgAttach.Ready());
            Assert.Equal("Head", VgAttach.BoneNames(ve)[^1]);
            Assert.DoesNotContain("RightHand_Attach", VgAttach.BoneNames(ve));

            // After the prefab name come an index passed as 0, the bone name, local position,
            // rotation and a uniform scale. The holder goes under the named bone, with the
            // prefab's attach child cloned inside it.
            GameObject held = VgAttach.SpawnAttached(ve, "SwordIron", 0, "Head", new Vector3(0f, 0.2f, 0.1f), Vector3.zero, 2f);
            Assert.Equal("RPG_Decor", held.name);
            Assert.Same(body.Find("Head"), held.transform.parent);
            Near(new Vector3(0f, 0.2f, 0.1f), held.transform.localPosition);
            Near(new Vector3(2f, 2f, 2f), held.transform.localScale);
            Assert.Equal("attach(Clone)", held.transform.GetChild(0).name);
            // A bone name that is not on the mesh gives null.
            Assert.Null(VgAttach.SpawnAttached(ve, "SwordIron", 0, "Tail", Vector3.zero, Vector3.zero, 1f));

            // AxeIron's attach child renders nothing: the holder gets the stripped drop model, sized to 0.18 m
            GameObject axe = odb.GetItemPrefab("AxeIron");
            UnityEngine.Object.DestroyImmediate(axe.transform.Find("attach").GetComponent<MeshRenderer>());
            // The replacement model is 1 m long on x, and the drop clone's expected scale for it
            // is 0.18.
            AddModel(axe, Vector3.zero, new Vector3(1f, 0.1f, 0.05f));
            axe.AddComponent<Wakes>();
            Wakes.Count = 0;
            GameObject holder = VgAttach.SpawnAttached(ve, "AxeIron", 0, "LeftHand_Attach", Vector3.zero, Vector3.zero, 1f);
            // No Awake call: the drop model's scripts do not run when it is cloned into the
            // holder.
            Assert.Equal(0, Wakes.Count);
            EngineHost.RunFrame();
            GameObject drop = holder.transform.GetChild(0).gameObject;
            Assert.Equal("AxeIron(Clone)", drop.name);
            // The drop clone has lost its ItemDrop component.
            Assert.Null(drop.GetComponent<ItemDrop>());
            Near(new Vector3(0.18f, 0.18f, 0.18f), drop.transform.localScale);
        }

        /// <summary>
        /// Counts Awake calls across all instances through a static counter that every test and
        /// prefab shares. Each test zeroes it right before the step it checks.
        /// </summary>
        private sealed class Wakes : MonoBehaviour
        {
            internal static int Count;
            private void Awake() => Count++;
        }

        /// <summary>
        /// Adds a child renderer with the given local bounds, so code that sizes or frames a prefab
        /// has a known box to work from.
        /// </summary>
        private static void AddModel(GameObject prefab, Vector3 center, Vector3 size)
        {
            var model = new GameObject("model", typeof(MeshRenderer));
            model.transform.SetParent(prefab.transform, false);
            model.GetComponent<MeshRenderer>().localBounds = new Bounds(center, size);
        }

        /// <summary>
        /// Builds a root with one child MeshRenderer using a Custom/Creature material, with tex as
        /// main texture and a white colour. The material comes back through mat so a test can
        /// compare it with what recolouring puts on the renderer.
        /// </summary>
        private static GameObject Item(string name, Texture2D tex, out Material mat)
        {
            mat = new Material(Shader.Find("Custom/Creature")) { name = name };
            mat.mainTexture = tex;
            mat.color = Color.white;
            var go = new GameObject(name);
            var model = new GameObject("model", typeof(MeshRenderer));
            model.transform.SetParent(go.transform, false);
            model.GetComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        private static Color32 Grey(int v) => new Color32((byte)v, (byte)v, (byte)v, 255);

        /// <summary>
        /// Fills an 8×8 RGBA32 texture from px(x, y): index i gives x = i % 8 and y = i / 8, with
        /// row 0 at the bottom. Point filtering keeps sampled pixels exact.
        /// </summary>
        private static Texture2D Tex(string name, Func<int, int, Color32> px)
        {
            var t = new Texture2D(8, 8, TextureFormat.RGBA32, false) { name = name, filterMode = FilterMode.Point };
            var all = new Color32[64];
            for (int i = 0; i < 64; i++) all[i] = px(i % 8, i / 8);
            t.SetPixels32(all);
            t.Apply();
            return t;
        }

        // what a shader samples: blitted and read back, since the recoloured copies are not readable
        private static Color32[] Read(Texture t)
        {
            // Temporary render texture of the same size; Blit copies t into it on the GPU.
            var rt = RenderTexture.GetTemporary(t.width, t.height);
            Graphics.Blit(t, rt);
            // ReadPixels reads from the active render texture, so rt has to be made active first.
            RenderTexture.active = rt;
            var copy = new Texture2D(t.width, t.height, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0, 0, t.width, t.height), 0, 0);
            RenderTexture.ReleaseTemporary(rt);
            // Pixels come back bottom row first, at index y * width + x.
            return copy.GetPixels32();
        }

        // 8-bit grey PNG (CRCs left zero; the role-map reader does not check them)
        private static byte[] GreyPng(int w, int hgt, Func<int, int, int> id)
        {
            var raw = new MemoryStream();
            // Each scanline is a 0 filter byte followed by one byte per pixel from id(x, row),
            // with row 0 at the top. leaveOpen keeps raw readable after the zlib stream flushes on
            // dispose.
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
                for (int row = 0; row < hgt; row++) { z.WriteByte(0); for (int x = 0; x < w; x++) z.WriteByte((byte)id(x, row)); }
            var png = new MemoryStream();
            // The fixed eight-byte PNG signature.
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            void Chunk(string type, byte[] data)
            {
                // Chunk layout: a big-endian 4-byte data length, the ASCII type, the data, then
                // the 4-byte CRC field.
                png.Write(new[] { (byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length });
                png.Write(System.Text.Encoding.ASCII.GetBytes(type)); png.Write(data); png.Write(new byte[4]);
            }
            // IHDR stores width and height as big-endian 32-bit values with only the low byte
            // written, so sizes must stay below 256. Then come bit depth 8 and zeros for colour
            // type (greyscale), compression, filter and interlace.
            Chunk("IHDR", new byte[] { 0, 0, 0, (byte)w, 0, 0, 0, (byte)hgt, 8, 0, 0, 0, 0 });
            Chunk("IDAT", raw.ToArray());
            Chunk("IEND", new byte[0]);
            return png.ToArray();
        }

        /// <summary>
        /// Passes when the two vectors are closer than tolerance, and shows both in the failure
        /// message.
        /// </summary>
        private static void Near(Vector3 want, Vector3 got, float tolerance = 1e-3f) =>
            Assert.True((want - got).magnitude < tolerance, "expected " + want + ", got " + got);
    }
}
