using System;
using HarmonyLib;

namespace RepoMenu
{
    // God mode: while it is on, the local player takes no damage.
    internal static class Features
    {
        internal static bool GodMode;

        internal static void Init()
        {
            try
            {
                var hurt = AccessTools.Method(typeof(PlayerHealth), "Hurt");
                if (hurt != null) new Harmony("repomenu.features").Patch(hurt, prefix: new HarmonyMethod(typeof(Features), nameof(HurtPrefix)));
            }
            catch (Exception e) { Plugin.LogWarn("Features init: " + e.Message); }
        }

        // Returning false skips the game's Hurt, so the health stays as it was.
        private static bool HurtPrefix(PlayerHealth __instance)
        {
            var avatar = Game.Get(__instance, "playerAvatar") as PlayerAvatar;
            return !(GodMode && avatar != null && avatar == Game.LocalAvatar);
        }
    }
}
