// 代替品(stand-in):游戏程序集 Assembly-CSharp 里插件用到的类型的最小替身(全局命名空间,与游戏相同),不是游戏本身。
// 不画壳面;层只保存收到的涂装数据。涂装网格是四张单位球经纬网格(模式 0..3 逐级加密),
// 每格两个相邻三角,带法线与 uv(u = 经度,同 ShellSkinApplier.BaseUV;v = 0.5 + 0.5·y)。
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class GameMain
{
    public static GameData data;
    public static StarData localStar;
}

public class GameData
{
    public DysonSphere[] dysonSpheres;
    public GalaxyData galaxy;
}

public class GalaxyData { public StarData[] stars; }

public class StarData { public int index; }

public enum ERenderPlace { Universe, Starmap }

public static class BuiltinConfig
{
    public static Material dysonLayerPaintingOverlayMaterial = new Material(Shader.Find("DysonSphere/Layer Painting Overlay"));
}

public class DysonSphere
{
    public StarData starData;
    public DysonSphereLayer[] layersIdBased = new DysonSphereLayer[11];

    public DysonSphere(StarData starData) { this.starData = starData; }

    // 在第一个空位建层
    [MethodImpl(MethodImplOptions.NoInlining)]
    public DysonSphereLayer AddLayer(float orbitRadius)
    {
        int id = System.Array.FindIndex(layersIdBased, 1, l => l == null);
        return id < 0 ? null : NewLayer(id, orbitRadius);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public DysonSphereLayer AddLayerOnId(int id, float orbitRadius)
        => id < 1 || id >= layersIdBased.Length || layersIdBased[id] != null ? null : NewLayer(id, orbitRadius);

    private DysonSphereLayer NewLayer(int id, float orbitRadius)
        => layersIdBased[id] = new DysonSphereLayer(this) { id = id, orbitRadius = orbitRadius };
}

public class DysonSphereLayer
{
    public int id;
    public DysonSphere dysonSphere;
    public float orbitRadius;
    public Quaternion currentRotation = Quaternion.identity;
    public Material paintingOverlayMat;
    public int paintingGridMode;
    public Color32[] paintingData;   // 收到的涂装数据,每格一色

    public DysonSphereLayer(DysonSphere dysonSphere) { this.dysonSphere = dysonSphere; }

    public void SetPaintingGrid(int mode) { paintingGridMode = mode; paintingData = null; }
    public void SetPaintingData(Color32[] data) { paintingData = data; }

    // 存档只记编号与半径:读档得到未涂装的层,并放进所属戴森球
    public void Export(BinaryWriter w) { w.Write(id); w.Write(orbitRadius); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Import(BinaryReader r)
    {
        id = r.ReadInt32();
        orbitRadius = r.ReadSingle();
        paintingGridMode = 0;
        paintingData = null;
        dysonSphere.layersIdBased[id] = this;
    }
}

/// <summary>
/// DrawModels has an empty body in this stub, whereas the game's renderer draws the shell segments,
/// so Graphics.drawn holds only what other code draws during the call.
/// </summary>
public class DysonSphereSegmentRenderer
{
    public DysonSphere dysonSphere;
    public static Mesh[] paintingOverlayMeshes = { Grid(24, 12), Grid(40, 20), Grid(64, 32), Grid(128, 64) };

    public DysonSphereSegmentRenderer(DysonSphere dysonSphere) { this.dysonSphere = dysonSphere; }

    // 游戏自己的壳面绘制不在替身里
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrawModels(ERenderPlace place) { }

    private static Mesh Grid(int lon, int lat)
    {
        var verts = new Vector3[(lon + 1) * (lat + 1)];
        var uvs = new Vector2[verts.Length];
        for (int j = 0; j <= lat; j++)
            for (int i = 0; i <= lon; i++)
            {
                float phi = ((float)j / lat - 0.5f) * Mathf.PI, theta = (float)i / lon * 2f * Mathf.PI - Mathf.PI;
                verts[j * (lon + 1) + i] = new Vector3(Mathf.Cos(phi) * Mathf.Cos(theta), Mathf.Sin(phi), Mathf.Cos(phi) * Mathf.Sin(theta));
                uvs[j * (lon + 1) + i] = new Vector2((float)i / lon, 0.5f + 0.5f * Mathf.Sin(phi));
            }
        var tris = new int[lon * lat * 6];
        for (int j = 0, t = 0; j < lat; j++)
            for (int i = 0; i < lon; i++)
            {
                int a = j * (lon + 1) + i, b = a + lon + 1;
                tris[t++] = a; tris[t++] = b; tris[t++] = a + 1;
                tris[t++] = a + 1; tris[t++] = b; tris[t++] = b + 1;
            }
        return new Mesh { name = "paintingGrid" + lon + "x" + lat, vertices = verts, normals = verts, uv = uvs, triangles = tris };
    }
}
