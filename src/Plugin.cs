/*
 * Sets up the BepInEx plugin. Awake publishes the logger and instance, then binds the six config
 * entries that other classes read through static fields. It then applies every Harmony patch in
 * the assembly and creates a persistent object carrying PreviewBinder, which drives the preview
 * each frame. OnDestroy tears down the shared static state of the hider, both simulators and the
 * visualizer.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RopePreview;

[BepInPlugin("RopePreview", "绳索炮预览", "0.4.5")]
public class Plugin : BaseUnityPlugin
{
    internal static ManualLogSource Log { get; private set; }

    public static Plugin Instance { get; private set; }

    public static ConfigEntry<KeyboardShortcut> PreviewKey;
    public static ConfigEntry<bool> EnablePreview;
    public static ConfigEntry<float> ReleaseBuffer;
    public static ConfigEntry<bool> HideHeldItem;
    public static ConfigEntry<Color> MarkerColor;
    public static ConfigEntry<float> MarkerSize;

    private void Awake()
    {
        Log = Logger;
        Instance = this;

        Log.LogInfo("[绳索炮预览] v0.4.5 加载完成");
        // Binding must come before the binder is created, since PreviewBinder.Update reads these
        // entries, and before the log line below that prints PreviewKey.Value.
        BindConfig();

        var harmony = new Harmony("RopePreview");
        harmony.PatchAll(Assembly.GetExecutingAssembly());

        var binderObj = new GameObject("[RopePreview]Binder");
        // Kept alive across scene loads so the per-frame key polling continues after a level
        // change.
        DontDestroyOnLoad(binderObj);
        binderObj.AddComponent<PreviewBinder>();

        Log.LogInfo($"[绳索炮预览] 已就绪，按住预览键（当前：{PreviewKey.Value}）即可预览绳索/锁链落点");
        Log.LogInfo($"[绳索炮预览] 输入后端: {DescribeInputBackend()}");
    }

    private static string DescribeInputBackend()
    {
        // Reading the input backend can throw; the log then reports it as unavailable instead of
        // aborting Awake.
        try
        {
            return BepInEx.UnityInput.Current?.GetType().Name ?? "null";
        }
        catch
        {
            return "不可用";
        }
    }

    private void BindConfig()
    {
        PreviewKey = Config.Bind("General", "Preview Key",
            new KeyboardShortcut(KeyCode.Mouse1),
            "按住此键预览绳索炮落点（默认鼠标右键）");
        EnablePreview = Config.Bind("General", "Enable Preview", true, "启用绳索炮预览");
        ReleaseBuffer = Config.Bind("General", "Release Buffer", 0.5f,
            "松开按键后延迟多少秒才停止预览（避免抖动）");
        HideHeldItem = Config.Bind("General", "Hide Held Item", true,
            "预览时隐藏手中的发射器（绳索炮/反重绳索炮/锁链发射器），避免遮挡视线");
        MarkerColor = Config.Bind("General", "Marker Color", Color.yellow, "绳索末端落点标记的颜色");
        MarkerSize = Config.Bind("General", "Marker Size", 0.3f, "绳索末端落点标记的大小");
    }

    private void OnDestroy()
    {
        HeldItemHider.Restore();
        RopePreviewSimulator.Dispose();
        VinePreviewSimulator.StopPreview();
        PreviewVisualizer.Dispose();
    }
}
