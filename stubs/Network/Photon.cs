// Stand-in for the game's network library (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon).
// Offline until the host adds other players to a room; sent events and RPCs are recorded, and
// the host can deliver an event as if a peer had sent it.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    using Photon.Pun;

    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsLocal => PhotonNetwork.LocalPlayer == this;
        public bool IsMasterClient => PhotonNetwork.MasterClient == this;
        public Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }
    }

    public enum ReceiverGroup { Others }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        internal void Receive(EventData data) => EventReceived?.Invoke(data);
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { Others }

    public struct PhotonMessageInfo
    {
        public Player Sender;
    }

    public class PhotonView : MonoBehaviour
    {
        static int nextId = 1;
        /// <summary>Stand-in only: every RPC called, in order.</summary>
        public static readonly List<(int ViewID, string Method, RpcTarget Target, object[] Args)> Rpcs = new List<(int, string, RpcTarget, object[])>();
        public int ViewID;
        /// <summary>Null for a room object, which the master client controls.</summary>
        public Player Owner;

        public bool IsMine => Owner != null ? Owner.IsLocal : !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

        void Awake()
        {
            if (ViewID == 0 || FindObjectsOfType<PhotonView>().Any(v => v != this && v.ViewID == ViewID)) ViewID = nextId++;
        }

        public static PhotonView Find(int viewID) => FindObjectsOfType<PhotonView>().FirstOrDefault(v => v.ViewID == viewID);

        public void RPC(string methodName, RpcTarget target, params object[] parameters) =>
            Rpcs.Add((ViewID, methodName, target, parameters));
    }

    public static class PhotonNetwork
    {
        /// <summary>Stand-in only: every event raised, in order.</summary>
        public static readonly List<(byte Code, object Content, RaiseEventOptions Options, SendOptions Send)> Sent = new List<(byte, object, RaiseEventOptions, SendOptions)>();
        static readonly SortedDictionary<int, Player> room = new SortedDictionary<int, Player>();

        public static Player LocalPlayer { get; } = new Player(1, "You");
        public static Player MasterClient { get; private set; }
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static bool InRoom => room.Count > 0;
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;
        public static Player[] PlayerListOthers => room.Values.Where(p => p != LocalPlayer).ToArray();

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions options, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            Sent.Add((eventCode, eventContent, options, sendOptions));
            return true;
        }

        /// <summary>Copies the prefab registered under the path; only the master client may.</summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!IsMasterClient) return null;
            var prefab = Resources.Load<GameObject>(prefabName);
            return prefab == null ? null : UnityEngine.Object.Instantiate(prefab, position, rotation);
        }

        public static bool SetMasterClient(Player player)
        {
            if (!InRoom || player == null || !room.ContainsKey(player.ActorNumber)) return false;
            MasterClient = player;
            return true;
        }

        /// <summary>Stand-in only: a player joins; the first one opens the room with you as its master.</summary>
        public static Player AddPlayer(int actorNumber, string nickName = null)
        {
            if (!InRoom) { room[LocalPlayer.ActorNumber] = LocalPlayer; MasterClient = LocalPlayer; }
            if (!room.TryGetValue(actorNumber, out var p)) room[actorNumber] = p = new Player(actorNumber, nickName ?? "Player" + actorNumber);
            return p;
        }

        /// <summary>Stand-in only: a player leaves; the room closes when you are alone.</summary>
        public static void RemovePlayer(int actorNumber)
        {
            if (actorNumber == LocalPlayer.ActorNumber || !room.Remove(actorNumber)) return;
            if (MasterClient?.ActorNumber == actorNumber) MasterClient = LocalPlayer;
            if (room.Count == 1) { room.Clear(); MasterClient = null; }
        }

        public static Player GetPlayer(int actorNumber) => room.TryGetValue(actorNumber, out var p) ? p : null;

        /// <summary>Stand-in only: delivers an event as if the player had raised it.</summary>
        public static void Deliver(int senderActor, byte code, object content) =>
            NetworkingClient.Receive(new EventData { Code = code, CustomData = content, Sender = senderActor });
    }
}
