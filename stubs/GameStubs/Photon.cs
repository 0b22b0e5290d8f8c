/*
 * Stand-in for Photon's networking: the current room, RpcTarget and PhotonView. Every client is
 * this one process, so an RPC is delivered here at once: it calls the method of that name on the
 * components of the view's GameObject with the RPC's arguments.
 */
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
    }

    /// <summary>A client in the room.</summary>
    public class Player
    {
        public string NickName;
    }

    public class Room
    {
        public int PlayerCount { get; set; }
    }

    public static class PhotonNetwork
    {
        /// <summary>Null until the host joins a room.</summary>
        public static Room CurrentRoom { get; set; }
    }

    public class PhotonView : MonoBehaviour
    {
        public Player Owner { get; set; }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            foreach (var component in gameObject.components.ToArray())
                Engine.Call(component, methodName, parameters);
        }
    }
}
