/*
 * Polls the preview key every frame and runs a small state machine. A fresh press starts a rope or
 * vine preview for the held launcher. Releasing the key starts a grace period of ReleaseBuffer
 * seconds, while switching items or disabling the plugin stops the preview at once. While
 * previewing, it ticks both simulators and then the visualizer, in that order, so the drawing uses
 * this frame's simulated state. StopPreview resets every shared static helper whichever simulator
 * was used.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace RopePreview;

/// <summary>
/// 管理预览按钮交互与预览可视化实例的生命周期。
/// </summary>
public class PreviewBinder : MonoBehaviour
{
    private bool _wasDown;
    private float _releaseTime;
    private bool _isPreviewing;
    private GameObject _previewItem;

    private void Update()
    {
        if (Plugin.Instance == null || !Plugin.EnablePreview.Value)
        {
            if (_isPreviewing)
                StopPreview();
            return;
        }

        var keyDown = IsPreviewKeyHeld();
        // Only the rising edge starts a preview, so holding the key after a failed start does not
        // retry on every frame.
        if (keyDown && !_wasDown && !_isPreviewing)
            StartPreview();

        // 切换/丢下预览物品时主动停止预览并恢复被隐藏的模型
        if (_isPreviewing && !IsHoldingPreviewItem())
            StopPreview();

        // The falling edge records the release time. With the default 0.5 s buffer, a release at
        // t=10.0 stops the preview on the first frame at or after t=10.5. Pressing again before
        // then keeps it running, and the next release records a new time.
        if (!keyDown && _wasDown && _isPreviewing)
            _releaseTime = Time.time;

        if (_isPreviewing && !keyDown && Time.time - _releaseTime >= Plugin.ReleaseBuffer.Value)
            StopPreview();

        // Updated only after the edge checks above, which compare against the previous frame's key
        // state.
        _wasDown = keyDown;

        if (_isPreviewing)
        {
            RopePreviewSimulator.Tick();
            VinePreviewSimulator.Tick();
            PreviewVisualizer.Update();
        }
    }

    /// <summary>
    /// 通过 BepInEx UnityInput 检测预览键；组合键时需全部按住。
    /// 必须包含主键本身，避免仅有修饰键时误判。
    /// </summary>
    private static bool IsPreviewKeyHeld()
    {
        if (Plugin.PreviewKey == null)
            return false;

        var shortcut = Plugin.PreviewKey.Value;
        if (shortcut.MainKey == KeyCode.None)
            return false;

        var modifiers = shortcut.Modifiers;
        if (modifiers != null)
        {
            foreach (var modifier in modifiers)
            {
                if (!IsKeyHeld(modifier))
                    return false;
            }
        }

        return IsKeyHeld(shortcut.MainKey);
    }

    private static bool IsKeyHeld(KeyCode key)
    {
        if (key == KeyCode.None)
            return false;
        try
        {
            var input = BepInEx.UnityInput.Current;
            return input != null && input.GetKey(key);
        }
        catch
        {
            return false;
        }
    }

    private void StartPreview()
    {
        var player = Player.localPlayer;
        if (player?.character == null)
            return;

        var item = player.character.data?.currentItem;
        if (item == null)
            return;

        // A RopeShooter takes precedence. Only items without one are tried as a VineShooter, and
        // an item with neither is ignored.
        var shooter = item.GetComponentInChildren<RopeShooter>(true);
        if (shooter != null)
        {
            if (!RopePreviewSimulator.StartPreview(shooter))
                return;
        }
        else
        {
            var vine = item.GetComponentInChildren<VineShooter>(true);
            if (vine == null)
                return;
            if (!VinePreviewSimulator.StartPreview(vine))
                return;
        }

        // Reached only after a simulator accepted the start; on failure nothing is hidden and no
        // marker is shown.
        _isPreviewing = true;
        _releaseTime = 0f;
        _previewItem = item.gameObject;

        if (Plugin.HideHeldItem.Value)
            HeldItemHider.Hide(_previewItem);

        PreviewVisualizer.ShowMarker();
    }

    private void StopPreview()
    {
        _isPreviewing = false;
        _previewItem = null;

        HeldItemHider.Restore();
        RopePreviewSimulator.StopPreview();
        VinePreviewSimulator.StopPreview();
        PreviewVisualizer.HideMarker();
    }

    /// <summary>
    /// 检查玩家当前手持物品是否仍是进入预览时的那把发射器。
    /// </summary>
    private bool IsHoldingPreviewItem()
    {
        if (_previewItem == null)
            return false;

        var item = Player.localPlayer?.character?.data?.currentItem;
        if (item == null)
            return false;

        return item.gameObject == _previewItem;
    }

    private void OnDestroy()
    {
        if (_isPreviewing)
            StopPreview();
        else
            HeldItemHider.Restore();
    }
}
