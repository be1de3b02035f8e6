// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon), a game's server:
// plain. Offline until the host joins a stand-in room; in a room actor 1 is the master and the local
// player is actor 1 unless the host picks another; a player the host drops leaves the room. RPCs to All/AllBuffered/MasterClient run the [PunRPC] method at once by reflection, RPCs for
// other clients are only recorded, room properties merge, and DeliverRpc runs an RPC as if another
// actor had sent it.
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
    public sealed class Player
    {
        internal Player(int actorNumber)
        {
            ActorNumber = actorNumber;
        }

        public int ActorNumber { get; }
        public bool IsMasterClient => ActorNumber == 1;
    }

    public sealed class Room
    {
        internal Room(int playerCount)
        {
            for (int actor = 1; actor <= playerCount; actor++)
            {
                Players[actor] = new Player(actor);
            }
        }

        public Hashtable CustomProperties { get; } = new Hashtable();
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;

        /// <summary>Merges the given properties into the room's; a null value removes its key.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (KeyValuePair<object, object> pair in propertiesToSet)
            {
                if (pair.Value == null)
                {
                    CustomProperties.Remove(pair.Key);
                }
                else
                {
                    CustomProperties[pair.Key] = pair.Value;
                }
            }

            return true;
        }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player player)
        {
            Sender = player;
        }

        public Player Sender { get; }
    }

    public sealed class PhotonView : MonoBehaviour
    {
        public int OwnerActorNr { get; set; }
        public List<Component> ObservedComponents { get; set; } = new List<Component>();

        /// <summary>Offline every view is ours; in a room the owner's, and the master's for scene views.</summary>
        public bool IsMine => !PhotonNetwork.InRoom || OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber || (OwnerActorNr == 0 && PhotonNetwork.IsMasterClient);

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            PhotonNetwork.SendRpc(this, methodName, target, parameters ?? Array.Empty<object>());
        }

        internal void Invoke(string methodName, Player sender, object[] parameters)
        {
            foreach (MonoBehaviour behaviour in gameObject.GetComponents<MonoBehaviour>())
            {
                foreach (MethodInfo method in behaviour.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.Name != methodName || method.GetCustomAttribute<PunRPC>() == null)
                    {
                        continue;
                    }

                    ParameterInfo[] declared = method.GetParameters();
                    var args = new object[declared.Length];
                    for (int i = 0; i < declared.Length; i++)
                    {
                        args[i] = declared[i].ParameterType == typeof(PhotonMessageInfo)
                            ? new PhotonMessageInfo(sender)
                            : i < parameters.Length ? parameters[i] : declared[i].DefaultValue;
                    }

                    method.Invoke(behaviour, args);
                }
            }
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        public virtual void OnLeftRoom() { }

        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
    }

    public static class PhotonNetwork
    {
        /// <summary>An RPC meant for other clients, kept for the host to read.</summary>
        public sealed class SentRpc
        {
            public PhotonView View;
            public string Method;
            public RpcTarget Target;
            public object[] Parameters;
        }

        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; } = new Player(1);
        public static bool InRoom => CurrentRoom != null;
        public static bool IsConnectedAndReady => InRoom;
        public static bool IsMasterClient => !InRoom || LocalPlayer.IsMasterClient;
        public static int ServerTimestamp => Environment.TickCount;
        public static Player[] PlayerList => InRoom ? CurrentRoom.Players.Values.ToArray() : new[] { LocalPlayer };
        public static List<SentRpc> SentRpcs { get; } = new List<SentRpc>();

        /// <summary>Host call: joins a stand-in room of the given number of players as the given actor.</summary>
        public static Room JoinStandInRoom(int players, int localActor = 1)
        {
            CurrentRoom = new Room(Math.Max(1, players));
            LocalPlayer = CurrentRoom.Players[localActor];
            return CurrentRoom;
        }

        /// <summary>Host call: another player leaves the room, and every callback hears of it.</summary>
        public static void DropStandInPlayer(int actorNumber)
        {
            if (CurrentRoom == null || actorNumber == LocalPlayer.ActorNumber || !CurrentRoom.Players.Remove(actorNumber, out Player player))
            {
                return;
            }

            NotifyCallbacks(callbacks => callbacks.OnPlayerLeftRoom(player));
        }

        private static void NotifyCallbacks(Action<MonoBehaviourPunCallbacks> call)
        {
            foreach (MonoBehaviourPunCallbacks callbacks in Engine.LiveBehaviours().OfType<MonoBehaviourPunCallbacks>().ToArray())
            {
                call(callbacks);
            }
        }

        public static bool LeaveRoom(bool becomeInactive = true)
        {
            if (CurrentRoom == null)
            {
                return false;
            }

            CurrentRoom = null;
            LocalPlayer = new Player(1);
            NotifyCallbacks(callbacks => callbacks.OnLeftRoom());
            return true;
        }

        /// <summary>Host call: runs an RPC on this client as if the given actor had sent it.</summary>
        public static void DeliverRpc(PhotonView view, int senderActorNumber, string methodName, params object[] parameters)
        {
            Player sender = InRoom && CurrentRoom.Players.TryGetValue(senderActorNumber, out Player p) ? p : new Player(senderActorNumber);
            view.Invoke(methodName, sender, parameters);
        }

        internal static void SendRpc(PhotonView view, string methodName, RpcTarget target, object[] parameters)
        {
            bool runsHere = target switch
            {
                RpcTarget.Others or RpcTarget.OthersBuffered => false,
                RpcTarget.MasterClient => IsMasterClient,
                _ => true,
            };
            bool reachesOthers = InRoom && CurrentRoom.PlayerCount > 1 && !(target == RpcTarget.MasterClient && IsMasterClient);
            if (reachesOthers)
            {
                SentRpcs.Add(new SentRpc { View = view, Method = methodName, Target = target, Parameters = parameters });
            }

            if (runsHere)
            {
                view.Invoke(methodName, LocalPlayer, parameters);
            }
        }

        /// <summary>Offline a plain Instantiate of a prefab registered under that path; none are here.</summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) => null;
    }
}
