using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using RopePreview;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The plug-in and the engine stand-in keep static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RopePreview.Tests;

public class PluginTests : IDisposable
{
    /// <summary>
    /// The plug-in's config is written to this file, as the first test reads back; deleting it in
    /// Dispose keeps one test's settings out of the next.
    /// </summary>
    private static readonly string ConfigPath = Path.Combine("BepInEx", "config", "RopePreview.cfg");
    // The camera at (0, 1.6, 0) aimed along (0, 0.5, 1) hits the cliff's face (z = 20) here.
    private static readonly Vector3 CliffHit = new Vector3(0f, 11.6f, 20f);
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _log = new StringWriter();

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own log; Console.SetOut is
    /// global, and Dispose undoes it.
    /// </summary>
    public PluginTests() => Console.SetOut(_log);

    public void Dispose()
    {
        // Destroys every object, which sends OnDestroy to the plug-in, and resets Time, so the
        // next Level.Load starts from an empty scene.
        Application.Quit();
        Input.HeldKeys.Clear();
        File.Delete(ConfigPath);
        Console.SetOut(_console);
    }

    // As the example does it: the level, then the plug-in on the loader's object, a config file written first if given.
    private static GameObject Load(string config = null)
    {
        if (config != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            // The lines go under a [General] header, because ConfigFile stores each value under
            // its section and key.
            File.WriteAllText(ConfigPath, "[General]\n" + config);
        }
        Level.Load();
        var manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<Plugin>();
        return manager;
    }

    private static void Run(float seconds)
    {
        // The time is rounded to whole frames: Run(0.4f) is 24 steps and Run(0.1f) is six.
        for (int frames = (int)Math.Round(seconds * 60); frames > 0; frames--)
            Application.Step(1f / 60f);
    }

    private static void Press(params KeyCode[] keys)
    {
        // This replaces the held set, so Press() with no keys releases everything.
        Input.HeldKeys.Clear();
        Input.HeldKeys.UnionWith(keys);
    }

    // Holds the item, aims (at the cliff, or straight up with forward 0) and presses the preview key for a frame.
    private static void StartPreview(Item item, float forward = 1f)
    {
        Level.Hold(item);
        // With forward 0 the aim is straight up, parallel to the up hint, so LookRotation takes
        // its fallback right axis and the aim points away from the cliff.
        Camera.main.transform.rotation = Quaternion.LookRotation(new Vector3(0f, 0.5f, forward), Vector3.up);
        Press(KeyCode.Mouse1);
        // One frame lets the plug-in see the key held.
        Application.Step(1f / 60f);
    }

    private static T Find<T>(string name) where T : Component =>
        Object.FindObjectsOfType<T>().FirstOrDefault(c => c.gameObject.name == name);

    private static Rope RopeCopy => Find<Rope>("Rope(Clone)");

    private static bool[] RenderersOn(Item item) =>
        item.gameObject.GetComponentsInChildren<Renderer>(true).Select(r => r.enabled).ToArray();

    private static void AssertNear(Vector3 expected, Vector3 actual) =>
        Assert.True((expected - actual).magnitude < 1e-3f, $"expected {expected}, got {actual}");

    [Fact]
    public void LoadBindsConfigPatchesIsMineAndMakesTheBinder()
    {
        Load();

        var config = File.ReadAllText(ConfigPath);
        // The colour is Color.yellow written as RRGGBBAA: 1 gives FF, 0.92156863 × 255 = 235 gives
        // EB, 0.015686275 × 255 = 4 gives 04, and alpha gives FF.
        foreach (var line in new[] { "Preview Key = Mouse1", "Enable Preview = true", "Release Buffer = 0.5",
                     "Hide Held Item = true", "Marker Color = FFEB04FF", "Marker Size = 0.3" })
            Assert.Contains(line, config);
        var patches = Harmony.GetPatchInfo(AccessTools.PropertyGetter(typeof(PhotonView), "IsMine"));
        Assert.Contains(patches.Prefixes, p => p.PatchMethod.DeclaringType == typeof(RopePhysicsBypassPatch));
        Assert.Single(Object.FindObjectsOfType<PreviewBinder>());
        Assert.Contains("[绳索炮预览] 已就绪，按住预览键（当前：Mouse1）即可预览绳索/锁链落点", _log.ToString());
        Assert.Contains("[绳索炮预览] 输入后端: LegacyInputSystem", _log.ToString());
    }

    [Fact]
    public void RopePreviewHangsTheCopyAtTheHitWithLineAndMarkerAtItsEnd()
    {
        Load();
        StartPreview(Level.RopeShooterItem);
        Run(1f);

        var anchor = Find<RopeAnchor>("RopeAnchorWithRope(Clone)");
        AssertNear(CliffHit, anchor.transform.position);
        var line = Find<LineRenderer>("[RopePreview]Line");
        var marker = Find<MeshRenderer>("[RopePreview]Marker").transform.position;
        Assert.Equal(10, line.positionCount);
        AssertNear(anchor.anchorPoint.position, line.GetPosition(0));
        AssertNear(marker, line.GetPosition(9));
        // Ten segments one metre apart hang from the anchor point.
        AssertNear(anchor.anchorPoint.position + Vector3.down * 9f, marker);
        Assert.DoesNotContain(true, RenderersOn(Level.RopeShooterItem));
        // Splitting on the line gives one piece more than the number of times it occurs, so here
        // the message appears exactly twice.
        Assert.Equal(2, _log.ToString().Split("[绳索炮预览] 诊断 段数=10").Length - 1);
    }

    [Fact]
    public void ChainPreviewDrawsItsLineFromTheShooterToTheHitAndNoRopeMarker()
    {
        Load();
        StartPreview(Level.VineShooterItem);
        Run(0.1f);

        var vine = Find<LineRenderer>("[RopePreview]VineLine");
        Assert.Equal(2, vine.positionCount);
        AssertNear(Level.VineShooterItem.transform.position, vine.GetPosition(0));
        AssertNear(CliffHit, vine.GetPosition(1));
        Assert.Null(Find<MeshRenderer>("[RopePreview]Marker"));
        Assert.Equal(0, Find<LineRenderer>("[RopePreview]Line").positionCount);
        Assert.Null(RopeCopy);
        Assert.DoesNotContain(true, RenderersOn(Level.VineShooterItem));
    }

    [Fact]
    public void PreviewStopsAfterTheReleaseBufferOnSwitchingAndWhenDisabled()
    {
        Load();
        var before = RenderersOn(Level.RopeShooterItem);
        StartPreview(Level.RopeShooterItem);
        Press();
        // At 24 frames, 0.4 s after release, the preview is still inside the default 0.5 s buffer;
        // 0.2 s more takes it past.
        Run(0.4f);
        Assert.NotNull(RopeCopy);
        Run(0.2f);
        Assert.Null(RopeCopy);
        Assert.Null(Find<MeshRenderer>("[RopePreview]Marker"));
        Assert.Equal(before, RenderersOn(Level.RopeShooterItem));

        StartPreview(Level.RopeShooterItem);
        // Switching items ends the preview within one frame, even though the key is still held.
        Level.Hold(Level.VineShooterItem);
        Application.Step(1f / 60f);
        Assert.Null(RopeCopy);
        Assert.Equal(before, RenderersOn(Level.RopeShooterItem));

        // A frame with no key held separates this section from the last.
        Press();
        Application.Step(1f / 60f);
        StartPreview(Level.RopeShooterItem);
        // Turning the setting off in code stops a running preview on the next frame.
        Plugin.EnablePreview.Value = false;
        Application.Step(1f / 60f);
        Assert.Null(RopeCopy);
        Assert.Equal(before, RenderersOn(Level.RopeShooterItem));
    }

    [Fact]
    public void SettingsFromTheConfigFileSetKeyHidingAndMarker()
    {
        Load("Preview Key = Mouse1 + LeftControl\nHide Held Item = false\nMarker Color = FF000040\nMarker Size = 0.5\n");
        var before = RenderersOn(Level.RopeShooterItem);
        StartPreview(Level.RopeShooterItem);
        // Neither Mouse1 alone nor LeftControl alone matches the shortcut Mouse1 + LeftControl.
        Assert.Null(RopeCopy);
        Press(KeyCode.LeftControl);
        Application.Step(1f / 60f);
        Assert.Null(RopeCopy);

        Press(KeyCode.LeftControl, KeyCode.Mouse1);
        Run(0.1f);
        Assert.NotNull(RopeCopy);
        Assert.Equal(before, RenderersOn(Level.RopeShooterItem));
        var marker = Find<MeshRenderer>("[RopePreview]Marker");
        // The file asked for alpha 40 hex, which is 64/255 ≈ 0.25, yet the marker takes only red,
        // green and blue from it.
        var color = marker.material.color;
        // The marker's alpha is always 0.8.
        Assert.Equal((1f, 0f, 0f, 0.8f), (color.r, color.g, color.b, color.a));
        AssertNear(Vector3.one * 0.5f, marker.transform.localScale);
    }

    [Fact]
    public void UnloadingRestoresTheShooterAndDestroysCopiesLineAndMarker()
    {
        var manager = Load();
        var before = RenderersOn(Level.RopeShooterItem);
        StartPreview(Level.RopeShooterItem);
        Run(0.1f);
        var copies = new Object[] { RopeCopy, Find<RopeAnchor>("RopeAnchorWithRope(Clone)"),
            Find<LineRenderer>("[RopePreview]Line"), Find<MeshRenderer>("[RopePreview]Marker") };

        // The loader unloads the plug-in by destroying its object.
        Object.Destroy(manager);

        Assert.Equal(before, RenderersOn(Level.RopeShooterItem));
        // A destroyed object is not a null reference, so Assert.Null would fail here; the engine's
        // == treats a destroyed object as null.
        Assert.All(copies, c => Assert.True(c == null));
    }

    [Fact]
    public void AMissedRayMakesNoPreviewAndHidesNothing()
    {
        Load();
        StartPreview(Level.RopeShooterItem, forward: 0f);
        Run(0.1f);
        Assert.Null(RopeCopy);
        Assert.Contains(true, RenderersOn(Level.RopeShooterItem));

        Press();
        Application.Step(1f / 60f);
        StartPreview(Level.VineShooterItem, forward: 0f);
        Run(0.1f);
        Assert.Null(Find<LineRenderer>("[RopePreview]VineLine"));
        Assert.Contains(true, RenderersOn(Level.VineShooterItem));
        // The message is logged once for the rope shooter and once for the vine shooter.
        Assert.Equal(2, _log.ToString().Split("[绳索炮预览] 射线未命中任何地面，不显示预览").Length - 1);
    }

    [Fact]
    public void PressingWithinTheBufferKeepsTheCopyAndAZeroBufferStopsOnRelease()
    {
        Load();
        StartPreview(Level.RopeShooterItem);
        var copy = RopeCopy;
        Press();
        // After 0.3 s (18 frames) without the key, the preview is still inside the 0.5 s buffer,
        // so pressing again keeps the very same copy.
        Run(0.3f);
        Press(KeyCode.Mouse1);
        Run(0.5f);
        Assert.Same(copy, RopeCopy);

        // Resets the scene mid-test so the plug-in can load again with a zero buffer; Dispose
        // still runs at the end.
        Application.Quit();
        Load("Release Buffer = 0\n");
        StartPreview(Level.RopeShooterItem);
        Press();
        Application.Step(1f / 60f);
        Assert.Null(RopeCopy);
    }

    [Fact]
    public void APreviewKeyOfNoneNeverStarts()
    {
        Load("Preview Key = None\n");
        StartPreview(Level.RopeShooterItem);
        // Every KeyCode, None included, is held at once.
        Press(Enum.GetValues<KeyCode>());
        Run(0.1f);
        Assert.Null(RopeCopy);
    }

    [Fact]
    public void IsMineIsTrueOnlyForPreviewCopiesAndTheirChildren()
    {
        Load();
        StartPreview(Level.RopeShooterItem);
        var anchor = Find<RopeAnchor>("RopeAnchorWithRope(Clone)");
        var child = new GameObject("Child");
        // A child made after the copy, under its anchor point, counts as part of the copy.
        child.transform.parent = anchor.anchorPoint;
        Assert.True(anchor.photonView.IsMine);
        Assert.True(child.AddComponent<PhotonView>().IsMine);

        var prefab = anchor.GetComponent<RopeAnchorWithRope>().ropePrefab;
        // A rope made outside the preview from the same prefab, and attached to the preview's
        // anchor, must not count as the player's own.
        var other = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity).GetComponent<Rope>();
        other.Segments = 3f;
        other.AttachToAnchor_Rpc(anchor.photonView, 3f);
        Run(0.1f);
        Assert.False(other.photonView.IsMine);
        // The test expects each of this rope's segments to stay at the anchor point.
        Assert.All(other.GetRopeSegments(), s => AssertNear(anchor.anchorPoint.position, s.position));
    }

    [Fact]
    public void SegmentsAreOrderedByDistanceWithTiesInArrivalOrderAndTheFarthestIsTheEnd()
    {
        Load();
        // A length of 4 gives the copy four segments, one for each offset below.
        Level.RopeShooterItem.GetComponent<RopeShooter>().length = 4f;
        StartPreview(Level.RopeShooterItem);
        var anchor = RopePreviewSimulator.GetAnchorPosition().Value;
        // The distances from the anchor are 2, 1, 2 and 3. Sorted, offsets[1] comes first,
        // offsets[0] and offsets[2] tie at 2 and keep their order, and offsets[3] is farthest, so
        // it is the end.
        var offsets = new[] { new Vector3(2f, 0f, 0f), Vector3.up, new Vector3(-2f, 0f, 0f), new Vector3(0f, 0f, 3f) };
        var segments = RopeCopy.GetRopeSegments();
        for (int i = 0; i < segments.Count; i++)
            segments[i].position = anchor + offsets[i];

        var buffer = new List<Vector3>();
        Assert.Equal(4, RopePreviewSimulator.FillSegmentPositions(buffer));
        foreach (var (expected, actual) in new[] { offsets[1], offsets[0], offsets[2], offsets[3] }.Zip(buffer))
            AssertNear(anchor + expected, actual);
        AssertNear(anchor + offsets[3], RopePreviewSimulator.GetEndPosition().Value);
    }

    [Fact]
    public void HidingTwiceStillRestoresEachRendererAsItWas()
    {
        // Only the level is loaded, without the plug-in, so the hider is tested on its own.
        Level.Load();
        var before = RenderersOn(Level.RopeShooterItem);
        // The second Hide finds every renderer already off; Restore must still bring back the
        // states from before the first Hide.
        HeldItemHider.Hide(Level.RopeShooterItem.gameObject);
        HeldItemHider.Hide(Level.RopeShooterItem.gameObject);
        Assert.DoesNotContain(true, RenderersOn(Level.RopeShooterItem));

        HeldItemHider.Restore();
        Assert.Equal(before, RenderersOn(Level.RopeShooterItem));
    }
}
