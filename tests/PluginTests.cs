/*
 * Runs the whole plugin through the Game host. The tests cover load-time setup, the Alt+D panel
 * and the import errors it reports. They also cover frame-sequence playback, the overlay mesh and
 * its settings, and removing, repainting and clearing skins. Further cases check that skins
 * persist across runs in the config folder, that they reach layers created later, and what happens
 * on unload. The panel is driven only through the GUI stub: click names the button to press on the
 * next frame, typed fills the path field, and shown lists what was drawn.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using DysonShellSkin;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static Tests.Game;

namespace Tests
{
    public class PluginTests
    {
        /// <summary>
        /// These are the four methods the plugin hooks; the load test expects exactly one postfix
        /// owned by the plugin on each, and the unload test expects none.
        /// </summary>
        static readonly MethodBase[] Patched =
        {
            typeof(DysonSphereSegmentRenderer).GetMethod("DrawModels"), typeof(DysonSphereLayer).GetMethod("Import"),
            typeof(DysonSphere).GetMethod("AddLayerOnId"), typeof(DysonSphere).GetMethod("AddLayer"),
        };

        static bool IsPainted(DysonSphereLayer layer) => Painted(layer).Length > 0;

        [Fact]
        public void Load_KeepsControllerAndPatchesFourMethods()
        {
            using (var g = new Game())
            {
                Assert.Equal("DysonShellSkin.Controller", Object.FindObjectsOfType<SkinController>().Single().gameObject.name);
                // The predicate form of Single requires exactly one postfix whose owner is the
                // plugin GUID, so a second registration fails the test.
                foreach (var m in Patched) Assert.Single(Harmony.GetPatchInfo(m).Postfixes, p => p.owner == DysonShellSkinPlugin.GUID);
                Assert.Contains("v1.4.2 已加载", g.Log.ToString());
            }
        }

        [Fact]
        public void Panel_ImportsPictureToChosenLayer()
        {
            using (var g = new Game())
            {
                g.Press(KeyCode.LeftAlt, KeyCode.D);
                Assert.Contains("恒星: 0", GUI.shown);
                // Choosing a layer takes one frame before the import click; the import itself
                // needs two frames to report its status.
                GUI.click = "层2";
                g.Frames(1);
                GUI.typed = g.TopRedBottomBlue();
                GUI.click = "导入图片";
                g.Frames(2);
                // Layer 2 gets geo4 with 8192 cells and a band of -55° to 55°, and layer 1 stays
                // unpainted.
                Assert.Equal("已应用 · 层2 · 图 片.png · geo4 · 8192 格 · 纬度带 -55°~55°", ShellSkinApplier.StatusMessage);
                Assert.True(IsPainted(g.Sphere.layersIdBased[2]));
                Assert.False(IsPainted(g.Sphere.layersIdBased[1]));
                Assert.Contains(GUI.shown, s => s.StartsWith("[预览 400x126 · 贴图 2048x1024"));

                GUI.typed = Path.Combine(g.Dir, "没有.png");
                GUI.click = "导入图片";
                g.Frames(1);
                Assert.Equal("导入失败: 文件不存在", ShellSkinApplier.StatusMessage);
                // A second Alt+D closes the panel, so nothing is shown afterwards.
                g.Press(KeyCode.LeftAlt, KeyCode.D);
                Assert.Empty(GUI.shown);
            }
        }

        [Fact]
        public void ImportPicture_SaysWhyAFileIsRefused()
        {
            using (var g = new Game())
            {
                string bmp = Path.Combine(g.Dir, "a.bmp"), broken = Path.Combine(g.Dir, "坏.png");
                File.WriteAllText(bmp, "x");
                File.WriteAllText(broken, "不是图片");
                // The .bmp file is refused by its extension before any decoding is tried; the
                // broken .png passes that check and fails in the decoder. Neither failure adds a
                // record.
                ShellSkinApplier.ApplyImageToLayer(0, 1, bmp);
                Assert.Equal("导入失败: 仅支持 PNG/JPG 图片", ShellSkinApplier.StatusMessage);
                ShellSkinApplier.ApplyImageToLayer(0, 1, broken);
                Assert.Equal("导入失败: 图片解码失败(仅支持 PNG/JPG)", ShellSkinApplier.StatusMessage);
                Assert.Empty(SkinStore.Records);
            }
        }

        [Fact]
        public void Frames_PlayInALoopOnTheOverlay()
        {
            using (var g = new Game())
            {
                // The three solid 8x8 frames sit in one folder whose name contains a space;
                // ApplyFramesToLayer takes the folder, not a file.
                var frames = new[] { Red, Green, Blue }.Select((c, i) => g.Png("帧 序列/f" + i + ".png", 8, 8, (x, y) => c)).ToArray();
                ShellSkinApplier.ApplyFramesToLayer(0, 1, Path.GetDirectoryName(frames[0]));
                Assert.Equal("已应用 · 层1 · 帧序列 3 帧 · 10fps 循环", ShellSkinApplier.StatusMessage);
                // At 10 fps over three frames, 0.05 s falls in frame 0, 0.15 s in frame 1, 0.25 s
                // in frame 2, and 0.35 s wraps back to frame 0, hence Red, Green, Blue, Red. The
                // Select is lazy and runs only when ToArray is called below.
                var seen = new[] { 0.05f, 0.15f, 0.25f, 0.35f }.Select(t =>
                {
                    Time.time = t - 1f / 60f;
                    g.Frames(1);
                    return Overlay(0.5f, 0.5f);
                });
                Assert.Equal(new[] { Red, Green, Blue, Red }, seen.ToArray());
            }
        }

        [Fact]
        public void Overlay_DrawsBakedMapAtConfiguredOpacity()
        {
            using (var g = new Game("[高清叠加]\n不透明度 = 0.5\n"))
            {
                ShellSkinApplier.ApplyImageToLayer(0, 2, g.TopRedBottomBlue());
                g.Frames(1);
                var (mesh, matrix, mat) = Graphics.drawn.Single();
                // 385 × 193 = 74305 vertices, more than 16-bit indices can address, so the mesh
                // must use UInt32 indices.
                Assert.Equal(385 * 193, mesh.vertices.Length);
                Assert.Equal(UnityEngine.Rendering.IndexFormat.UInt32, mesh.indexFormat);
                // The scale equals layer 2's orbit radius, 2000 × 2.
                Assert.Equal(4000f, matrix.lossyScale.x);
                Assert.Equal(0.5f, mat.color.a);
                Assert.Same(ShellSkinApplier.GetRuntimeTexture(SkinStore.TryGet(0, 2)), mat.mainTexture);
                // No overlay is drawn on the starmap.
                g.Frames(1, ERenderPlace.Starmap);
                Assert.Empty(Graphics.drawn);
            }
        }

        [Fact]
        public void Panel_RemovesRepaintsAndClearsSkins()
        {
            using (var g = new Game())
            {
                string pic = g.TopRedBottomBlue();
                ShellSkinApplier.ApplyImageToLayer(0, 1, pic);
                ShellSkinApplier.ApplyImageToLayer(0, 2, pic);
                g.Press(KeyCode.LeftAlt, KeyCode.D);
                GUI.click = "层1";
                g.Frames(1);
                GUI.click = "移除本层";
                g.Frames(1);
                Assert.Equal("已移除层1的外观", ShellSkinApplier.StatusMessage);
                Assert.Equal(2, SkinStore.Records.Single().layerId);

                g.Sphere.layersIdBased[2].SetPaintingGrid(0);   // 擦掉层 2 的涂装;层 1 重新读档(移除不擦涂装)
                g.Load(1);
                GUI.click = "重贴全部";
                // Repaint-all reapplies only the stored skins, so layer 2 is painted again and
                // layer 1, whose skin was removed, stays bare.
                g.Frames(1);
                Assert.True(IsPainted(g.Sphere.layersIdBased[2]));
                Assert.False(IsPainted(g.Sphere.layersIdBased[1]));

                GUI.click = "清除全部";
                // Clearing takes two frames, and afterwards no overlay is drawn.
                g.Frames(2);
                Assert.Equal("已清除全部外观", ShellSkinApplier.StatusMessage);
                Assert.Empty(SkinStore.Records);
                Assert.Empty(Graphics.drawn);
            }
        }

        [Fact]
        public void Skins_ComeBackInTheNextRun()
        {
            string dir, folder;
            using (var g = new Game())
            {
                dir = g.Dir;
                folder = Path.GetDirectoryName(g.Png("帧 序列/f0.png", 8, 8, (x, y) => Green));
                ShellSkinApplier.ApplyImageToLayer(0, 2, g.TopRedBottomBlue());
                ShellSkinApplier.ApplyFramesToLayer(0, 1, folder);
                ShellSkinApplier.ApplyImageToLayer(0, 3, g.TopRedBottomBlue("三.png"));
                ShellSkinApplier.RemoveLayerSkin(0, 3);
            }
            SkinStore.Records.Clear();   // 新的一局:内存里什么都没有
            // The second Game reuses the same config folder, so everything it restores comes from
            // the files the first run left there.
            using (var g = new Game(dir: dir))
            {
                var colours = Painted(g.Sphere.layersIdBased[2]).Select(p => p.c).ToArray();
                Assert.Contains(Red, colours);
                Assert.Contains(Blue, colours);
                Assert.Equal(Path.Combine(dir, "图 片.png"), SkinStore.TryGet(0, 2).imagePath);
                var frames = SkinStore.TryGet(0, 1);
                Assert.True(frames.isFrames);
                Assert.Equal(folder, frames.framesPath);
                // Layer 3 was removed before the first run ended, so it has no record and a
                // freshly loaded layer 3 stays unpainted.
                Assert.Null(SkinStore.TryGet(0, 3));
                Assert.False(IsPainted(g.Load(3)));
            }
        }

        [Fact]
        public void StoredSkins_ReachNewLayersAndPolledLayers()
        {
            using (var g = new Game())
            {
                string pic = g.TopRedBottomBlue();
                // Only layers 1 and 2 exist, so the skins for 3, 5 and 6 are only stored; the
                // status reports the last call, layer 6.
                foreach (int id in new[] { 3, 5, 6 }) ShellSkinApplier.ApplyImageToLayer(0, id, pic);
                Assert.Equal("图片已导入,但 层6尚未建成(先在编辑器里建层)", ShellSkinApplier.StatusMessage);
                // AddLayer and AddLayerOnId are hooked, so the layers they create are painted from
                // the stored skins at once.
                Assert.True(IsPainted(g.Sphere.AddLayer(8000f)));
                Assert.True(IsPainted(g.Sphere.AddLayerOnId(5, 10000f)));
                g.Frames(1);
                var polled = g.Sphere.layersIdBased[6] = new DysonSphereLayer(g.Sphere) { id = 6 };   // 建成而没经过钩子
                // Layer 6 never passes a hook, so it gets painted only because the plugin finds it
                // on its own within these 61 frames.
                g.Frames(61);
                Assert.True(IsPainted(polled));
            }
        }

        [Fact]
        public void Unload_StopsTheOverlayAndRemovesThePatches()
        {
            // No using block, because the test runs a frame after Dispose; by then the patches are
            // gone and nothing is drawn.
            var g = new Game();
            ShellSkinApplier.ApplyImageToLayer(0, 1, g.TopRedBottomBlue());
            g.Frames(1);
            Assert.Single(Graphics.drawn);
            g.Dispose();
            Assert.All(Patched, m => Assert.Empty(Harmony.GetPatchInfo(m).Postfixes));
            g.Frames(1);
            Assert.Empty(Graphics.drawn);
        }
    }
}
