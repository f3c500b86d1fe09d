/*
 * Temporarily switches off every renderer under a held item and keeps each one's earlier enabled
 * flag in two parallel lists, so Restore can put back exactly what was there.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RopePreview;

/// <summary>
/// 预览期间隐藏玩家手中的发射器所有 Renderer，避免遮挡视线；
/// 停止预览后逐项恢复原有启用状态。
/// </summary>
public static class HeldItemHider
{
    /// <summary>
    /// Index i here matches index i in _previousEnabled; the two lists are always filled and
    /// cleared together.
    /// </summary>
    private static readonly List<Renderer> _hidden = new List<Renderer>();
    private static readonly List<bool> _previousEnabled = new List<bool>();

    public static void Hide(GameObject itemRoot)
    {
        // Restoring first means a repeated Hide never records already-disabled renderers as
        // "previously off" and loses their real state.
        Restore();
        if (itemRoot == null)
            return;

        var renderers = itemRoot.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            var r = renderers[i];
            if (r == null)
                continue;
            _hidden.Add(r);
            _previousEnabled.Add(r.enabled);
            r.enabled = false;
        }
    }

    public static void Restore()
    {
        for (int i = 0; i < _hidden.Count; i++)
        {
            if (_hidden[i] != null)
                _hidden[i].enabled = _previousEnabled[i];
        }
        _hidden.Clear();
        _previousEnabled.Clear();
    }
}
