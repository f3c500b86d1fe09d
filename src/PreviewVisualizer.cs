/*
 * Owns one marker sphere and one LineRenderer, created lazily on the first ShowMarker and reused
 * across previews. Each frame, Update reads the rope simulator and draws its sorted segment
 * positions. With fewer than two segments it falls back to a straight anchor-to-end line. It moves
 * the marker to the rope end or, failing that, the raycast target. While a vine preview is active
 * it empties its own line and hides the marker. The _isVisible flag gates all per-frame work.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RopePreview;

/// <summary>
/// 负责在客户端显示绳索预览的可视化元素：
/// 半透明绳索曲线 + 末端落点标记
/// </summary>
public static class PreviewVisualizer
{
    private static GameObject _markerObj;
    private static Transform _markerTransform;
    /// <summary>
    /// Reused every frame to avoid allocations; FillSegmentPositions clears and refills it before
    /// it is read.
    /// </summary>
    private static readonly List<Vector3> _segmentBuffer = new List<Vector3>(64);

    // 绳索曲线可视化
    private static LineRenderer _lineRenderer;
    private static GameObject _lineObj;
    private static readonly Color RopeLineColor = new Color(1f, 0.92f, 0.35f, 0.95f);

    private static bool _isVisible;

    /// <summary>
    /// 开始显示预览（直接显示，由 PreviewBinder 的长按逻辑控制）
    /// </summary>
    public static void ShowMarker()
    {
        if (_markerObj == null)
            CreateMarker();
        if (_lineObj == null)
            CreateLine();
        _markerObj.SetActive(true);
        _lineObj.SetActive(true);
        _isVisible = true;
    }

    /// <summary>
    /// 隐藏预览
    /// </summary>
    public static void HideMarker()
    {
        if (_markerObj != null) _markerObj.SetActive(false);
        if (_lineObj != null) _lineObj.SetActive(false);
        _isVisible = false;
    }

    /// <summary>
    /// 每帧由 PreviewBinder 驱动，更新可视化位置。
    /// </summary>
    public static void Update()
    {
        if (!_isVisible)
            return;

        // With a vine preview active, the rope line is emptied and the marker hidden, so nothing
        // stale from an earlier rope preview stays on screen.
        if (VinePreviewSimulator.IsActive)
        {
            if (_lineRenderer != null)
                _lineRenderer.positionCount = 0;
            SetMarkerActive(false);
            return;
        }

        SetMarkerActive(true);

        var anchorPos = RopePreviewSimulator.GetAnchorPosition();
        var endPos = RopePreviewSimulator.GetEndPosition();
        var target = RopePreviewSimulator.GetTargetPoint();

        if (_lineRenderer != null)
        {
            int segmentCount = RopePreviewSimulator.FillSegmentPositions(_segmentBuffer);
            // The fallback end prefers the rope end, then the raycast target. For example, a count
            // of 1 with both anchor and target known becomes a two-point line; if either is
            // missing, the line drops to zero points.
            if (segmentCount < 2)
            {
                var fallbackEnd = endPos ?? target;
                if (anchorPos.HasValue && fallbackEnd.HasValue)
                {
                    _segmentBuffer.Clear();
                    _segmentBuffer.Add(anchorPos.Value);
                    _segmentBuffer.Add(fallbackEnd.Value);
                    segmentCount = 2;
                }
                else
                {
                    segmentCount = 0;
                }
            }

            EnsureLinePoints(segmentCount);
            for (int i = 0; i < segmentCount; i++)
                _lineRenderer.SetPosition(i, _segmentBuffer[i]);
        }

        var markerPos = endPos ?? target;
        if (markerPos.HasValue && _markerTransform != null)
            _markerTransform.position = markerPos.Value;
    }

    private static void SetMarkerActive(bool active)
    {
        if (_markerObj != null && _markerObj.activeSelf != active)
            _markerObj.SetActive(active);
    }

    private static void EnsureLinePoints(int count)
    {
        // positionCount is written only when it differs, so a steady count is not reassigned every
        // frame.
        if (_lineRenderer != null && _lineRenderer.positionCount != count)
            _lineRenderer.positionCount = count;
    }

    private static void CreateMarker()
    {
        _markerObj = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        _markerObj.name = "[RopePreview]Marker";
        _markerTransform = _markerObj.transform;

        // The collider is removed so the marker sphere takes no part in collisions or raycasts.
        var collider = _markerObj.GetComponent<Collider>();
        if (collider != null) Object.Destroy(collider);

        var renderer = _markerObj.GetComponent<Renderer>();
        if (renderer != null)
        {
            var mat = renderer.material;
            // Falls back to yellow when the plugin or its config entry is not available yet.
            mat.color = Plugin.Instance != null && Plugin.MarkerColor != null ? Plugin.MarkerColor.Value : Color.yellow;
            // Mode 3, the alpha-blend keyword and render queue 3000 set up transparent drawing;
            // the alpha is then forced to 0.8 while the configured RGB is kept.
            mat.SetFloat("_Mode", 3); // Transparent
            mat.EnableKeyword("_ALPHABLEND_ON");
            mat.renderQueue = 3000;
            mat.color = new Color(mat.color.r, mat.color.g, mat.color.b, 0.8f);
        }

        var size = Plugin.Instance != null && Plugin.MarkerSize != null ? Plugin.MarkerSize.Value : 0.3f;
        _markerTransform.localScale = Vector3.one * size;
    }

    private static void CreateLine()
    {
        _lineRenderer = CreateLineRenderer("[RopePreview]Line");
        _lineObj = _lineRenderer.gameObject;
    }

    /// <summary>
    /// 创建预览曲线用的 LineRenderer（锁链预览也用它）
    /// </summary>
    internal static LineRenderer CreateLineRenderer(string name)
    {
        var lineRenderer = new GameObject(name).AddComponent<LineRenderer>();
        lineRenderer.startWidth = 0.1f;
        lineRenderer.endWidth = 0.1f;
        lineRenderer.positionCount = 0;
        lineRenderer.useWorldSpace = true;
        lineRenderer.startColor = RopeLineColor;
        lineRenderer.endColor = RopeLineColor;
        lineRenderer.numCapVertices = 4;
        lineRenderer.numCornerVertices = 4;

        // 使用 Unity 内置 shader，优先选 Sprites/Default 这种不依赖场景 shader 的
        var shader = Shader.Find("Sprites/Default");
        if (shader == null)
            shader = Shader.Find("Unlit/Color");
        if (shader == null)
            shader = Shader.Find("Hidden/Internal-Colored");
        if (shader != null)
            lineRenderer.material = new Material(shader);
        return lineRenderer;
    }

    public static void Dispose()
    {
        // Hiding first clears _isVisible so Update does nothing afterwards; the objects are then
        // destroyed at once and their fields nulled, so a later ShowMarker recreates them.
        HideMarker();
        _segmentBuffer.Clear();
        if (_markerObj != null)
        {
            Object.DestroyImmediate(_markerObj);
            _markerObj = null;
            _markerTransform = null;
        }
        if (_lineObj != null)
        {
            Object.DestroyImmediate(_lineObj);
            _lineObj = null;
            _lineRenderer = null;
        }
    }
}
