// Stand-in for the game's own classes that the plug-in touches, and a small level to run them in: the ground, a
// cliff, the local player with the main camera, the rope prefabs and the two shooters.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player localPlayer;

    public Character character;
}

public class Character : MonoBehaviour
{
    public CharacterData data;
}

public class CharacterData : MonoBehaviour
{
    public Item currentItem;
}

public class Item : MonoBehaviour { }

public class RopeShooter : MonoBehaviour
{
    public float maxLength;
    public float length;
    public GameObject ropeAnchorWithRopePref;
}

public class VineShooter : MonoBehaviour
{
    public float maxLength;
}

public class RopeAnchor : MonoBehaviourPun
{
    public Transform anchorPoint;
}

public class RopeAnchorWithRope : MonoBehaviour
{
    public RopeAnchor anchor;
    public float ropeSegmentLength;
    public GameObject ropePrefab;
    public GameObject ropeInstance;
    public Rope rope;
}

public class Rope : MonoBehaviourPun
{
    private List<Transform> _segments = new List<Transform>();
    private Transform _anchorPoint;
    private float _length;

    public float Segments;

    public void AttachToAnchor_Rpc(PhotonView anchorView, float length)
    {
        _anchorPoint = anchorView.GetComponent<RopeAnchor>().anchorPoint;
        _length = length;
        _segments = new List<Transform>();
        for (int i = 0; i < (int)Segments; i++)
        {
            var segment = new GameObject("Segment").transform;
            segment.parent = transform;
            segment.position = _anchorPoint.position;
            _segments.Add(segment);
        }
    }

    public List<Transform> GetRopeSegments() => _segments;

    // The game's own rule: only the owner simulates a rope. It hangs straight down from the anchor point and
    // rests on the ground.
    private void Update()
    {
        if (!photonView.IsMine || _anchorPoint == null)
            return;
        var top = _anchorPoint.position;
        var floor = Physics.Raycast(top, Vector3.down, out RaycastHit hit, float.PositiveInfinity,
            HelperFunctions.LayerType.Map.ToLayerMask(), QueryTriggerInteraction.UseGlobal) ? hit.point.y : float.NegativeInfinity;
        for (int i = 0; i < _segments.Count; i++)
        {
            var p = top + Vector3.down * (_length / Segments * i);
            _segments[i].position = new Vector3(p.x, Math.Max(p.y, floor), p.z);
        }
    }
}

public static class HelperFunctions
{
    // The value is the layer.
    public enum LayerType { Map = 10 }

    public static LayerMask ToLayerMask(this LayerType layerType) => 1 << (int)layerType;
}

public static class Level
{
    public static Item RopeShooterItem;
    public static Item VineShooterItem;
    private static CharacterData _data;

    public static void Load()
    {
        Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f));
        Box("Cliff", new Vector3(0f, 15f, 25f), new Vector3(40f, 30f, 10f));

        var playerObj = new GameObject("Player");
        Player.localPlayer = playerObj.AddComponent<Player>();
        Player.localPlayer.character = playerObj.AddComponent<Character>();
        _data = Player.localPlayer.character.data = playerObj.AddComponent<CharacterData>();

        var camera = new GameObject("Main Camera").AddComponent<Camera>().transform;
        camera.position = new Vector3(0f, 1.6f, 0f);

        var rope = Prefab("Rope");
        rope.AddComponent<PhotonView>();
        rope.AddComponent<Rope>();
        var anchor = Prefab("RopeAnchorWithRope");
        anchor.AddComponent<MeshRenderer>();
        anchor.AddComponent<PhotonView>();
        var anchorPoint = new GameObject("AnchorPoint").transform;
        anchorPoint.parent = anchor.transform;
        anchorPoint.localPosition = new Vector3(0f, 0.1f, 0f);
        anchor.AddComponent<RopeAnchor>().anchorPoint = anchorPoint;
        anchor.AddComponent<RopeAnchorWithRope>().ropePrefab = rope;

        RopeShooterItem = HeldItem("RopeShooter", camera);
        var shooter = RopeShooterItem.gameObject.AddComponent<RopeShooter>();
        shooter.maxLength = 60f;
        shooter.length = 10f;
        shooter.ropeAnchorWithRopePref = anchor;
        VineShooterItem = HeldItem("VineShooter", camera);
        VineShooterItem.gameObject.AddComponent<VineShooter>().maxLength = 40f;
        Hold(null);
    }

    // The held item is the current one and the only one active.
    public static void Hold(Item item)
    {
        _data.currentItem = item;
        RopeShooterItem.gameObject.SetActive(item == RopeShooterItem);
        VineShooterItem.gameObject.SetActive(item == VineShooterItem);
    }

    private static void Box(string name, Vector3 center, Vector3 size)
    {
        var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        box.name = name;
        box.layer = (int)HelperFunctions.LayerType.Map;
        box.transform.position = center;
        box.transform.localScale = size;
    }

    // Prefabs are kept as inactive templates.
    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go;
    }

    // An item held in view: a body, and a sight whose renderer is off from the start.
    private static Item HeldItem(string name, Transform camera)
    {
        var go = new GameObject(name);
        foreach (var part in new[] { "Body", "Sight" })
        {
            var partObj = new GameObject(part);
            partObj.transform.parent = go.transform;
            partObj.AddComponent<MeshRenderer>().enabled = part == "Body";
        }
        go.transform.parent = camera;
        go.transform.localPosition = new Vector3(0.3f, -0.3f, 0.6f);
        return go.AddComponent<Item>();
    }
}

namespace pworld.Scripts.Extensions
{
    public static class ExtQuaternion
    {
        // Forward is taken square to up, so up is kept exactly and right follows as far as that allows.
        public static Quaternion FromUpAndRightPrioUp(Vector3 right, Vector3 up)
        {
            var forward = Vector3.Cross(right, up);
            if (forward.sqrMagnitude < 1e-6f)
                forward = Vector3.Cross(Math.Abs(up.y) < 0.9f ? Vector3.up : Vector3.forward, up);
            return Quaternion.LookRotation(forward, up);
        }
    }
}
