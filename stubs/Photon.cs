// Stand-in for Photon PUN, the multiplayer service: the players' copies of a networked object live in this one
// process, and an RPC to the others calls the [PunRPC] method on every other copy with the same ViewID.
using System;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public enum RpcTarget
    {
        Others = 1
    }

    // Whether this player is online and in a room: the example and tests say so
    public static class PhotonNetwork
    {
        public static bool IsConnected { get; set; }
        public static bool InRoom { get; set; }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }
        public bool IsMine { get; set; }
        public Player Owner { get; set; }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            foreach (PhotonView view in FindObjectsOfType<PhotonView>().Where(view => view != this && view.ViewID == ViewID))
            {
                foreach (Component component in view.gameObject.components.ToList())
                {
                    MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (method != null && method.IsDefined(typeof(PunRPC)))
                    {
                        method.Invoke(component, parameters);
                    }
                }
            }
        }
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public string NickName { get; set; }
        public int ActorNumber { get; set; }
    }
}
