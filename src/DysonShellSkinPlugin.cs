/*
 * Loads the mod. Awake publishes the logger, hands the config and logger to ShellSkinApplier, and
 * creates a persistent SkinController object. It then applies four Harmony postfix classes one at
 * a time. The DrawModels postfix passes each segment-renderer draw to OverlaySkinRenderer. The
 * other three postfixes send every imported or newly added layer to
 * ShellSkinApplier.OnLayerRefresh. OnDestroy shuts the overlay renderer down and removes this
 * plugin's patches.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DysonShellSkin
{
    [BepInPlugin(GUID, NAME, VER)]
    public class DysonShellSkinPlugin : BaseUnityPlugin
    {
        public const string GUID = "local.DysonShellSkin";
        public const string NAME = "DysonShellSkin";
        public const string VER = "1.4.2";

        internal static ManualLogSource Log;
        private Harmony _harmony;

        void Awake()
        {
            // Log is set before Init and before the patch loop, because both log through it.
            Log = Logger;

            ShellSkinApplier.Init(Config, Log);

            // Controller 隐藏 GameObject:按 Alt+D 开关面板
            var go = new GameObject("DysonShellSkin.Controller");
            go.AddComponent<SkinController>();
            // DontDestroyOnLoad keeps the controller, and so its hotkey, alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(go);

            _harmony = new Harmony(GUID);
            var patchTypes = new[]
            {
                typeof(DysonSphereSegmentRenderer_DrawModels_Patch),
                typeof(DysonSphereLayer_Import_Patch),
                typeof(DysonSphere_AddLayerOnId_Patch),
                typeof(DysonSphere_AddLayer_Patch),
            };
            foreach (var t in patchTypes)
            {
                // Each type is patched on its own, so one failing patch is logged as a warning and
                // the remaining types are still applied.
                try { _harmony.PatchAll(t); Log.LogInfo("补丁应用成功: " + t.Name); }
                catch (Exception e) { Log.LogWarning("补丁应用失败: " + t.Name + " -> " + e.Message); }
            }

            Log.LogInfo($"[DysonShellSkin] v{VER} 已加载。戴森球编辑界面内按 Alt+D 打开编辑面板");
        }

        void OnDestroy()
        {
            OverlaySkinRenderer.Shutdown();
            // _harmony stays null if Awake never reached its creation, so the check avoids a
            // NullReferenceException on shutdown.
            if (_harmony != null) _harmony.UnpatchSelf();
        }
    }

    // ---------------- Harmony 补丁: 壳面渲染 ----------------
    [HarmonyPatch(typeof(DysonSphereSegmentRenderer), "DrawModels")]
    internal static class DysonSphereSegmentRenderer_DrawModels_Patch
    {
        static void Postfix(DysonSphereSegmentRenderer __instance, ERenderPlace place)
        {
            // Being a postfix, this runs after the game's own DrawModels for the same render
            // place.
            OverlaySkinRenderer.OnDrawModels(__instance, place);
        }
    }

    // ---------------- 层刷新钩子 ----------------
    [HarmonyPatch(typeof(DysonSphereLayer), "Import")]
    internal static class DysonSphereLayer_Import_Patch
    {
        static void Postfix(DysonSphereLayer __instance)
        {
            ShellSkinApplier.OnLayerRefresh(__instance);
        }
    }

    [HarmonyPatch(typeof(DysonSphere), "AddLayerOnId")]
    internal static class DysonSphere_AddLayerOnId_Patch
    {
        static void Postfix(DysonSphereLayer __result)
        {
            // __result is the layer the original method returned; a null result is skipped, so
            // OnLayerRefresh only receives real layers.
            if (__result != null) ShellSkinApplier.OnLayerRefresh(__result);
        }
    }

    [HarmonyPatch(typeof(DysonSphere), "AddLayer")]
    internal static class DysonSphere_AddLayer_Patch
    {
        static void Postfix(DysonSphereLayer __result)
        {
            if (__result != null) ShellSkinApplier.OnLayerRefresh(__result);
        }
    }
}
