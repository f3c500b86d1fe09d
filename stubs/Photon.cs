// Stand-in for Photon PUN's PhotonView and MonoBehaviourPun: ownership by actor number, no networking.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Photon.Pun;

public class PhotonView : MonoBehaviour
{
    // The local player's actor number; prefabs and their copies belong to no one (0).
    private const int LocalActorNr = 1;

    public int OwnerActorNr;

    public bool IsMine
    {
        // Not inlined, so a Harmony patch on the getter is always seen.
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => OwnerActorNr == LocalActorNr;
    }
}

public class MonoBehaviourPun : MonoBehaviour
{
    public PhotonView photonView => GetComponent<PhotonView>();
}
