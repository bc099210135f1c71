using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;

namespace RepoMenu
{
    // The game's own instances, and its members reached by reflection, public or not. A member
    // that a game update renamed or removed gives null/false instead of an exception.
    internal static class Game
    {
        /// <summary>False for null and for engine objects that were destroyed.</summary>
        internal static bool Alive(object o) => o is UnityEngine.Object u ? u != null : o != null;

        private static MemberInfo Member(Type t, string name) => (MemberInfo)AccessTools.Field(t, name) ?? AccessTools.Property(t, name);

        internal static object Get(object o, string name)
        {
            if (!Alive(o)) return null;
            try
            {
                switch (Member(o.GetType(), name))
                {
                    case FieldInfo f: return f.GetValue(o);
                    case PropertyInfo p when p.CanRead: return p.GetValue(o);
                }
            }
            catch { }
            return null;
        }

        internal static bool Set(object o, string name, object value)
        {
            if (!Alive(o)) return false;
            try
            {
                switch (Member(o.GetType(), name))
                {
                    case FieldInfo f: f.SetValue(o, value); return true;
                    case PropertyInfo p when p.CanWrite: p.SetValue(o, value); return true;
                }
            }
            catch { }
            return false;
        }

        internal static object Call(object o, string name, params object[] args)
        {
            CallResult(o, name, out object result, args);
            return result;
        }

        /// <summary>Calls the first method of that name whose parameters take the arguments.</summary>
        internal static bool CallResult(object o, string name, out object result, params object[] args)
        {
            result = null;
            if (!Alive(o)) return false;
            args = args ?? new object[0];
            if (args.Contains(null)) return false;
            var m = AccessTools.Method(o.GetType(), name, args.Select(a => a.GetType()).ToArray());
            if (m == null) return false;
            try { result = m.Invoke(m.IsStatic ? null : o, args); return true; }
            catch { return false; }
        }

        internal static PlayerAvatar LocalAvatar => PlayerAvatar.instance;
        internal static bool InRoom => PhotonNetwork.InRoom;
        /// <summary>Solo counts as host; in a room only the master client is.</summary>
        internal static bool IsHost => !InRoom || PhotonNetwork.IsMasterClient;
        /// <summary>A level is running and the local player exists.</summary>
        internal static bool InGame => Director != null && Director.currentState == GameDirector.gameState.Main && LocalAvatar != null;
        internal static PlayerController Controller => PlayerController.instance;
        internal static GameDirector Director => GameDirector.instance;
        internal static EnemyDirector EnemyDir => EnemyDirector.instance;
        internal static RoundDirector Round => RoundDirector.instance;
        internal static List<PlayerAvatar> Players => Director != null && Director.PlayerList != null ? Director.PlayerList : new List<PlayerAvatar>();
        internal static StatsManager Stats => StatsManager.instance;
        internal static NetworkManager Net => NetworkManager.instance;
        internal static DebugCommandHandler Commands => DebugCommandHandler.instance;
    }
}
