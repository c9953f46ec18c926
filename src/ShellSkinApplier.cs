/*
 * Turns imported PNG/JPG pictures into sphere textures and paints them onto Dyson sphere layers,
 * and hands PNG frame folders to OverlaySkinRenderer for playback. Init must run first: it loads
 * SkinStore and binds every config entry that the baking, downscaling and paint code reads.
 * GetRuntimeTexture loads a record's picture, downscales it, bakes it into a latitude band and
 * caches the result per record key. The same key is used in the failure set, the crop cache and
 * _paintedKeys. ApplyNow, Poll and OnLayerRefresh find the target layer in GameMain.data and call
 * PaintMapper.ApplyToLayer; Poll skips layers already marked painted. The import and remove
 * methods change SkinStore, save it and drop the cached assets for the affected layer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace DysonShellSkin
{
    /// <summary>
    /// 外壳贴图的应用与核心逻辑:
    ///  - 导入图片后预先烘焙成等距圆柱球面贴图(只写入纬度带内,带外透明)并缓存;
    ///  - 通过 PaintMapper 对选中的层执行涂装;
    ///  - 轮询/层刷新时把尚未涂装的已存外观补涂上去,帧序列交给叠加渲染器播放.
    /// </summary>
    internal static class ShellSkinApplier
    {
        /// <summary>
        /// Stays null until Init runs, so every use goes through the null-conditional operator.
        /// </summary>
        private static ManualLogSource _log;

        // 当前只剩纵向一种投影,固定纵向(1)
        internal static int RecordAxisInt(SkinRecord r) => 1;

        // 把世界法线投到球面 (u,v):v = 纬度(南极 0 / 赤道 0.5 / 北极 1),u = 经度 0~1。
        // 纯数学,与贴图变换无关。
        internal static void BaseUV(Vector3 n, out float u01, out float v01)
        {
            // Latitude comes from asin of the clamped y component; for example n = (0,1,0) gives
            // asin(1) = π/2 and v = 0.5 + 0.5 = 1, the north pole.
            v01 = 0.5f + Mathf.Asin(Mathf.Clamp(n.y, -1f, 1f)) / Mathf.PI;   // 0~1,赤道 0.5
            // Longitude comes from atan2(z, x); for n = (1,0,0) the angle is 0, so u = 0.5, and
            // for n = (-1,0,0) the angle is π, so u = 1.
            u01 = Mathf.Atan2(n.z, n.x) / (2f * Mathf.PI) + 0.5f;            // 0~1
            // Subtracting the floor wraps an exact 1 back to 0, so the west-facing normal above
            // ends at u = 0 and the value stays in [0,1).
            u01 = u01 - Mathf.Floor(u01);                                    // → [0,1)
        }

        // ----------------------------------------------------------- 初始化
        internal static void Init(ConfigFile cfg, ManualLogSource log)
        {
            _log = log;
            // The stored records are loaded before the config entries are bound, so any code that
            // reads Cfg* fields must wait until Init has returned.
            SkinStore.Load();

            CfgPanelKey   = cfg.Bind("通用", "编辑模式热键", new KeyboardShortcut(KeyCode.D, KeyCode.LeftAlt),
                "戴森球编辑界面内按 Alt+D 打开/关闭编辑面板");
            CfgMaxSize    = cfg.Bind("图片", "最大边长", 8192,
                "导入图片超过此边长会自动缩放");
            CfgPaintMode  = cfg.Bind("涂装", "网格模式", -1,
                new ConfigDescription("-1=自动选最密;0=经纬网格;1/2/3=geo20/8/4", new AcceptableValueList<int>(-1, 0, 1, 2, 3)));
            CfgMaxPaintCells = cfg.Bind("涂装", "最大格子数", 200000,
                "自动模式下超过此格子数的网格不选用");
            CfgDebug      = cfg.Bind("通用", "调试日志", false,
                "输出涂装网格数据转储(排查用)");
            CfgFlipbookFps = cfg.Bind("帧序列", "播放帧率", 10,
                new ConfigDescription("1~30", new AcceptableValueRange<int>(1, 30)));
            CfgOverlayEnabled = cfg.Bind("高清叠加", "启用", true,
                "高清晰度显示层(自建高分辨率网格),比官方涂装格子清晰数倍");
            CfgOverlayOpacity = cfg.Bind("高清叠加", "不透明度", 1.0f,
                new ConfigDescription("0.05~1", new AcceptableValueRange<float>(0.05f, 1f)));
            CfgOverlaySegLon = cfg.Bind("高清叠加", "经向分段", 384,
                new ConfigDescription("128~1024,越大越清晰(消耗略增)", new AcceptableValueRange<int>(128, 1024)));
            CfgOverlaySegLat = cfg.Bind("高清叠加", "纬向分段", 192,
                new ConfigDescription("64~512,越大越清晰(消耗略增)", new AcceptableValueRange<int>(64, 512)));
            CfgDrawInStarmap = cfg.Bind("高清叠加", "星图中显示", false,
                "一般无需开启");

            // The band limits bound here are clamped again in BakeEquirect, so an out-of-range
            // value in the file still cannot push the band past the poles or across the equator.
            CfgBandMax    = cfg.Bind("涂装", "纬度上限", 55f,
                new ConfigDescription("图片只显示在此纬度以下(北纬,度)", new AcceptableValueRange<float>(10f, 90f)));
            CfgBandMin    = cfg.Bind("涂装", "纬度下限", -55f,
                new ConfigDescription("图片只显示在此纬度以上(南纬,度)", new AcceptableValueRange<float>(-90f, -10f)));
            CfgLonOffset  = cfg.Bind("涂装", "朝向经度", 0f,
                new ConfigDescription("图片中心对着哪条经线(-180~180)", new AcceptableValueRange<float>(-180f, 180f)));
            CfgFlipH      = cfg.Bind("涂装", "水平翻转", true,
                "修正球外观看的左右镜像(默认开)");
            CfgFlipV      = cfg.Bind("涂装", "垂直翻转", false,
                "图片上下颠倒时开启");
        }

        internal static ConfigEntry<KeyboardShortcut> CfgPanelKey;
        internal static ConfigEntry<int> CfgMaxSize;
        internal static ConfigEntry<int> CfgPaintMode, CfgMaxPaintCells, CfgFlipbookFps;
        internal static ConfigEntry<bool> CfgDebug;
        internal static ConfigEntry<float> CfgBandMax, CfgBandMin;
        internal static ConfigEntry<bool> CfgOverlayEnabled;
        internal static ConfigEntry<float> CfgOverlayOpacity;
        internal static ConfigEntry<int> CfgOverlaySegLon, CfgOverlaySegLat;
        internal static ConfigEntry<bool> CfgDrawInStarmap;
        internal static ConfigEntry<float> CfgLonOffset;
        internal static ConfigEntry<bool> CfgFlipH, CfgFlipV;

        // 热键判定(兼容 legacy Input.GetKeyDown)
        internal static bool PanelKeyDown()   // 纯按键判定(不门禁鼠标锁定)
        {
            // The shortcut is read fresh on each call, so a rebinding in the config takes effect
            // on the next frame.
            var c = CfgPanelKey.Value;
            try
            {
                // 优先走 IsDown(),未命中时再用 legacy Input 判定「Alt+主键」。
                if (c.IsDown()) return true;

                // The fallback accepts a press only when the main key went down this frame, an Alt
                // key is held and the bound modifiers include an Alt. Any other modifier is left
                // to IsDown alone.
                if (c.MainKey != UnityEngine.KeyCode.None && c.Modifiers != null
                    && UnityEngine.Input.GetKeyDown(c.MainKey))
                {
                    bool mod = UnityEngine.Input.GetKey(UnityEngine.KeyCode.LeftAlt)
                            || UnityEngine.Input.GetKey(UnityEngine.KeyCode.RightAlt);
                    foreach (var m in c.Modifiers)
                        if ((m == UnityEngine.KeyCode.LeftAlt || m == UnityEngine.KeyCode.RightAlt) && mod)
                            return true;
                }
            }
            catch (Exception) { /* legacy Input 由宿主禁用/旧输入后端会抛 */ }
            // Reached when neither check matched or when the input backend threw.
            return false;
        }

        /// <summary>
        /// Overwritten by the apply, import, remove and clear methods; the panel shows whichever
        /// value was written last.
        /// </summary>
        internal static string StatusMessage = "戴森球界面内按 Alt+D 打开编辑面板";
        internal static int SelectedLayer { get; set; } = 1;    // 面板预览图里选中的层
        internal static int CurrentStarIndex { get; set; } = -1; // 面板操作时锁定的恒星
        private static readonly HashSet<long> _paintedKeys = new HashSet<long>();  // starIndex*16+layerId,本次已成功涂过的层
        private static readonly Dictionary<long, Texture2D> _texCache = new Dictionary<long, Texture2D>();  // starIndex*16+layerId → 运行时贴图
        /// <summary>
        /// Keys whose picture failed to load; GetRuntimeTexture returns null for them without
        /// retrying until InvalidateAssets removes the key.
        /// </summary>
        private static readonly HashSet<long> _texFailed = new HashSet<long>();
        // 图片实际内容区域(0~1 比例)缓存,供面板换算预览的显示区 UV
        private static readonly Dictionary<long, Vector4> _cropCache = new Dictionary<long, Vector4>();


        // -------------------------------------------------- 运行时贴图:程序烘焙球面绕带
        // 把导入的图片预先烘焙成 2048x1024 的等距圆柱球面图(u: 经度 0~1,v: 纬度 -90~90 线性):
        // 只在配置的纬度带内写入图片像素,带外填透明。
        // 贴图缓存:源图 → 烘焙好的球面图。

        internal static Texture2D GetRuntimeTexture(SkinRecord r)
        {
            long k = r.Key;
            // Destroyed textures compare equal to null in Unity, so a cache entry whose texture
            // was destroyed elsewhere falls through and is baked again.
            if (_texCache.TryGetValue(k, out var tex) && tex != null) return tex;   // 只缓存烘焙好的球带图。
            if (_texFailed.Contains(k)) return null;
            if (string.IsNullOrEmpty(r.imagePath)) return null;
            string err;
            var src = LoadTexture(r.imagePath, out err);
            // Marking the key as failed stops every later call from re-reading and re-decoding a
            // bad file each frame.
            if (src == null) { _texFailed.Add(k); _log?.LogWarning($"层{r.layerId}图片加载失败({r.imagePath}): {err}"); return null; }
            string info;
            var baked = BakeEquirect(src, out info);
            // Only the baked result is kept; the decoded source is destroyed once it has been
            // sampled.
            UnityEngine.Object.Destroy(src);
            _log?.LogInfo("贴图预处理完成: " + info);
            _texCache[k] = baked;
            return baked;
        }

        // 烘焙球面绕带:2048x1024 纹理,纬度带内的每行把图片内容区按带内位置纵向采样、
        // 横向铺满整条经线;带外填透明。
        internal static Texture2D BakeEquirect(Texture2D src, out string info)
        {
            // Null checks let the bake run with the 55° defaults even if Init has not bound the
            // entries.
            float bMax = Mathf.Clamp(CfgBandMax != null ? CfgBandMax.Value : 55f, 10f, 90f);  // 纬度带上界(度)
            float bMin = Mathf.Clamp(CfgBandMin != null ? CfgBandMin.Value : -55f, -90f, -10f); // 纬度带下界(度)
            // Degrees map linearly onto texture v: with the defaults, -55° gives vLo = 35/180 ≈
            // 0.194 and 55° gives vHi = 145/180 ≈ 0.806.
            float vLo = (bMin + 90f) / 180f;    // 带下界的纹理纬度(0~1)
            float vHi = (bMax + 90f) / 180f;
            Vector4 crop = ComputeCrop(src);    // 图片实际占据区域(0~1 比例)
            const int W = 2048, H = 1024;
            var bmp = new Texture2D(W, H, TextureFormat.RGBA32, true, false);
            var px = new Color32[W * H];
            // With the defaults, rowLo = (int)(0.194 × 1024) = 199 and rowHi = ceil(0.806 × 1024)
            // = 825, so rows 199 to 824 are written.
            int rowLo = Mathf.Clamp((int)(vLo * H), 0, H);
            int rowHi = Mathf.Clamp((int)Math.Ceiling(vHi * H), 0, H);
            // Rows outside [rowLo, rowHi) keep the zero value of Color32, which is fully
            // transparent black. That is what makes the area outside the band invisible.
            for (int y = rowLo; y < rowHi; y++)
            {
                // Sampling at the row centre (y + 0.5) and dividing by at least 1e-5 keeps si
                // finite even if the band has zero height.
                float si = ((y + 0.5f) / H - vLo) / Mathf.Max(1e-5f, (vHi - vLo));   // 0..1 带内
                // si = 0 (the south edge of the band) samples crop.y, the bottom of the content, and
                // si = 1 samples crop.w, the top. The image therefore runs top to bottom from north
                // down to south.
                float sv = Mathf.Lerp(crop.y, crop.w, si);   // 带内位置 → 内容区纵向坐标
                // Every column spans the full content width, so the picture is stretched once
                // around the whole circle of longitude whatever its aspect ratio.
                for (int x = 0; x < W; x++)
                {
                    // 横向 [0,1) → 内容区横向坐标
                    float su = Mathf.Lerp(crop.x, crop.z, (x + 0.5f) / W);
                    // Bilinear sampling of the source needs the source to be readable, which
                    // LoadTexture's textures are because they are created from bytes on the CPU.
                    var c = src.GetPixelBilinear(su, sv);
                    px[y * W + x] = new Color32(
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f),
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f),
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f),
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(c.a) * 255f));
                }
            }
            bmp.SetPixels32(px);
            // 双线性 + 各向异性过滤。
            bmp.filterMode = FilterMode.Bilinear;
            bmp.anisoLevel = 4;
            // Repeat on U lets filtering blend across the 0/1 longitude seam, and Clamp on V keeps
            // the poles from bleeding into each other.
            bmp.wrapModeU = TextureWrapMode.Repeat;   // 经度带
            bmp.wrapModeV = TextureWrapMode.Clamp;    // 纬度带
            // Generates mipmaps but keeps the texture readable, because ComputeCrop later reads
            // its pixels through GetTexCrop.
            bmp.Apply(true, false);
            // 压缩减显存
            try { bmp.Compress(true); } catch (Exception) { }
            info = $"烘焙 {W}x{H} 球面贴图(纬度带 {bMin:0}°~{bMax:0}°,行 {rowLo}~{rowHi},带外全透明)";
            return bmp;
        }

        // 换图/删图时失效缓存(运行时贴图)
        internal static void InvalidateAssets(int starIndex, int layerId)
        {
            // Builds the same key used by the caches, starIndex × 16 + layerId; for example star 5
            // layer 3 becomes 83.
            long k = starIndex * 16L + layerId;
            // The cached texture is destroyed before its entry is removed, so replacing or
            // deleting an image does not leave its texture in memory.
            if (_texCache.TryGetValue(k, out var tex) && tex != null) UnityEngine.Object.Destroy(tex);
            _texCache.Remove(k);
            _texFailed.Remove(k);
            _cropCache.Remove(k);
        }

        // 取图片实际内容区域(面板换算预览 UV 用),缓存
        internal static Vector4 GetTexCrop(SkinRecord r)
        {
            long k = r.Key;
            // A cached crop is reused even after the texture is rebuilt; only InvalidateAssets
            // clears it.
            if (_cropCache.TryGetValue(k, out var c)) return c;
            var tex = GetRuntimeTexture(r);
            // The crop is measured on the baked sphere texture returned by GetRuntimeTexture. If
            // there is no texture, the whole 0–1 area is used.
            c = tex != null ? ComputeCrop(tex) : new Vector4(0, 0, 1, 1);
            _cropCache[k] = c;
            return c;
        }

        // 取图片实际内容区域的像素宽高,用于面板预览按比例显示。
        internal static Vector2 GetTexContentSize(SkinRecord r)
        {
            var tex = GetRuntimeTexture(r);
            var c = GetTexCrop(r);
            // Returns a 1×1 size when there is no texture, which still gives the preview a square
            // aspect.
            if (tex == null) return new Vector2(1f, 1f);
            // The crop width is floored at 0.001 so the width can never come out as zero.
            float cw = Mathf.Max(1e-3f, c.z - c.x) * tex.width;
            float ch = Mathf.Max(1e-3f, c.w - c.y) * tex.height;
            return new Vector2(cw, ch);
        }

        // 按 48x48 采样找出不透明像素所占区域,再向外留一点边距;
        // 纯 Texture2D 像素读取,不改 shader。
        static Vector4 ComputeCrop(Texture2D t)
        {
            try
            {
                // A 48×48 grid of samples keeps the scan cheap on large textures at the cost of
                // missing content narrower than one grid step.
                const int sx = 48, sy = 48;
                float minU = 1f, minV = 1f, maxU = 0f, maxV = 0f; bool found = false;
                for (int y = 0; y < sy; y++)
                    for (int x = 0; x < sx; x++)
                        if (t.GetPixel(x * (t.width - 1) / (sx - 1), y * (t.height - 1) / (sy - 1)).a > 0.10f)
                        {
                            found = true;
                            float u = (float)x / (sx - 1), v = (float)y / (sy - 1);
                            if (u < minU) minU = u; if (u > maxU) maxU = u;
                            if (v < minV) minV = v; if (v > maxV) maxV = v;
                        }
                // A fully transparent image falls back to the whole texture instead of an empty
                // region.
                if (!found) return new Vector4(0f, 0f, 1f, 1f);
                // Padding is 4% of the span plus 0.005; content found between 0.2 and 0.8 gets a
                // pad of 0.6 × 0.04 + 0.005 = 0.029, giving 0.171 to 0.829.
                float padU = (maxU - minU) * 0.04f + 0.005f, padV = (maxV - minV) * 0.04f + 0.005f;
                return new Vector4(
                    Mathf.Clamp01(minU - padU), Mathf.Clamp01(minV - padV),
                    Mathf.Clamp01(maxU + padU), Mathf.Clamp01(maxV + padV));
            }
            catch (Exception) { return new Vector4(0f, 0f, 1f, 1f); }
        }

        internal static Texture2D LoadTexture(string path, out string err)
        {
            err = null;
            // Every failure path returns null and puts the reason in err, which the callers copy
            // into the log or the status message.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) { err = "文件不存在"; return null; }
            var ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            // The extension check runs before the file is read, so other formats are rejected
            // without any disk read.
            if (ext != ".png" && ext != ".jpg" && ext != ".jpeg") { err = "仅支持 PNG/JPG 图片"; return null; }
            byte[] bytes;
            try { bytes = File.ReadAllBytes(path); } catch (Exception e) { err = "读取失败: " + e.Message; return null; }
            Texture2D tex = null;
            try
            {
                // The 2×2 size is a placeholder; LoadImage resizes the texture to the decoded
                // image.
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, false);
                if (!tex.LoadImage(bytes))
                {
                    UnityEngine.Object.Destroy(tex);
                    err = "图片解码失败(仅支持 PNG/JPG)";
                    return null;
                }
                // 双线性 + 各向异性过滤。
                tex.filterMode = FilterMode.Bilinear;
                tex.anisoLevel = 4;
                // DownscaleIfNeeded may destroy this texture and return a new one, so tex is
                // reassigned and the catch below destroys whichever texture is current.
                tex = DownscaleIfNeeded(tex);
                try { tex.Compress(true); } catch (Exception e) { _log?.LogDebug("压缩贴图跳过: " + e.Message); }
            }
            catch (Exception e)
            {
                if (tex != null) UnityEngine.Object.Destroy(tex);
                err = "创建贴图失败: " + e.Message;
                return null;
            }

            return tex;
        }

        static Texture2D DownscaleIfNeeded(Texture2D src)
        {
            // The larger side decides the scale; a 10000×5000 image with the default limit of 8192
            // gets a ratio of 0.8192 and becomes 8192×4096.
            int max = Mathf.Max(src.width, src.height);
            int limit = (CfgMaxSize != null ? CfgMaxSize.Value : 8192);
            if (max <= limit) return src;
            float ratio = (float)limit / max;
            int nw = Mathf.Max(1, Mathf.RoundToInt(src.width * ratio));
            int nh = Mathf.Max(1, Mathf.RoundToInt(src.height * ratio));
            // The active render target is saved here and restored after ReadPixels, so the
            // caller's rendering state is left as it was.
            var prev = RenderTexture.active;
            var rt = RenderTexture.GetTemporary(nw, nh, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            var nt = new Texture2D(nw, nh, TextureFormat.RGBA32, true, false);
            // ReadPixels copies from the currently active render texture, which is why rt is made
            // active first.
            nt.ReadPixels(new Rect(0, 0, nw, nh), 0, 0);
            nt.Apply(true, false);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            // The caller gets the new texture and the oversized source is destroyed here.
            UnityEngine.Object.Destroy(src);
            _log?.LogInfo($"图片过大,已缩放到 {nw}x{nh}");
            return nt;
        }

        // ----------------------------------------------------------- 应用
        /// <summary>对指定恒星的指定层应用涂装;成功返回 null,否则返回原因。</summary>
        public static string ApplyNow(int starIndex, int layerId)
        {
            // The checks run from the record to the game data, the sphere and the layer, and the
            // first one that fails returns the message the panel shows.
            var rec = SkinStore.TryGet(starIndex, layerId);
            if (rec == null) return "请先『导入图片』或『导入视频』";
            if (string.IsNullOrEmpty(rec.imagePath)) return "请先『导入图片』";
            GameData gd;
            try { gd = GameMain.data; } catch (Exception) { gd = null; }
            if (gd == null) return "未进入游戏";
            if (gd.dysonSpheres == null || starIndex < 0 || starIndex >= gd.dysonSpheres.Length) return "戴森球数据未加载";
            var sphere = gd.dysonSpheres[starIndex];
            if (sphere == null || sphere.layersIdBased == null) return "戴森球尚未加载(进入该星系后会自动生效)";
            // Layer ids start at 1, so index 0 of layersIdBased is always rejected.
            if (layerId < 1 || layerId >= sphere.layersIdBased.Length) return "层级编号无效";
            var layer = sphere.layersIdBased[layerId];
            if (layer == null) return "层" + layerId + "尚未建成(先在编辑器里建层)";
            bool ok;
            try { ok = PaintMapper.ApplyToLayer(layer, rec); }
            catch (Exception e) { _log?.LogWarning("应用涂装异常: " + e); return "涂装执行异常(详见日志)"; }
            if (!ok) return "涂装未执行(图片未就绪或格子数超限,详见日志)";
            // Marking the key painted stops Poll from painting this layer again until RepaintAll
            // clears the set.
            _paintedKeys.Add(rec.Key);
            StatusMessage = $"已应用 · 层{layerId} · {PaintMapper.LastPaintInfo}";
            return null;
        }

        /// <summary>导入图片(PNG/JPG)并应用到指定层。</summary>
        public static void ApplyImageToLayer(int starIndex, int layerId, string path)
        {
            string err;
            // The picture is loaded only to validate it and is destroyed at once; the baked
            // texture is built later by GetRuntimeTexture from the stored path.
            var tex = LoadTexture(path, out err);
            if (tex == null) { StatusMessage = "导入失败: " + err; _log?.LogWarning(StatusMessage); return; }
            UnityEngine.Object.Destroy(tex);
            var rec = SkinStore.GetOrCreate(starIndex, layerId);
            rec.imagePath = path;
            // Clearing isFrames sends Poll, OnLayerRefresh and the overlay down the picture branch.
            rec.isFrames = false;
            // Dropping the cached bake, failure mark and crop here ensures the repaint below uses
            // the new picture and not the previous one.
            InvalidateAssets(starIndex, layerId);
            SkinStore.Save();
            var msg = ApplyNow(starIndex, layerId);
            // A null result means success; otherwise the import is still saved and only the paint
            // step is reported as failed.
            StatusMessage = msg == null
                ? "已应用 · 层" + layerId + " · " + System.IO.Path.GetFileName(path) + " · " + PaintMapper.LastPaintInfo
                : "图片已导入,但 " + msg;
            _log?.LogInfo(StatusMessage);
        }

        /// <summary>清除某层的导入外观,恢复游戏默认。</summary>
        public static void RemoveLayerSkin(int starIndex, int layerId)
        {
            // Cached assets are dropped even when no record exists; the store is only saved when a
            // record was actually removed.
            InvalidateAssets(starIndex, layerId);
            if (SkinStore.Remove(starIndex, layerId))
            {
                SkinStore.Save();
                _paintedKeys.Remove(starIndex * 16L + layerId);
                StatusMessage = "已移除层" + layerId + "的外观";
            }
        }

        /// <summary>文件夹 · 帧导入(PNG 帧序列)。</summary>
        public static void ApplyFramesToLayer(int starIndex, int layerId, string folder)
        {
            if (string.IsNullOrEmpty(folder) || !System.IO.Directory.Exists(folder)) { StatusMessage = "导入失败: 文件夹不存在"; return; }
            // Only PNG files directly inside the folder are counted; subfolders are not searched.
            int n = System.IO.Directory.GetFiles(folder, "*.png").Length;
            if (n == 0) { StatusMessage = "导入失败: 文件夹内没有 PNG 帧"; return; }
            var rec = SkinStore.GetOrCreate(starIndex, layerId);
            // Clearing imagePath makes the picture branches of Poll, OnLayerRefresh and ApplyNow
            // skip this record.
            rec.isFrames = true; rec.framesPath = folder; rec.imagePath = null;
            SkinStore.Save();
            InvalidateAssets(starIndex, layerId);
            // Playback starts at once without waiting for Poll.
            OverlaySkinRenderer.EnsureFlipbook(folder);
            float fps = CfgFlipbookFps != null ? CfgFlipbookFps.Value : 10f;
            StatusMessage = "已应用 · 层" + layerId + " · 帧序列 " + n + " 帧 · " + fps + "fps 循环";
            _log?.LogInfo(StatusMessage);
        }

        // ------------------------------------------------- 重贴/清除(面板按钮用)
        /// <summary>重贴所有已存图片(不重载图,只重新涂装)。</summary>
        public static void RepaintAll() { _paintedKeys.Clear(); Poll(); }
        /// <summary>清除所有已存图片外观,恢复游戏默认。</summary>
        public static void ClearAllSkins()
        {
            // Assets are invalidated before Records is cleared, because the record list is what
            // supplies the star and layer of each cache entry.
            foreach (var r in SkinStore.Records) InvalidateAssets(r.starIndex, r.layerId);
            SkinStore.Records.Clear();
            SkinStore.Save();
            _paintedKeys.Clear();
            StatusMessage = "已清除全部外观";
        }

        /// <summary>轮询:把尚未涂装的已存外观补涂上去,帧序列确保在播放。</summary>
        public static void Poll()
        {
            try
            {
                var gd = GameMain.data;
                if (gd == null || gd.galaxy == null || gd.galaxy.stars == null) return;
                foreach (var r in SkinStore.Records)
                {
                    if (r.starIndex < 0 || r.starIndex >= gd.galaxy.stars.Length) continue;
                    // The star range is checked against galaxy.stars before dysonSpheres is
                    // indexed; slots without a sphere are skipped.
                    var sphere = gd.dysonSpheres[r.starIndex];
                    if (sphere == null || sphere.layersIdBased == null) continue;
                    if (r.layerId < 1 || r.layerId >= sphere.layersIdBased.Length) continue;
                    var layer = sphere.layersIdBased[r.layerId];
                    long k = r.Key;
                    // Frame records only need their flipbook kept alive, and only while the layer
                    // exists; they never enter _paintedKeys.
                    if (r.isFrames)
                    {
                        if (layer != null) OverlaySkinRenderer.EnsureFlipbook(r.framesPath);
                        continue;
                    }
                    // A picture record is skipped once painted, while its layer is missing or when
                    // it has no path.
                    if (layer == null || _paintedKeys.Contains(k) || string.IsNullOrEmpty(r.imagePath)) continue;
                    bool ok = false;
                    try { ok = PaintMapper.ApplyToLayer(layer, r); }
                    catch (Exception e) { _log?.LogDebug("涂装路径异常: " + e.Message); }
                    // A failed or throwing paint leaves the key out of the set, so the next Poll
                    // tries again.
                    if (ok) _paintedKeys.Add(k);
                }
            }
            catch (Exception e) { _log?.LogDebug("Poll 异常: " + e); }
        }

        public static void OnLayerRefresh(DysonSphereLayer layer)
        {
            // The star index comes from the layer's own sphere, so a refresh on any star finds the
            // matching stored record.
            if (layer == null || layer.dysonSphere == null || layer.dysonSphere.starData == null) return;
            var r = SkinStore.TryGet(layer.dysonSphere.starData.index, layer.id);
            if (r == null) return;
            if (r.isFrames) { if (!string.IsNullOrEmpty(r.framesPath)) OverlaySkinRenderer.EnsureFlipbook(r.framesPath); return; }
            if (string.IsNullOrEmpty(r.imagePath)) return;
            // Repaints whether or not the key is in _paintedKeys and does not add it, so layer
            // rebuilds always get the picture back.
            try { PaintMapper.ApplyToLayer(layer, r); } catch (Exception e) { _log?.LogDebug("OnLayerRefresh 异常: " + e.Message); }
        }
    }
}
