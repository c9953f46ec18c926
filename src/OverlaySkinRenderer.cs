/*
 * Draws each layer that has a stored skin again as a textured unit sphere, scaled to the layer's
 * orbit radius and turned with its rotation. The texture is ShellSkinApplier's runtime texture, or
 * for frame records the flipbook frame for the current time, and a flipbook shows nothing until
 * EnsureFlipbook has loaded its folder. Meshes are cached by segment counts and materials by
 * record key, and both are reused every frame. Shutdown destroys everything the caches own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace DysonShellSkin
{
    /// <summary>
    /// 高清叠加:游戏画完壳面后,给有外观的层各画一个自建的高分辨率球面网格,贴烘焙好的等距圆柱球面图;
    /// 帧序列在这里按配置帧率循环播放。
    /// </summary>
    internal static class OverlaySkinRenderer
    {
        /// <summary>
        /// For example, 256 by 128 segments gives 256*65536+128; pairs stay distinct while the
        /// latitude count is below 65536.
        /// </summary>
        private static readonly Dictionary<long, Mesh> _meshes = new Dictionary<long, Mesh>();        // 经向分段*65536+纬向分段 → 球面网格
        /// <summary>
        /// Star 2, layer 3 gives key 35, the same as SkinRecord.Key.
        /// </summary>
        private static readonly Dictionary<long, Material> _mats = new Dictionary<long, Material>();  // starIndex*16+layerId → 材质
        private static readonly Dictionary<string, Texture2D[]> _flipbooks = new Dictionary<string, Texture2D[]>();  // 文件夹 → 烘焙好的帧

        public static void OnDrawModels(DysonSphereSegmentRenderer renderer, ERenderPlace place)
        {
            if (!ShellSkinApplier.CfgOverlayEnabled.Value) return;
            if (place == ERenderPlace.Starmap && !ShellSkinApplier.CfgDrawInStarmap.Value) return;
            try
            {
                var sphere = renderer.dysonSphere;
                if (sphere == null || sphere.starData == null || sphere.layersIdBased == null) return;
                foreach (var layer in sphere.layersIdBased)
                {
                    if (layer == null) continue;
                    var r = SkinStore.TryGet(sphere.starData.index, layer.id);
                    if (r == null) continue;
                    // A frames record whose folder is not loaded yet gives null here, and the
                    // layer is skipped this frame.
                    Texture2D tex = r.isFrames ? CurrentFrame(r.framesPath) : ShellSkinApplier.GetRuntimeTexture(r);
                    if (tex == null) continue;
                    // The material is also rebuilt when the cached one was destroyed, since a
                    // destroyed object compares equal to null.
                    if (!_mats.TryGetValue(r.Key, out var mat) || mat == null)
                        _mats[r.Key] = mat = new Material(Shader.Find("Sprites/Default"));   // 透明、不受光照
                    mat.mainTexture = tex;
                    // Opacity is set through the tint's alpha and reassigned every frame, so a
                    // config change shows at once.
                    mat.color = new Color(1f, 1f, 1f, ShellSkinApplier.CfgOverlayOpacity.Value);
                    var mesh = GetMesh(ShellSkinApplier.CfgOverlaySegLon.Value, ShellSkinApplier.CfgOverlaySegLat.Value);
                    // The unit mesh becomes a sphere of the layer's orbit radius, centred at the
                    // origin and turned with the layer.
                    Graphics.DrawMesh(mesh, Matrix4x4.TRS(Vector3.zero, layer.currentRotation, Vector3.one * layer.orbitRadius), mat, 0);
                }
            }
            catch (Exception e) { DysonShellSkinPlugin.Log?.LogDebug("高清叠加绘制异常: " + e.Message); }
        }

        // 单位球经纬网格:u = 经度(同 BaseUV),v = 纬度线性(南极 0,北极 1);顶点超过 65535,用 32 位索引。
        private static Mesh GetMesh(int segLon, int segLat)
        {
            long k = segLon * 65536L + segLat;
            if (_meshes.TryGetValue(k, out var mesh) && mesh != null) return mesh;
            // Rows and columns include their last line, so the seam and the poles get duplicate
            // vertices: 4 by 2 segments gives 5*3 = 15 vertices.
            var verts = new Vector3[(segLon + 1) * (segLat + 1)];
            var uvs = new Vector2[verts.Length];
            for (int j = 0; j <= segLat; j++)
            {
                float lat = ((float)j / segLat - 0.5f) * Mathf.PI;
                for (int i = 0; i <= segLon; i++)
                {
                    // BaseUV 的 u = atan2(z,x)/2π + 0.5,故经度从 -π 起
                    float lon = (float)i / segLon * 2f * Mathf.PI - Mathf.PI;
                    verts[j * (segLon + 1) + i] = new Vector3(Mathf.Cos(lat) * Mathf.Cos(lon), Mathf.Sin(lat), Mathf.Cos(lat) * Mathf.Sin(lon));
                    uvs[j * (segLon + 1) + i] = new Vector2((float)i / segLon, (float)j / segLat);
                }
            }
            var tris = new int[segLon * segLat * 6];
            for (int j = 0, t = 0; j < segLat; j++)
                for (int i = 0; i < segLon; i++)
                {
                    int a = j * (segLon + 1) + i, b = a + segLon + 1;
                    tris[t++] = a; tris[t++] = b; tris[t++] = a + 1;
                    tris[t++] = a + 1; tris[t++] = b; tris[t++] = b + 1;
                }
            // 索引格式须在写入顶点之前设好
            mesh = new Mesh { name = "DysonShellSkin.Overlay", indexFormat = IndexFormat.UInt32 };
            mesh.vertices = verts;
            mesh.uv = uvs;
            mesh.triangles = tris;
            _meshes[k] = mesh;
            return mesh;
        }

        /// <summary>载入文件夹内的 PNG 帧(按文件名排序),与图片一样烘焙成球面图;同一文件夹只载入一次。</summary>
        public static void EnsureFlipbook(string folder)
        {
            // An empty frame list is cached too, so a folder without usable PNGs is not scanned
            // again.
            if (string.IsNullOrEmpty(folder) || _flipbooks.ContainsKey(folder) || !Directory.Exists(folder)) return;
            var files = Directory.GetFiles(folder, "*.png");
            // Ordinal sorting puts 10.png before 2.png, so frame files need equal-length numbers
            // such as 002.png.
            Array.Sort(files, StringComparer.Ordinal);
            var frames = new List<Texture2D>();
            foreach (var f in files)
            {
                var src = ShellSkinApplier.LoadTexture(f, out var err);
                if (src == null) { DysonShellSkinPlugin.Log?.LogWarning("帧加载失败(" + f + "): " + err); continue; }
                // Only the baked frame is kept; the loaded source is destroyed at once.
                frames.Add(ShellSkinApplier.BakeEquirect(src, out _));
                UnityEngine.Object.Destroy(src);
            }
            _flipbooks[folder] = frames.ToArray();
            DysonShellSkinPlugin.Log?.LogInfo("帧序列已载入: " + folder + " · " + frames.Count + " 帧");
        }

        // 按 Time.time 与播放帧率循环取帧
        private static Texture2D CurrentFrame(string folder)
        {
            if (folder == null || !_flipbooks.TryGetValue(folder, out var frames) || frames.Length == 0) return null;
            // For example, at 2.5 s and 12 fps the counter is 30, and with 8 frames that shows
            // frame 30 % 8 = 6.
            return frames[(int)(Time.time * ShellSkinApplier.CfgFlipbookFps.Value) % frames.Length];
        }

        /// <summary>销毁自建的网格、材质与帧贴图。</summary>
        public static void Shutdown()
        {
            foreach (var m in _meshes.Values) UnityEngine.Object.Destroy(m);
            foreach (var m in _mats.Values) UnityEngine.Object.Destroy(m);
            foreach (var frames in _flipbooks.Values) foreach (var t in frames) UnityEngine.Object.Destroy(t);
            _meshes.Clear();
            _mats.Clear();
            _flipbooks.Clear();
        }
    }
}
