/*
 * Checks the config-file painting options end to end. Each test builds a Game from a config text
 * and applies a picture to layer 1 of star 0. It then reads back the layer's paintingData, the
 * status message or the captured log. The cases cover grid choice, the cell cap, picture
 * orientation, the latitude band, flips, downscaling and the grid dump.
 */
using System;
using System.IO;
using System.Linq;
using DysonShellSkin;
using UnityEngine;
using Xunit;
using static Tests.Game;

namespace Tests
{
    // 配置文件里的涂装选项,以及图片方向、网格档位与图片替换帧序列
    public class PaintingTests
    {
        /// <summary>
        /// Star 0, layer 1; the layer is looked up again by id after the call, and its paintingData
        /// carries the result.
        /// </summary>
        static DysonSphereLayer Import(Game g, string pic)
        {
            ShellSkinApplier.ApplyImageToLayer(0, 1, pic);
            return g.Sphere.layersIdBased[1];
        }

        static Color32[] PaintWith(string cfg, Func<Game, string> pic)
        {
            // The Game is disposed on return, but the returned paintingData array stays readable.
            using (var g = new Game(cfg)) return Import(g, pic(g)).paintingData;
        }

        // 已涂格子里颜色判断与另一次涂装相反的比例
        static double Swapped(Color32[] a, Color32[] b, Func<Color32, bool> isRed)
            => (double)a.Zip(b, (p, q) => p.a > 0 && isRed(p) != isRed(q)).Count(s => s) / a.Count(p => p.a > 0);

        [Fact]
        public void AutoMode_TakesDensestGridWithinTheCellCap()
        {
            // 模式 2 有 2048 格,模式 3 有 8192 格
            using (var g = new Game("[涂装]\n最大格子数 = 3000\n"))
                Assert.Equal(2, Import(g, g.TopRedBottomBlue()).paintingGridMode);
        }

        [Fact]
        public void ForcedMode_PaintsThatGrid()
        {
            using (var g = new Game("[涂装]\n网格模式 = 2\n"))
            {
                var layer = Import(g, g.TopRedBottomBlue());
                Assert.Equal(2, layer.paintingGridMode);
                Assert.Equal(2048, layer.paintingData.Length);
            }
        }

        [Fact]
        public void GridOverTheCap_IsNotPaintedAndSaysSo()
        {
            using (var g = new Game("[涂装]\n最大格子数 = 100\n"))
            {
                Assert.Empty(Painted(Import(g, g.TopRedBottomBlue())));
                Assert.Equal("图片已导入,但 涂装未执行(图片未就绪或格子数超限,详见日志)", ShellSkinApplier.StatusMessage);
                Assert.Contains("有 800 格,超过上限 100", g.Log.ToString());
            }
        }

        [Fact]
        public void Picture_StandsUprightInPaintAndOverlay()
        {
            using (var g = new Game())
            {
                var cells = Painted(Import(g, g.TopRedBottomBlue()));
                // The top half of the picture is red, so every cell north of the equator must come
                // out red-dominant, and every cell south of it blue-dominant.
                Assert.All(cells, p => Assert.Equal(p.lat > 0, p.c.r > p.c.b));
                // One frame is needed before Graphics.drawn holds the overlay material that
                // Overlay samples.
                g.Frames(1);
                Assert.Equal(Red, Overlay(0.5f, 0.7f));
                Assert.Equal(Blue, Overlay(0.5f, 0.3f));
            }
        }

        [Fact]
        public void PictureAfterFrames_IsPaintedAgainAfterReload()
        {
            using (var g = new Game())
            {
                ShellSkinApplier.ApplyFramesToLayer(0, 1, Path.GetDirectoryName(g.Png("帧/f0.png", 8, 8, (x, y) => Green)));
                // The picture replaces the frame sequence on layer 1; after a reload, the layer is
                // painted again, and the only overlay drawn uses the picture's runtime texture.
                Import(g, g.TopRedBottomBlue());
                Assert.NotEmpty(Painted(g.Load(1)));
                g.Frames(1);
                Assert.Same(ShellSkinApplier.GetRuntimeTexture(SkinStore.TryGet(0, 1)), Graphics.drawn.Single().material.mainTexture);
            }
        }

        [Fact]
        public void LatitudeBand_LeavesCellsOutsideTransparent()
        {
            using (var g = new Game("[涂装]\n纬度上限 = 30\n纬度下限 = -20\n"))
            {
                var cells = Painted(Import(g, g.TopRedBottomBlue()));
                Assert.NotEmpty(cells);
                Assert.All(cells, p => Assert.InRange(p.lat, -20f, 30f));
            }
        }

        [Fact]
        public void Flips_MirrorThePicture()
        {
            // The default config mirrors horizontally compared with 水平翻转 = false, while vertical
            // flip is off by default; over 90% of painted cells must change colour in each pair.
            var plain = PaintWith("[涂装]\n水平翻转 = false\n", g => g.LeftRedRightGreen());
            var flipH = PaintWith("", g => g.LeftRedRightGreen());
            Assert.True(Swapped(plain, flipH, c => c.r > c.g) > 0.9);
            var upright = PaintWith("", g => g.TopRedBottomBlue());
            var flipV = PaintWith("[涂装]\n垂直翻转 = true\n", g => g.TopRedBottomBlue());
            Assert.True(Swapped(upright, flipV, c => c.r > c.b) > 0.9);
        }

        [Fact]
        public void LargePicture_IsScaledDownToMaxSide()
        {
            using (var g = new Game("[图片]\n最大边长 = 64\n"))
            {
                // 256x128 shrinks to 64x32, which keeps the 2:1 ratio, and both colour halves must
                // survive the shrink.
                var colours = Painted(Import(g, g.LeftRedRightGreen(w: 256, h: 128))).Select(p => p.c).ToArray();
                Assert.Contains("图片过大,已缩放到 64x32", g.Log.ToString());
                Assert.Contains(Red, colours);
                Assert.Contains(Green, colours);
            }
        }

        [Fact]
        public void DebugLog_DumpsTheChosenGridIntoConfigFolder()
        {
            using (var g = new Game("[通用]\n调试日志 = true\n"))
            {
                // Under default settings, the chosen grid is mode 3, so the dump file carries the
                // suffix 3.
                string pic = g.TopRedBottomBlue(), dump = Path.Combine(g.Dir, "DysonShellSkin_grid_dump_3.txt");
                Import(g, pic);
                File.Delete(dump);   // 首次涂装不论开关都转储全部网格;之后只有调试日志会写
                Import(g, pic);
                Assert.StartsWith("mode=3 name=", File.ReadAllText(dump));
            }
        }
    }
}
