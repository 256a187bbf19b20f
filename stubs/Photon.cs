// Stand-in for the network library: players, the room, each networked object's view and an RPC's
// sender. Nothing goes over a network; the host program or a test sets who owns what.
using UnityEngine;

namespace Photon.Realtime
{
    public sealed class Player
    {
        public int ActorNumber;
        public bool IsMasterClient;
    }

    public sealed class Room
    {
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public static class PhotonNetwork
    {
        public static Room CurrentRoom;
    }

    public sealed class PhotonView : MonoBehaviour
    {
        public Player Owner;
        public bool IsRoomView;
        public int ViewID;

        // No ownership transfer here, so the controlling player is always the owner.
        public Player Controller => Owner;
    }

    public struct PhotonMessageInfo
    {
        public Player Sender;
    }
}
