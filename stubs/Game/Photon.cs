// Stand-in for Photon networking (PhotonNetwork, PhotonView, RpcTarget, Player, Room, Hashtable).
// Not a network: one process stands for the whole room, so an RPC calls the named method on the
// view's own object, and each call is noted for the host to show.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out object value) ? value : null;
            set => base[key] = value;
        }
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
        }

        public int ActorNumber { get; }
        public string NickName { get; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>
        /// Merges the values at once and keeps null values as entries; in Photon a null value
        /// removes the key, and in a room the change is applied when the server sends it back.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null)
        {
            foreach (KeyValuePair<object, object> pair in propertiesToSet) CustomProperties[pair.Key] = pair.Value;
            return true;
        }
    }

    public class Room
    {
        public Room(string name) => Name = name;
        public string Name { get; }
        public int MasterClientId { get; set; }
        public List<Player> Players { get; } = new List<Player>();
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    public static class PhotonNetwork
    {
        public static Player LocalPlayer { get; set; }
        public static Room CurrentRoom { get; set; }
        public static Player[] PlayerList => CurrentRoom?.Players.ToArray() ?? new Player[0];
        public static bool IsMasterClient => CurrentRoom != null && LocalPlayer != null && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
        /// <summary>The room's shared clock, in seconds.</summary>
        public static double Time => UnityEngine.Time.unscaledTime;
        /// <summary>Each RPC sent so far, as "method -> target".</summary>
        public static List<string> SentRpcs { get; } = new List<string>();
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }
        public Player Owner { get; set; }

        public void RPC(string methodName, RpcTarget target, params object[] parameters) => Send(methodName, target.ToString(), parameters);
        public void RPC(string methodName, Player targetPlayer, params object[] parameters) => Send(methodName, targetPlayer.NickName, parameters);

        /// <summary>
        /// Every target, including Others and a single other player, runs locally on the first
        /// component among the children with a matching name and argument count, with no PunRPC
        /// check. PUN delivers by target and calls methods marked [PunRPC].
        /// </summary>
        private void Send(string methodName, string target, object[] parameters)
        {
            PhotonNetwork.SentRpcs.Add($"{methodName} -> {target}");
            foreach (MonoBehaviour component in GetComponentsInChildren<MonoBehaviour>(true))
            {
                MethodInfo method = component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == parameters.Length);
                if (method == null) continue;
                try { method.Invoke(component, parameters); }
                catch (TargetInvocationException ex) { throw ex.InnerException ?? ex; }
                return;
            }
            throw new MissingMethodException($"No RPC method '{methodName}' on view {ViewID}.");
        }
    }
}
