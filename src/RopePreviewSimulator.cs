/*
 * Builds a local rope with Object.Instantiate. A camera raycast finds the hit point, and the
 * shooter's anchor prefab is spawned there. A rope prefab is then spawned at the anchor point and
 * attached to it using the shooter's length. Every spawned object goes into _previewObjects, which
 * drives teardown and lets the Harmony patch report IsMine as true for those objects and their
 * children. The getters and FillSegmentPositions read the live segment transforms for drawing.
 * StopPreview runs before every start and on every stop, destroying all clones.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RopePreview;

public static class RopePreviewSimulator
{
    private static GameObject _anchorObj;
    private static GameObject _ropeObj;
    private static Rope _currentRope;
    private static RopeAnchor _currentAnchor;
    /// <summary>
    /// Also checked by IsPreviewObjectOrChild, so the patch affects only objects listed here and
    /// their descendants.
    /// </summary>
    private static readonly HashSet<GameObject> _previewObjects = new HashSet<GameObject>();
    private static Vector3 _targetPoint;
    private static bool _hasTarget;
    private static float _diagTimer;

    /// <summary>
    /// 请求开始预览，返回是否成功创建
    /// </summary>
    public static bool StartPreview(RopeShooter shooter)
    {
        // Clears any earlier preview so only one set of clones exists at a time.
        StopPreview();

        if (!RaycastAnchor(shooter.maxLength, out RaycastHit hit))
        {
            Plugin.Log?.LogInfo("[绳索炮预览] 射线未命中任何地面，不显示预览");
            return false;
        }

        Quaternion rotation = ComputeAnchorRotation(shooter, hit.normal);

        _targetPoint = hit.point;
        _hasTarget = true;

        return CreatePreviewRope(shooter, hit.point, rotation);
    }

    /// <summary>
    /// 从相机中心向前投射射线，命中目标可用地面
    /// </summary>
    internal static bool RaycastAnchor(float maxLength, out RaycastHit hit)
    {
        hit = default;
        var cam = Camera.main;
        if (cam == null)
            return false;

        return Physics.Raycast(
            cam.transform.position,
            cam.transform.forward,
            out hit,
            maxLength,
            HelperFunctions.LayerType.Map.ToLayerMask(),
            QueryTriggerInteraction.UseGlobal);
    }

    /// <summary>
    /// 计算锚点旋转，使其 up 轴朝向命中法线，参考服务端射击逻辑
    /// </summary>
    private static Quaternion ComputeAnchorRotation(RopeShooter shooter, Vector3 normal)
    {
        Quaternion rotation = pworld.Scripts.Extensions.ExtQuaternion.FromUpAndRightPrioUp(shooter.transform.forward, normal);
        // A dot below 0.5 means the normal is more than 60 degrees from straight up, and the
        // anchor is then turned 180 degrees about its up axis. For example, a vertical wall gives
        // a dot of 0 and is flipped, while a flat floor gives 1 and is not.
        if (Vector3.Dot(normal, Vector3.up) < 0.5f)
            rotation *= Quaternion.Euler(0f, 180f, 0f);
        return rotation;
    }

    private static bool CreatePreviewRope(RopeShooter shooter, Vector3 hitPoint, Quaternion rotation)
    {
        if (shooter.ropeAnchorWithRopePref == null)
        {
            Plugin.Log?.LogError("[绳索炮预览] ropeAnchorWithRopePref 为空");
            return false;
        }

        _anchorObj = Object.Instantiate(shooter.ropeAnchorWithRopePref, hitPoint, rotation);
        // Registered right after instantiation, so the failure paths below, which call
        // StopPreview, destroy it too.
        _previewObjects.Add(_anchorObj);

        var anchorWithRope = _anchorObj.GetComponent<RopeAnchorWithRope>();
        _currentAnchor = _anchorObj.GetComponent<RopeAnchor>();

        if (anchorWithRope == null || _currentAnchor == null)
        {
            Plugin.Log?.LogError("[绳索炮预览] 无法获取 RopeAnchorWithRope 或 RopeAnchor");
            StopPreview();
            return false;
        }

        if (anchorWithRope.anchor == null)
            anchorWithRope.anchor = _currentAnchor;

        anchorWithRope.ropeSegmentLength = shooter.length;

        if (anchorWithRope.ropePrefab == null)
        {
            Plugin.Log?.LogError("[绳索炮预览] ropePrefab 为空");
            StopPreview();
            return false;
        }

        // 从锚点实际位置在世界根目录实例化绳索
        _ropeObj = Object.Instantiate(
            anchorWithRope.ropePrefab,
            _currentAnchor.anchorPoint.position,
            _currentAnchor.anchorPoint.rotation);
        _previewObjects.Add(_ropeObj);

        _currentRope = _ropeObj.GetComponent<Rope>();
        if (_currentRope == null)
        {
            Plugin.Log?.LogError("[绳索炮预览] 无法获取 Rope 组件");
            StopPreview();
            return false;
        }

        // Segments and the attach call both use shooter.length, the same value set as
        // ropeSegmentLength on the anchor above.
        _currentRope.Segments = shooter.length;
        // 直接调用 Rope 的本地方法，绕过 PhotonView.IsMine 检查
        _currentRope.AttachToAnchor_Rpc(_currentAnchor.photonView, shooter.length);

        anchorWithRope.ropeInstance = _ropeObj;
        anchorWithRope.rope = _currentRope;

        return true;
    }

    /// <summary>
    /// 获取绳索末端的实际位置：从所有绳索分段中选出离锚点最远的那段位置，
    /// 比依赖引擎内部的 segEnd 字段更稳健。
    /// </summary>
    public static Vector3? GetEndPosition()
    {
        if (_currentRope == null || _currentAnchor == null)
            return null;

        var segments = _currentRope.GetRopeSegments();
        if (segments == null || segments.Count == 0)
            return null;

        Vector3 anchorPos = _currentAnchor.anchorPoint.position;
        Transform best = null;
        // Starting at -1 lets even a segment at zero distance be chosen; if every entry is null
        // the result is null.
        float bestSqr = -1f;
        for (int i = 0; i < segments.Count; i++)
        {
            var t = segments[i];
            if (t == null)
                continue;
            float sqr = (t.position - anchorPos).sqrMagnitude;
            if (sqr > bestSqr)
            {
                bestSqr = sqr;
                best = t;
            }
        }

        return best != null ? best.position : null;
    }

    /// <summary>
    /// 获取绳索锚点的实际位置
    /// </summary>
    public static Vector3? GetAnchorPosition()
    {
        if (_currentAnchor == null)
            return null;
        return _currentAnchor.anchorPoint.position;
    }

    /// <summary>
    /// 获取目标落点（射线击中的地面位置）
    /// </summary>
    public static Vector3? GetTargetPoint()
    {
        if (!_hasTarget)
            return null;
        return _targetPoint;
    }

    /// <summary>
    /// 预览期间每帧调用一次，每 0.5 秒输出一次诊断日志。
    /// </summary>
    public static void Tick()
    {
        if (_currentRope == null || _currentAnchor == null)
            return;

        _diagTimer += Time.deltaTime;
        if (_diagTimer < 0.5f)
            return;
        // Reset to zero rather than reduced by 0.5, so time beyond the interval is dropped.
        _diagTimer = 0f;

        var segments = _currentRope.GetRopeSegments();
        var anchorPos = _currentAnchor.anchorPoint.position;
        var endPos = GetEndPosition();
        Plugin.Log?.LogInfo($"[绳索炮预览] 诊断 段数={segments?.Count ?? 0} 锚点={anchorPos:F2} 末端={(endPos.HasValue ? endPos.Value.ToString("F2") : "无")}");
    }

    /// <summary>
    /// 收集绳索从锚点到末端的分段世界坐标点，用于在客户端绘制可视化曲线。
    /// 按距锚点由近到远排序，同距离则按引擎迭代顺序保持稳定。
    /// </summary>
    public static int FillSegmentPositions(List<Vector3> buffer)
    {
        buffer.Clear();

        if (_currentRope == null || _currentAnchor == null)
            return 0;

        var segments = _currentRope.GetRopeSegments();
        if (segments == null || segments.Count == 0)
            return 0;

        Vector3 anchorPos = _currentAnchor.anchorPoint.position;
        for (int i = 0; i < segments.Count; i++)
        {
            var t = segments[i];
            if (t == null)
                continue;

            Vector3 p = t.position;
            float sqr = (p - anchorPos).sqrMagnitude;

            // 插入排序（n 很小），保持距锚点由近到远的顺序，
            // 同距离时新元素放在已有元素之后
            int insertAt = buffer.Count;
            // Walks back past stored points whose squared distance is strictly larger; an equal
            // distance stops the walk. For example, with stored distances 1, 4 and 9, a new point
            // at 4 passes 9 and is inserted at index 2, after the existing 4.
            while (insertAt > 0 && (buffer[insertAt - 1] - anchorPos).sqrMagnitude > sqr)
                insertAt--;

            if (insertAt == buffer.Count)
                buffer.Add(p);
            else
                buffer.Insert(insertAt, p);
        }

        return buffer.Count;
    }

    public static void StopPreview()
    {
        // DestroyImmediate removes the clones within this call, so a preview started right
        // afterwards in the same frame never coexists with the old ones.
        foreach (var obj in _previewObjects)
        {
            if (obj != null)
                Object.DestroyImmediate(obj);
        }
        _previewObjects.Clear();
        _anchorObj = null;
        _ropeObj = null;
        _currentRope = null;
        _currentAnchor = null;
        // Clearing _hasTarget makes GetTargetPoint return null, leaving the visualizer with no
        // fallback position after a stop.
        _hasTarget = false;
        _diagTimer = 0f;
    }

    /// <summary>
    /// 判断给定对象是否是预览克隆体本身或其子物体
    /// </summary>
    public static bool IsPreviewObjectOrChild(GameObject go)
    {
        if (go == null)
            return false;

        var t = go.transform;
        // Walks up the parent chain, so a PhotonView on any descendant of a listed clone matches.
        while (t != null)
        {
            if (_previewObjects.Contains(t.gameObject))
                return true;
            t = t.parent;
        }
        return false;
    }

    public static void Dispose()
    {
        StopPreview();
    }
}

/// <summary>
/// 让预览绳索对象及其子物体的 PhotonView.IsMine 返回 true，
/// 从而让原版物理逻辑正常生效；其他对象不受影响。
/// </summary>
[HarmonyPatch(typeof(PhotonView), "get_IsMine")]
public static class RopePhysicsBypassPatch
{
    /// <summary>
    /// Returning false skips the original getter and uses __result. Returning true leaves every
    /// other PhotonView, including one with a null instance or object, to the normal getter.
    /// </summary>
    public static bool Prefix(PhotonView __instance, ref bool __result)
    {
        if (__instance == null || __instance.gameObject == null)
            return true;

        if (RopePreviewSimulator.IsPreviewObjectOrChild(__instance.gameObject))
        {
            __result = true;
            return false;
        }

        return true;
    }
}
