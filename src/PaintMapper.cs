/*
 * Paints an image onto a Dyson sphere layer through the game's editable painting grid.
 * ApplyToLayer picks one of the renderer's static overlay grid meshes through ResolveMode and
 * treats each pair of consecutive triangles as one cell. It takes a direction for each cell from
 * mesh UVs, normals or vertex positions, chosen by DetectDirSource. That direction is mapped into
 * a latitude band of the image, and one color is sampled per cell; invalid or out-of-band cells
 * stay transparent. The resulting array goes to SetPaintingGrid and SetPaintingData, after a
 * missing overlay material is rebuilt. Settings come from ShellSkinApplier's Cfg entries, with
 * built-in defaults when those are null, and the static Last* and Band* fields keep the last run's
 * results for display.
 */
using System;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace DysonShellSkin
{
    // 用游戏自带的可编辑网格涂装系统,把图片画在壳面细分网格的格子上。
    internal static class PaintMapper
    {
        /// <summary>
        /// Set once the cell cap has been logged, so the message appears only once per process.
        /// </summary>
        private static bool _capWarned = false;
        /// <summary>
        /// Set after the first full dump of every grid, so that dump happens once per process.
        /// </summary>
        private static bool _allDumped = false;
        // 把 SkinRecord 的图片按格子中心方向画到层 layer 上。返回是否成功(失败会回退经纬度)。
        public static bool ApplyToLayer(DysonSphereLayer layer, SkinRecord r)
        {
            if (layer == null || r == null || string.IsNullOrEmpty(r.imagePath)) return false;
            Texture2D tex = ShellSkinApplier.GetRuntimeTexture(r);
            if (tex == null) return false;

            // The array is indexed by grid mode, and GridName gives each index its label.
            Mesh[] grids = DysonSphereSegmentRenderer.paintingOverlayMeshes;
            if (grids == null || grids.Length == 0) return false;
            // ResolveMode can return -1, which the next check turns into a false return.
            int mode = ResolveMode(grids);  // 自动挑格最多的
            if (mode < 0 || mode >= grids.Length || grids[mode] == null) return false;

            Mesh grid = grids[mode];
            int[] tris; Vector3[] verts; Vector2[] uvs; Vector3[] nrms;
            try { tris = grid.triangles; verts = grid.vertices; uvs = grid.uv; nrms = grid.normals; }
            catch (Exception) { return false; }
            if (tris == null || verts == null || tris.Length < 3) return false;

            int triCount = tris.Length / 3;
            // The count rounds up: for example, 7 triangles give 4 cells, and the last cell has a
            // single triangle, which the break inside the cell loop handles.
            int cells = (triCount + 1) / 2;  // 一格由两个相邻三角组成
            int maxCells = ShellSkinApplier.CfgMaxPaintCells != null ? ShellSkinApplier.CfgMaxPaintCells.Value : 200000;
            // This cap uses every triangle of the mesh, while ResolveMode counts only submesh 0's
            // indices.
            if (cells > maxCells)
            {
                if (!_capWarned)
                {
                    _capWarned = true;
                    DysonShellSkinPlugin.Log?.LogInfo($"涂装网格 mode={mode} 有 {cells} 格,超过上限 {maxCells},跳过涂装(可在配置调高『最大格子数』)");
                }
                return false;
            }

            // 方向源探测:uv / 法线 / 顶点位置
            int dirSrc = DetectDirSource(grid, verts, nrms, uvs);
            LastDirSource = DirSourceName(dirSrc);

            // Every non-null grid is dumped on the first call that gets here; with debug on, the
            // chosen grid is dumped again on every call.
            if (!_allDumped) { _allDumped = true; for (int d = 0; d < grids.Length; d++) if (grids[d] != null) DumpGrid(d, grids[d]); }
            if (ShellSkinApplier.CfgDebug != null && ShellSkinApplier.CfgDebug.Value) DumpGrid(mode, grid);

            // 纬度带限制:样本映射到 [minLat,maxLat] 的球带上(画布矩形填满此带)。
            float maxLat = Mathf.Clamp(ShellSkinApplier.CfgBandMax != null ? ShellSkinApplier.CfgBandMax.Value : 55f, 10f, 90f);
            float minLat = Mathf.Clamp(ShellSkinApplier.CfgBandMin != null ? ShellSkinApplier.CfgBandMin.Value : -55f, -90f, -10f);
            BandLatMin = minLat; BandLatMax = maxLat;
            float sinMax = Mathf.Sin(maxLat * Mathf.Deg2Rad);
            float sinMin = Mathf.Sin(minLat * Mathf.Deg2Rad);
            // Band edges become v = 0.5 + 0.5·sin(lat); the default ±55° gives vBot≈0.090 and
            // vTop≈0.910. Cell v values compared against these come from the mesh uv or from
            // BaseUV.
            float vBot = 0.5f + sinMin * 0.5f, vTop = 0.5f + sinMax * 0.5f;   // 画布 V 范围(游戏方向空间)
            // The longitude offset in degrees becomes a fraction of a turn plus 0.5; for example,
            // an offset of 90 gives stagU = 0.75.
            float stagU = 0.5f + (ShellSkinApplier.CfgLonOffset != null ? ShellSkinApplier.CfgLonOffset.Value : 0f) / 360f;

            // 逐格算图片坐标,带外/无效用透明 (0,0,0,0)。
            Color32 skip = new Color32(0, 0, 0, 0);
            Color32[] data = new Color32[cells];
            for (int i = 0; i < cells; i++)
            {
                Vector3 sumVert = Vector3.zero, sumNrm = Vector3.zero;
                Vector2 sumUv = Vector2.zero;
                int n = 0, nn = 0, nu = 0;
                bool ok = true;
                bool inBand = true;    // 一格内所有顶点必须同处纬度带内才算带内
                for (int t = 0; t < 2 && ok; t++)
                {
                    // Cell i covers triangles 2i and 2i+1.
                    int tri = i * 2 + t;
                    if (tri >= triCount) break;
                    for (int j = 0; j < 3; j++)
                    {
                        int vi = tris[tri * 3 + j];
                        // An out-of-range index marks the whole cell invalid, and it is written as
                        // transparent.
                        if (vi < 0 || vi >= verts.Length) { ok = false; break; }
                        sumVert += verts[vi]; n++;
                        // Normals and UVs are only used when their arrays have one entry per
                        // vertex.
                        if (nrms != null && nrms.Length == verts.Length) { sumNrm += nrms[vi]; nn++; }
                        if (uvs != null && uvs.Length == verts.Length) { sumUv += uvs[vi]; nu++; }
                        float u, v;
                        if (dirSrc == 2 && uvs != null && uvs.Length == verts.Length)
                        {
                            // u is wrapped into [0,1) with Floor; v is used as stored.
                            u = uvs[vi].x; u -= Mathf.Floor(u); v = uvs[vi].y;
                        }
                        else
                        {
                            // When normals were chosen but are unusable, the vertex position is
                            // used instead.
                            Vector3 d = dirSrc == 1 && nrms != null && nrms.Length == verts.Length ? nrms[vi] : verts[vi];
                            ShellSkinApplier.BaseUV(d.normalized, out u, out v);
                        }
                        // A single vertex outside the band excludes the cell, so cells straddling
                        // a band edge become transparent.
                        if (v < vBot || v > vTop) inBand = false;
                    }
                }
                if (!ok || n == 0) { data[i] = skip; continue; }
                if (!inBand) { data[i] = skip; continue; }  // 带外:不采样
                // 格子方向:格子中心做游戏 UV,再映射到图片。
                float cu, cv;
                // The cell center uses the same source as the per-vertex test: averaged UVs,
                // normals or positions.
                if (dirSrc == 2 && nu > 0) { cu = sumUv.x / nu; cu -= Mathf.Floor(cu); cv = sumUv.y / nu; }
                else ShellSkinApplier.BaseUV((dirSrc == 1 && nn > 0 ? sumNrm / nn : sumVert / n).normalized, out cu, out cv);
                float su = cu - stagU;
                // The image repeats twice around the sphere: sx = (2·su + 0.5) mod 1, so su = 0.1
                // gives 0.7 and su = 0.3 gives 0.1. The image's left edge therefore falls at su =
                // 0.25 and su = 0.75.
                float sx = (su - Mathf.Floor(su)) * 2f + 0.5f; sx = sx % 1f;  // 复制为两份并偏移半格
                // sy maps vBot to 0 and vTop to 1; Max guards the division.
                float sy = (cv - vBot) / Mathf.Max(1e-5f, vTop - vBot);
                bool flipH = ShellSkinApplier.CfgFlipH != null && ShellSkinApplier.CfgFlipH.Value;
                bool flipV = ShellSkinApplier.CfgFlipV != null && ShellSkinApplier.CfgFlipV.Value;
                if (flipH) sx = 1f - sx;
                if (flipV) sy = 1f - sy;
                data[i] = Sample(tex, sx, sy);
            }

            try
            {
                // paintingOverlayMat 只在涂装 UI 首次打开时创建,未打开过时为 null;先从 BuiltinConfig 补建。
                if (layer.paintingOverlayMat == null)
                {
                    // Reflection looks up the game assembly's BuiltinConfig type and its static
                    // field by name. A copy is instantiated, so the layer gets its own material.
                    // Any reflection error is swallowed, and the null check below decides the
                    // outcome.
                    var bct = typeof(DysonSphere).Assembly.GetType("BuiltinConfig");
                    var bcf = bct != null ? bct.GetField("dysonLayerPaintingOverlayMaterial",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static) : null;
                    var bcMat = bcf != null ? bcf.GetValue(null) as Material : null;
                    if (bcMat != null) layer.paintingOverlayMat = UnityEngine.Object.Instantiate(bcMat);
                }
            }
            catch (Exception)
            {
            }
            if (layer.paintingOverlayMat == null)
            {
                DysonShellSkinPlugin.Log?.LogWarning("涂装跳过: layer.paintingOverlayMat 为 null 且无法从 BuiltinConfig 补建");
                return false;
            }
            try
            {
                // The grid is switched only when it differs, and the data array always has one
                // entry per cell of the chosen mode.
                if (layer.paintingGridMode != mode) layer.SetPaintingGrid(mode);
                layer.SetPaintingData(data);
            }
            catch (Exception e)
            {
                DysonShellSkinPlugin.Log?.LogWarning("涂装写入失败(SetPaintingGrid/SetPaintingData): " + e.Message);
                return false;
            }
            // LastPaintInfo holds the summary string that the panel shows.
            LastPaintInfo = GridName(mode) + " · " + cells + " 格 · 纬度带 " + BandLatMin.ToString("0") + "°~" + BandLatMax.ToString("0") + "°";
            DysonShellSkinPlugin.Log?.LogInfo($"涂装完成: 层{layer.id} mode={mode}({GridName(mode)}) triCount={triCount} cells={cells} 方向来源={LastDirSource} 纬度带=[{BandLatMin:0.0},{BandLatMax:0.0}]");
            return true;
        }

        // 按抽样得到的 uv 纬度覆盖与法线 |y| 选方向来源:2=uv,1=法线,0=顶点位置。
        private static int DetectDirSource(Mesh grid, Vector3[] verts, Vector3[] nrms, Vector2[] uvs)
        {
            bool hasUV = uvs != null && uvs.Length == verts.Length;
            bool hasN = nrms != null && nrms.Length == verts.Length;

            float uvCover = 0f, maxNormalY = 0f;
            // The stride samples about 500 vertices; for example, 12000 vertices give a stride of
            // 24.
            int stride = Mathf.Max(1, verts.Length / 500);
            for (int i = 0; i < verts.Length; i += stride)
            {
                // uvCover is the largest |v - 0.5|·2 among the samples, so 0.9 means the UV v
                // values reach below 0.05 or above 0.95.
                if (hasUV) { float o = Mathf.Abs(uvs[i].y - 0.5f) * 2f; if (o > uvCover) uvCover = o; }
                if (hasN) { float y = Mathf.Abs(nrms[i].y); if (y > maxNormalY) maxNormalY = y; }
            }
            int src;
            // The checks run in priority order: uv, then normal, then position.
            if (hasUV && uvCover >= 0.9f) src = 2;          // uv: 经纬度
            else if (hasN && maxNormalY >= 0.85f) src = 1;  // 法线: 壳面径向
            else src = 0;                                   // 顶点: 任意
            DysonShellSkinPlugin.Log?.LogInfo($"涂装方向来源探测: 选择={DirSourceName(src)} (uv覆盖={uvCover:0.00}, 法线max|y|={maxNormalY:0.00})");
            return src;
        }
        private static string DirSourceName(int src) { return src == 2 ? "uv" : src == 1 ? "normal" : "position"; }

        internal static string GridName(int m) { return m == 3 ? "geo4" : m == 2 ? "geo8" : m == 1 ? "geo20" : m == 0 ? "经纬" : "?"; }

        internal static string LastPaintInfo = "";
        internal static string LastDirSource = "";
        internal static float BandLatMin = -55f, BandLatMax = 55f;  // 实际应用的纬度带,面板显示
        private static int ResolveMode(Mesh[] grids)
        {
            // -1 means automatic; 0 is also turned into automatic, so mode 0 is never forced.
            int cfg = ShellSkinApplier.CfgPaintMode != null ? ShellSkinApplier.CfgPaintMode.Value : -1;
            if (cfg == 0) cfg = -1;
            if (cfg >= 1)  // 强制档
            {
                // A forced mode that is out of range or null gives -1, and ApplyToLayer then
                // returns false.
                if (cfg < grids.Length && grids[cfg] != null) return cfg;
                return -1;  // 强制档无可用网格 → 回退经纬度
            }
            // 自动:取「有效格数 = 半三角数」最大且 ≤ 上限者
            int maxCells = ShellSkinApplier.CfgMaxPaintCells != null ? ShellSkinApplier.CfgMaxPaintCells.Value : 200000;
            int best = -1; uint bestCells = 0;
            // Automatic choice starts at mode 1; the cap is compared against submesh 0's cells:
            // its index count over six (two triangles of three indices a cell).
            for (int m = 1; m < grids.Length; m++)
            {
                Mesh g = grids[m];
                if (g == null) continue;
                uint cells;
                try { cells = g.GetIndexCount(0) / 6u; } catch (Exception) { continue; }
                // Grids with no cells, or with more cells than the cap, are not candidates.
                if (cells == 0 || cells > (uint)maxCells) continue;
                // 有效格数相等时取下标更大的
                if (cells > bestCells || (cells == bestCells && m > best))
                { bestCells = cells; best = m; }
            }
            // 无符合上限的网格时取第一条可用网格
            if (best < 0)
            {
                // This fallback returns the lowest non-null index from 1 even if it is over the
                // cap; ApplyToLayer's own cap check then applies.
                for (int m = 1; m < grids.Length; m++)
                    if (grids[m] != null) return m;
            }
            // The result is -1 only when no grid from index 1 up is non-null.
            return best;
        }

        // 把涂装网格完整转储成文本文件(放 BepInEx/config/),用于离线查清顶点属性与三角分组。
        private static void DumpGrid(int mode, Mesh grid)
        {
            // The outer catch keeps a failed dump, such as a file write error, from aborting the
            // paint.
            try
            {
                int[] tris; Vector3[] verts; Vector2[] uvs; Vector3[] nrms;
                try { tris = grid.triangles; verts = grid.vertices; uvs = grid.uv; nrms = grid.normals; }
                catch (Exception e)
                {
                    // 网格不可读时只写出错误信息
                    File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, $"DysonShellSkin_grid_dump_{mode}.txt"),
                        $"mode={mode} name={grid.name} 读取失败: {e.Message}", Encoding.UTF8);
                    return;
                }
                int triCount = tris != null ? tris.Length / 3 : 0;
                var sb = new StringBuilder();
                sb.AppendLine($"mode={mode} name={grid.name} verts={verts.Length} tris={tris.Length} triCount={triCount} subMeshes={grid.subMeshCount}");
                sb.AppendLine($"uvCount={(uvs != null ? uvs.Length : -1)} normalCount={(nrms != null ? nrms.Length : -1)} uv2Count={(grid.uv2 != null ? grid.uv2.Length : -1)}");
                if (verts != null)
                {
                    sb.AppendLine("--- VERTS ---");
                    for (int i = 0; i < verts.Length; i++)
                    {
                        string sn = (nrms != null && nrms.Length == verts.Length) ? $" n={nrms[i].x:0.0000},{nrms[i].y:0.0000},{nrms[i].z:0.0000}" : "";
                        string su = (uvs != null && uvs.Length == verts.Length) ? $" uv={uvs[i].x:0.0000},{uvs[i].y:0.0000}" : "";
                        sb.AppendLine($"v[{i}]={verts[i].x:0.0000},{verts[i].y:0.0000},{verts[i].z:0.0000}{sn}{su}");
                    }
                }
                if (tris != null)
                {
                    sb.AppendLine("--- TRIS ---");
                    for (int t = 0; t < triCount; t++)
                        sb.AppendLine($"t[{t}]={tris[t * 3]},{tris[t * 3 + 1]},{tris[t * 3 + 2]}");
                }
                string path = Path.Combine(BepInEx.Paths.ConfigPath, $"DysonShellSkin_grid_dump_{mode}.txt");
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                DysonShellSkinPlugin.Log?.LogInfo("涂装网格转储已写入: " + path + $" (verts={verts.Length}, tris={triCount})");
            }
            catch (Exception e)
            {
                DysonShellSkinPlugin.Log?.LogWarning("网格转储失败: " + e.Message);
            }
        }

        // 双线性采样一次;返回 RGBA32。
        public static Color32 Sample(Texture2D tex, float u, float v)
        {
            // Each float channel is clamped, scaled by 255 and rounded; for example, 0.5 gives
            // 127.5, which rounds to 128.
            Color c = tex.GetPixelBilinear(u, v);  // 返回 RGBA float,A 保留(透明区)
            return new Color32(
                (byte)Mathf.RoundToInt(Mathf.Clamp(c.r, 0f, 1f) * 255f),
                (byte)Mathf.RoundToInt(Mathf.Clamp(c.g, 0f, 1f) * 255f),
                (byte)Mathf.RoundToInt(Mathf.Clamp(c.b, 0f, 1f) * 255f),
                (byte)Mathf.RoundToInt(Mathf.Clamp(c.a, 0f, 1f) * 255f));
        }
    }
}
