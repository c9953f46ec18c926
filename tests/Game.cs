/*
 * Hosts each test. The constructor points the plugin's config path at a fresh temporary folder, or
 * at a given one, and writes the config text there. It sends console output into Log and clears
 * leftover GUI input. It then starts the plugin, registers star 0 with one sphere in GameMain, and
 * loads layers 1 and 2 the way a save does. Frames drive DrawModels one frame at a time through
 * Application.RunFrame. Png writes test pictures. Painted and Overlay read back what the plugin
 * produced. Dispose quits the Application, which the tests expect to unload the plugin.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using DysonShellSkin;
using StbImageWriteSharp;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // 测试里的宿主:新的配置目录(可带配置文件),像加载器那样载入插件,像读档那样建层 1、2,再跑帧。
    internal sealed class Game : IDisposable
    {
        public static readonly Color32 Red = new Color32(255, 0, 0, 255), Green = new Color32(0, 255, 0, 255), Blue = new Color32(0, 0, 255, 255);
        public readonly string Dir;
        public readonly StringWriter Log = new StringWriter();
        public readonly DysonSphere Sphere;
        public readonly DysonSphereSegmentRenderer Renderer;

        /// <summary>
        /// An empty cfg writes an empty config file, so the plugin runs on its defaults; passing an
        /// earlier Dir starts a second run on the same stored files.
        /// </summary>
        public Game(string cfg = "", string dir = null)
        {
            Dir = dir ?? Directory.CreateTempSubdirectory().FullName;
            Paths.ConfigPath = Dir;
            File.WriteAllText(Path.Combine(Dir, DysonShellSkinPlugin.GUID + ".cfg"), cfg);
            Console.SetOut(Log);
            GUI.click = GUI.typed = null;
            // The plugin starts before the sphere and layers exist, so its hooks are already in
            // place when layers 1 and 2 are imported below.
            Chainloader.Start(typeof(DysonShellSkinPlugin).Assembly);
            var star = new StarData();
            Sphere = new DysonSphere(star);
            GameMain.data = new GameData { galaxy = new GalaxyData { stars = new[] { star } }, dysonSpheres = new[] { Sphere } };
            GameMain.localStar = star;
            Renderer = new DysonSphereSegmentRenderer(Sphere);
            Load(1);
            Load(2);
        }

        // 读档:按存档数据新建层并 Import
        public DysonSphereLayer Load(int id)
        {
            var ms = new MemoryStream();
            // A fresh layer is exported and then imported into a new layer object, so the Import
            // path runs as it does on a real load; the orbit radius is 2000 × id, giving 2000 for
            // layer 1 and 4000 for layer 2.
            new DysonSphereLayer(Sphere) { id = id, orbitRadius = 2000f * id }.Export(new BinaryWriter(ms));
            ms.Position = 0;
            var layer = new DysonSphereLayer(Sphere);
            layer.Import(new BinaryReader(ms));
            return layer;
        }

        public void Frames(int n, ERenderPlace place = ERenderPlace.Universe)
        {
            for (int i = 0; i < n; i++) Application.RunFrame(() => Renderer.DrawModels(place));
        }

        public void Press(params KeyCode[] keys)
        {
            Input.keysDown.UnionWith(keys);
            Frames(1);
        }

        public void Dispose() => Application.Quit();

        // 写一张 PNG;px(x, y) 的 y = 0 是图片最上一行
        public string Png(string name, int w, int h, Func<int, int, Color32> px)
        {
            // Bytes are RGBA, row by row with the top row first, as PNG stores them; the stub's
            // LoadImage flips them, so y = 0 here becomes Unity's top row.
            var data = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var c = px(x, y);
                    data[(y * w + x) * 4] = c.r; data[(y * w + x) * 4 + 1] = c.g; data[(y * w + x) * 4 + 2] = c.b; data[(y * w + x) * 4 + 3] = c.a;
                }
            string path = Path.Combine(Dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var s = File.Create(path)) new ImageWriter().WritePng(data, w, h, ColorComponents.RedGreenBlueAlpha, s);
            return path;
        }

        /// <summary>
        /// The default name contains a space and non-ASCII characters; with h = 32, rows 0–15 are
        /// red and rows 16–31 are blue.
        /// </summary>
        public string TopRedBottomBlue(string name = "图 片.png", int w = 64, int h = 32) => Png(name, w, h, (x, y) => y < h / 2 ? Red : Blue);
        public string LeftRedRightGreen(string name = "左右.png", int w = 64, int h = 32) => Png(name, w, h, (x, y) => x < w / 2 ? Red : Green);

        // 层上已涂格子:中心纬度(度)与颜色
        public static (float lat, Color32 c)[] Painted(DysonSphereLayer layer)
        {
            if (layer.paintingData == null) return new (float, Color32)[0];
            // Cell i is two triangles, which are indices i*6 to i*6+5; summing their six vertices
            // and normalizing gives the cell's direction, and asin of y in radians ÷ Deg2Rad gives
            // its latitude, so a straight-up sum gives 90°.
            var g = DysonSphereSegmentRenderer.paintingOverlayMeshes[layer.paintingGridMode];
            return Enumerable.Range(0, layer.paintingData.Length).Where(i => layer.paintingData[i].a > 0).Select(i =>
            {
                var sum = Enumerable.Range(i * 6, 6).Aggregate(Vector3.zero, (s, t) => s + g.vertices[g.triangles[t]]);
                return (Mathf.Asin(sum.normalized.y) / Mathf.Deg2Rad, layer.paintingData[i]);
            }).ToArray();
        }

        // 叠加上一帧画的第一个网格的贴图在 (u, v) 的颜色
        public static Color32 Overlay(float u, float v) => ((Texture2D)Graphics.drawn[0].material.mainTexture).GetPixelBilinear(u, v);
    }
}
