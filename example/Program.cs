// 示例宿主(代替品,stand-in):代替游戏与 BepInEx。像加载器那样载入插件,像读档那样建一个小星系,
// 再跑游戏的帧循环;标准输入每行是玩家的一个操作,见 README。
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using DysonShellSkin;
using UnityEngine;

// BaseUnityPlugin builds its config path from Paths.ConfigPath in its constructor, and SkinStore
// keeps its file there, so this is set and created before Chainloader.Start.
Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
Directory.CreateDirectory(Paths.ConfigPath);
Chainloader.Start(typeof(DysonShellSkinPlugin).Assembly);

var stars = Enumerable.Range(0, 3).Select(i => new StarData { index = i }).ToArray();
// Each star gets one sphere, in star order, so dysonSpheres[i] belongs to star i;
// SkinController.DrawPanel looks spheres up by star index this way.
GameMain.data = new GameData { galaxy = new GalaxyData { stars = stars }, dysonSpheres = stars.Select(s => new DysonSphere(s)).ToArray() };
GameMain.localStar = stars[0];
var sphere = GameMain.data.dysonSpheres[0];
var renderer = new DysonSphereSegmentRenderer(sphere);
Load(new DysonSphereLayer(sphere) { id = 1, orbitRadius = 4000f });
Load(new DysonSphereLayer(sphere) { id = 2, orbitRadius = 6000f });
Frame(true);

string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    int sp = line.IndexOf(' '), frames = 1;
    // The line is split at the first space: "frames 30" gives cmd "frames" and arg "30". A line
    // without a space gets an empty arg.
    string cmd = sp < 0 ? line : line.Substring(0, sp), arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
    Console.WriteLine("> " + line);
    try
    {
        switch (cmd)
        {
            // The keys stay in Input.keysDown for the next frame only. An unknown key name throws
            // into the catch below, so no frame runs.
            case "press": foreach (var k in arg.Split(' ', StringSplitOptions.RemoveEmptyEntries)) Input.keysDown.Add(Enum.Parse<KeyCode>(k)); break;
            case "type": GUI.typed = arg; break;
            case "click": GUI.click = arg; break;
            case "frames": frames = int.Parse(arg); break;
            // Without an argument, the first free id gets radius 10000. With id n, the radius is
            // 2000 + 2000n, so "addlayer 3" gives 8000.
            case "addlayer": if (arg == "") sphere.AddLayer(10000f); else sphere.AddLayerOnId(int.Parse(arg), 2000f + 2000f * int.Parse(arg)); break;
            // ToArray copies the layers first because Import in Load writes a new layer object
            // into layersIdBased; every layer comes back unpainted.
            case "reload": foreach (var l in sphere.layersIdBased.Where(l => l != null).ToArray()) Load(l); break;
            case "show": Show(); continue;
            case "quit": Application.Quit(); return;
            case "": continue;
            default: Console.WriteLine("未知命令: " + cmd); continue;
        }
    }
    catch (Exception e) { Console.WriteLine("命令出错: " + e.Message); continue; }
    // Only the last of the frames prints the panel, so "frames 30" shows one screen.
    for (int i = 1; i <= frames; i++) Frame(i == frames);
}
Application.Quit();

// 读档:按存档数据新建层对象并 Import(插件的钩子在此补涂)
void Load(DysonSphereLayer saved)
{
    var ms = new MemoryStream();
    saved.Export(new BinaryWriter(ms));
    ms.Position = 0;
    new DysonSphereLayer(sphere).Import(new BinaryReader(ms));
}

// 一帧:各组件 Update、OnGUI,再画游戏视图的壳面;面板开着时打印它显示的内容
void Frame(bool print)
{
    Application.RunFrame(() => renderer.DrawModels(ERenderPlace.Universe));
    if (print) foreach (var s in GUI.shown) Console.WriteLine("  | " + s);
}

void Show()
{
    foreach (var l in sphere.layersIdBased.Where(l => l != null))
    {
        // Each painting cell is two triangles, so cell c owns triangle indices c*6 to c*6+5 of its
        // grid mesh.
        var grid = DysonSphereSegmentRenderer.paintingOverlayMeshes[l.paintingGridMode];
        var sum = new float[2, 4];   // 北/南:r,g,b,格数
        int painted = 0;
        for (int c = 0; l.paintingData != null && c < l.paintingData.Length; c++)
        {
            var p = l.paintingData[c];
            if (p.a == 0) continue;
            painted++;
            float y = 0f;
            // A cell counts as north when the y values of its six corner vertices add up to zero
            // or more.
            for (int t = c * 6; t < c * 6 + 6; t++) y += grid.vertices[grid.triangles[t]].y;
            int h = y >= 0f ? 0 : 1;
            sum[h, 0] += p.r; sum[h, 1] += p.g; sum[h, 2] += p.b; sum[h, 3]++;
        }
        Console.WriteLine($"层{l.id}: 网格模式 {l.paintingGridMode} · 已涂 {painted} 格 · 北半球均色 {Mean(sum, 0)} · 南半球均色 {Mean(sum, 1)}");
    }
    foreach (var (mesh, matrix, mat) in Graphics.drawn)
    {
        var tex = (Texture2D)mat.mainTexture;
        // The drawn matrix keeps only scale, so the layer is found by matching its orbitRadius
        // against the x scale.
        var layer = sphere.layersIdBased.FirstOrDefault(l => l != null && l.orbitRadius == matrix.lossyScale.x);
        Color32 c = tex.GetPixelBilinear(0.5f, 0.5f);
        Console.WriteLine($"叠加: 层{layer?.id} · 网格 {mesh.vertices.Length} 顶点 · 不透明度 {mat.color.a:0.00} · 贴图 {tex.width}x{tex.height} · 中心色 ({c.r},{c.g},{c.b},{c.a})");
    }
    if (Graphics.drawn.Count == 0) Console.WriteLine("叠加: 上一帧没有绘制");
}

// Averages r, g and b over the counted cells, rounded to whole numbers; a hemisphere with zero
// cells gives 无.
static string Mean(float[,] s, int h) => s[h, 3] == 0 ? "无" : $"({s[h, 0] / s[h, 3]:0},{s[h, 1] / s[h, 3]:0},{s[h, 2] / s[h, 3]:0})";
