using System.Collections.Generic;
using UnityEngine;

namespace RepoMenu
{
    // Effects that act on every player or enemy at once, and valuables that orbit the player.
    internal static class Wanted
    {
        internal static bool OrbitOn;
        internal static bool OrbitValuables;

        /// <summary>The local player tumbles and is pushed along the direction (each machine launches its own).</summary>
        internal static void TumbleRocket(Vector3 direction, float force)
        {
            var tumble = Game.Get(Game.LocalAvatar, "tumble");
            if (tumble == null) return;
            Game.Call(tumble, "TumbleRequest", true, true);
            Game.Call(tumble, "TumbleForce", direction.normalized * force);
        }

        /// <summary>No enemy sees a player for the given time.</summary>
        internal static void BlindEnemies(float seconds)
        {
            var dir = Game.EnemyDir;
            if (dir == null || dir.enemiesSpawned == null) return;
            foreach (var pe in dir.enemiesSpawned)
            {
                var vision = Game.Get(Game.Get(pe, "Enemy"), "Vision");
                if (vision != null) Game.Call(vision, "DisableVision", seconds);
            }
        }

        /// <summary>While both switches are on, the valuables circle the local player.</summary>
        internal static void Tick()
        {
            if (!OrbitOn || !OrbitValuables || !Game.InGame) return;
            var vd = ValuableDirector.instance;
            if (vd == null || vd.valuableList == null) return;
            var live = new List<ValuableObject>();
            foreach (var vo in vd.valuableList)
                if (vo != null) live.Add(vo);
            Vector3 centre = Game.LocalAvatar.transform.position;
            for (int i = 0; i < live.Count; i++)
            {
                float a = Time.unscaledTime * 1.5f + i * Mathf.PI * 2f / live.Count;
                var pgo = Game.Get(live[i], "physGrabObject") as PhysGrabObject;
                if (pgo != null && pgo.rb != null) pgo.rb.linearVelocity = Vector3.zero;
                live[i].transform.position = centre + new Vector3(Mathf.Cos(a) * 2.5f, 1.5f, Mathf.Sin(a) * 2.5f);
            }
        }
    }
}
