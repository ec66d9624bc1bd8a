// Stand-in for Photon PUN, the game's networking: the room state a host sets, and a PhotonView whose
// RPC runs the named method on its own object (the local share of an RPC to all).
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered }

    public sealed class Room
    {
        public int PlayerCount { get; set; }
    }

    public static class PhotonNetwork
    {
        public static bool OfflineMode { get; set; }
        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; }
        public static Room CurrentRoom { get; set; } = new();

        public static void Destroy(GameObject targetGo) => Object.Destroy(targetGo);
    }

    public sealed class PhotonView : MonoBehaviour
    {
        public bool IsMine { get; set; } = true;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target is RpcTarget.Others) return;
            foreach (var component in gameObject.components.OfType<MonoBehaviour>().ToArray())
            {
                var method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method != null && method.GetParameters().Length == parameters.Length) method.Invoke(component, parameters);
            }
        }
    }
}
