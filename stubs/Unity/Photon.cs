// Stand-in for Photon PUN with one client, the master client, in one room: network instantiation
// copies registered prefabs, and an RPC to all calls the method at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Photon.Realtime
{
    /// <summary>A player is told apart from another by reference.</summary>
    public sealed class Player { }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static bool InRoom, IsMasterClient;
        public static Player LocalPlayer = new();

        /// <summary>Network prefabs by name: the game registers its own, PEAKLib those of mods.</summary>
        public static readonly Dictionary<string, GameObject> Prefabs = new();

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation)
        {
            if (!Prefabs.TryGetValue(prefabName, out var prefab)) throw new ArgumentException("No network prefab named " + prefabName);
            var copy = Object.Instantiate(prefab, position, rotation);
            foreach (var view in copy.GetComponentsInChildren<PhotonView>(true)) view.Owner = LocalPlayer;
            return copy;
        }
    }

    public enum RpcTarget { All }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public Player Sender;
    }

    public sealed class PhotonView : MonoBehaviour
    {
        public Player Owner;

        public bool IsMine => Owner == PhotonNetwork.LocalPlayer;

        /// <summary>Calls the [PunRPC] method of that name on this object, adding who sent it where the method takes that.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            foreach (var behaviour in gameObject.components.OfType<MonoBehaviour>().ToArray())
            {
                var method = behaviour.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(m => m.Name == methodName && m.IsDefined(typeof(PunRPC)));
                if (method == null) continue;
                var arguments = method.GetParameters().LastOrDefault()?.ParameterType == typeof(PhotonMessageInfo) ? parameters.Append(new PhotonMessageInfo { Sender = PhotonNetwork.LocalPlayer }).ToArray() : parameters;
                method.Invoke(behaviour, arguments);
                return;
            }
            throw new MissingMethodException(name, methodName);
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }
}
