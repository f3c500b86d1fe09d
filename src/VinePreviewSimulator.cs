using UnityEngine;

namespace RopePreview;

/// <summary>
/// 锁链发射器预览：沿与绳索相同的射线找到落点，画一条从发射器到落点的线。
/// </summary>
public static class VinePreviewSimulator
{
    private static VineShooter _shooter;
    private static Vector3 _hitPoint;
    private static LineRenderer _lineRenderer;

    /// <summary>
    /// 锁链预览进行中；此时 PreviewVisualizer 清空绳索曲线并隐藏标记
    /// </summary>
    public static bool IsActive => _shooter != null;

    /// <summary>
    /// 请求开始预览，返回是否成功创建
    /// </summary>
    public static bool StartPreview(VineShooter shooter)
    {
        // Clears any previous chain preview, so at most one line exists.
        StopPreview();

        if (!RopePreviewSimulator.RaycastAnchor(shooter.maxLength, out RaycastHit hit))
        {
            Plugin.Log?.LogInfo("[绳索炮预览] 射线未命中任何地面，不显示预览");
            return false;
        }

        _shooter = shooter;
        _hitPoint = hit.point;
        _lineRenderer = PreviewVisualizer.CreateLineRenderer("[RopePreview]VineLine");
        return true;
    }

    /// <summary>
    /// 预览期间每帧调用，让线跟随发射器当前位置
    /// </summary>
    public static void Tick()
    {
        if (_shooter == null || _lineRenderer == null)
            return;

        _lineRenderer.positionCount = 2;
        _lineRenderer.SetPosition(0, _shooter.transform.position);
        _lineRenderer.SetPosition(1, _hitPoint);
    }

    public static void StopPreview()
    {
        // The line object is destroyed here, since Plugin.OnDestroy only stops this simulator.
        if (_lineRenderer != null)
            Object.DestroyImmediate(_lineRenderer.gameObject);
        _lineRenderer = null;
        _shooter = null;
    }
}
