/*
 * Keeps one record per star and layer in a static list that the rest of the plugin searches and
 * edits directly. Save rewrites the whole file from the list, and Load replaces the list with the
 * file's lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DysonShellSkin
{
    // 一条外观记录:某恒星某层的图片或帧序列文件夹。
    internal class SkinRecord
    {
        public int starIndex;
        public int layerId;
        public string imagePath;
        public bool isFrames;
        public string framesPath;
        /// <summary>
        /// Star 1, layer 2 gives 18; keys stay distinct only while layer ids are below 16.
        /// </summary>
        public long Key => starIndex * 16L + layerId;   // 与 ShellSkinApplier 缓存的键相同
    }

    // 已存外观:存在 BepInEx 配置目录的一个文本文件里,每行一条(制表符分隔),插件载入时读回。
    internal static class SkinStore
    {
        internal static readonly List<SkinRecord> Records = new List<SkinRecord>();
        private static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath, "DysonShellSkin_skins.txt");

        public static SkinRecord TryGet(int starIndex, int layerId)
            => Records.Find(r => r.starIndex == starIndex && r.layerId == layerId);

        public static SkinRecord GetOrCreate(int starIndex, int layerId)
        {
            var r = TryGet(starIndex, layerId);
            // A new record has no paths and isFrames false until the caller fills them in.
            if (r == null) Records.Add(r = new SkinRecord { starIndex = starIndex, layerId = layerId });
            return r;
        }

        /// <summary>返回是否有记录被移除。</summary>
        public static bool Remove(int starIndex, int layerId)
            => Records.RemoveAll(r => r.starIndex == starIndex && r.layerId == layerId) > 0;

        public static void Save()
        {
            var sb = new StringBuilder();
            // The fields on each line are star, layer, 1 or 0 for frames, image path and frames
            // path; a null path is written as an empty field.
            foreach (var r in Records)
                sb.Append(r.starIndex).Append('\t').Append(r.layerId).Append('\t').Append(r.isFrames ? 1 : 0).Append('\t')
                  .Append(r.imagePath).Append('\t').Append(r.framesPath).Append('\n');
            // A write failure is only logged and leaves the list in memory unchanged.
            try { File.WriteAllText(FilePath, sb.ToString(), Encoding.UTF8); }
            catch (Exception e) { DysonShellSkinPlugin.Log?.LogWarning("外观保存失败: " + e.Message); }
        }

        public static void Load()
        {
            Records.Clear();
            if (!File.Exists(FilePath)) return;
            foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
            {
                var f = line.Split('\t');
                // Lines with fewer than five fields, such as a blank line, are skipped.
                if (f.Length < 5) continue;
                // Empty path fields read back as null, matching what Save writes for null.
                Records.Add(new SkinRecord
                {
                    starIndex = int.Parse(f[0]), layerId = int.Parse(f[1]), isFrames = f[2] == "1",
                    imagePath = f[3].Length > 0 ? f[3] : null, framesPath = f[4].Length > 0 ? f[4] : null,
                });
            }
            DysonShellSkinPlugin.Log?.LogInfo("已读回 " + Records.Count + " 条外观记录");
        }
    }
}
