/*
 * Update toggles the panel on the hotkey and calls ShellSkinApplier.Poll at most once a second.
 * OnGUI draws the panel only while it is open. Its buttons pass the current star, the selected
 * layer and the typed path to ShellSkinApplier, and it previews the selected layer's stored
 * texture cropped to its content.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DysonShellSkin
{
    /// <summary>
    /// 隐藏的控制器:热键开关编辑面板,约每秒轮询一次把已存外观补涂到已建成的层上。
    /// </summary>
    internal class SkinController : MonoBehaviour
    {
        private bool _open;
        /// <summary>
        /// Starts at zero, so the first Update polls at once.
        /// </summary>
        private float _nextPoll;
        private string _path = "";
        private Rect _window = new Rect(80f, 80f, 420f, 0f);

        void Update()
        {
            if (ShellSkinApplier.PanelKeyDown())
            {
                // With no local star, the index becomes -1, and DrawPanel then finds no sphere.
                _open = !_open;
                // 打开时锁定玩家所在的恒星
                if (_open) ShellSkinApplier.CurrentStarIndex = GameMain.localStar != null ? GameMain.localStar.index : -1;
            }
            if (Time.time >= _nextPoll)
            {
                // The next poll is scheduled from now, so after a long frame only one poll runs,
                // not a burst to catch up.
                _nextPoll = Time.time + 1f;
                ShellSkinApplier.Poll();
            }
        }

        void OnGUI()
        {
            if (_open) _window = GUILayout.Window(0x5D5, _window, DrawPanel, "戴森壳面外观 v" + DysonShellSkinPlugin.VER);
        }

        void DrawPanel(int id)
        {
            int star = ShellSkinApplier.CurrentStarIndex;
            GUILayout.Label("恒星: " + star);

            // 层选择:该恒星戴森球已有的层
            var gd = GameMain.data;
            // Spheres are indexed by star index; -1 or an out-of-range star gives null.
            var sphere = gd != null && gd.dysonSpheres != null && star >= 0 && star < gd.dysonSpheres.Length ? gd.dysonSpheres[star] : null;
            var ids = new List<int>();
            if (sphere != null && sphere.layersIdBased != null)
                foreach (var l in sphere.layersIdBased) if (l != null) ids.Add(l.id);
            if (ids.Count == 0) GUILayout.Label("该恒星还没有戴森球层");
            else
            {
                var names = ids.ConvertAll(i => "层" + i).ToArray();
                // This is -1 when the selected layer is not on this star, so no tab is marked
                // until one is picked.
                int sel = ids.IndexOf(ShellSkinApplier.SelectedLayer);
                int pick = GUILayout.Toolbar(sel, names);
                if (pick >= 0 && pick != sel) ShellSkinApplier.SelectedLayer = ids[pick];
            }

            GUILayout.Label("图片路径(PNG/JPG),或 PNG 帧所在的文件夹:");
            _path = GUILayout.TextField(_path);
            // Read after the toolbar, so a tab picked this frame already applies to the buttons
            // below.
            int layer = ShellSkinApplier.SelectedLayer;
            if (GUILayout.Button("导入图片")) ShellSkinApplier.ApplyImageToLayer(star, layer, _path);
            if (GUILayout.Button("导入视频")) ShellSkinApplier.ApplyFramesToLayer(star, layer, _path);
            if (GUILayout.Button("移除本层")) ShellSkinApplier.RemoveLayerSkin(star, layer);
            if (GUILayout.Button("重贴全部")) ShellSkinApplier.RepaintAll();
            if (GUILayout.Button("清除全部")) ShellSkinApplier.ClearAllSkins();
            GUILayout.Label(ShellSkinApplier.StatusMessage);

            // 预览:选中层的球面图,只显示内容区,按内容宽高比
            var rec = SkinStore.TryGet(star, layer);
            var tex = rec != null ? ShellSkinApplier.GetRuntimeTexture(rec) : null;
            if (tex != null)
            {
                Vector4 c = ShellSkinApplier.GetTexCrop(rec);
                Vector2 size = ShellSkinApplier.GetTexContentSize(rec);
                // The height keeps the content's aspect: a 2:1 content size gives a 400 by 200
                // preview.
                Rect area = GUILayoutUtility.GetRect(400f, 400f * size.y / size.x);
                // The crop holds min and max corners, which are turned here into position and
                // size.
                GUI.DrawTextureWithTexCoords(area, tex, new Rect(c.x, c.y, c.z - c.x, c.w - c.y));
            }
            GUI.DragWindow();
        }
    }
}
