/*
 * Harmony hook bodies that turn game events into numbered triggers and pass each one, with the
 * player avatar involved, to Fire. The prefixes capture state before the patched call runs, such
 * as health through __state, the stun timer or whether a chase is active. The matching postfix, or
 * the prefix itself, uses that state to decide whether the event really happened. Many hooks
 * return early unless this client is host or owns the avatar. When no single player is tied to an
 * event, Game.LocalAvatar is passed instead.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using static RepoMenu.RuleHooks;
using static RepoMenu.Rules;

namespace RepoMenu;

internal static class RuleHooks
{
    /// <summary>
    /// These are the trigger ids fired below. The values 10, 19 and 27 are not fired by any hook
    /// here.
    /// </summary>
    private const int TRIG_SHOOT = 0;
    private const int TRIG_GOT_HURT = 1;
    private const int TRIG_HEALED = 2;
    private const int TRIG_ROUND_BEGIN = 3;
    private const int TRIG_ENEMY_DIED = 4;
    private const int TRIG_LEVEL_STARTED = 5;
    private const int TRIG_PLAYER_DIED = 6;
    private const int TRIG_PLAYER_REVIVED = 7;
    private const int TRIG_GRAB = 8;
    private const int TRIG_HIT_BY_ENEMY = 9;
    private const int TRIG_ROUND_END = 11;
    private const int TRIG_EXTRACTED = 12;
    private const int TRIG_MOD_ITEM_SPAWNED = 13;
    private const int TRIG_LANDED = 14;
    private const int TRIG_TUMBLED = 15;
    private const int TRIG_GRAB_ENEMY = 16;
    private const int TRIG_GRAB_VALUABLE = 17;
    private const int TRIG_ENEMY_STUNNED = 18;
    private const int TRIG_JUMPED = 20;
    private const int TRIG_RELEASED = 21;
    private const int TRIG_SLIDED = 22;
    private const int TRIG_CHASING = 23;
    private const int TRIG_DESPAWNED = 24;
    private const int TRIG_VALUABLE_DESTROYED = 25;
    private const int TRIG_VALUABLE_EXTRACTED = 26;
    private const int TRIG_GRAB_ITEM = 28;

    /// <summary>
    /// Returns -1 when the health member cannot be read as an int. If both the before and after
    /// reads fail, the comparisons see -1 against -1 and fire nothing.
    /// </summary>
    private static int Health(PlayerHealth ph)
    {
        return Game.Get(ph, "health") is int health ? health : -1;
    }

    internal static void ShootPost(ItemGun __instance)
    {
        // Until the unscaled clock passes SuppressedUntil, shots fire no trigger.
        if (Time.unscaledTime < SuppressedUntil) return;
        // only react if the local player is (still) holding the gun
        var holder = Game.Get(Game.Get(__instance, "physGrabObject") as PhysGrabObject, "lastPlayerGrabbing")
            as PlayerAvatar;
        if (holder == null || holder.photonView == null || !holder.photonView.IsMine) return;
        Fire(TRIG_SHOOT, holder);
    }

    /// <summary>
    /// Records health before the damage call so that Harmony can hand it to HurtPost as __state.
    /// </summary>
    internal static void HurtPrefix(PlayerHealth __instance, out int __state) => __state = Health(__instance);

    internal static void HurtPost(PlayerHealth __instance, int __state, int enemyIndex)
    {
        // Fires only when health actually dropped. For example, 100 before and 100 after returns
        // here, while 100 before and 75 after continues.
        if (Health(__instance) >= __state) return;
        var pa = Game.Get(__instance, "playerAvatar") as PlayerAvatar;
        Fire(TRIG_GOT_HURT, pa);
        // A non-negative enemyIndex fires the hit-by-enemy trigger in addition to the hurt trigger
        // that was just fired.
        if (enemyIndex >= 0) Fire(TRIG_HIT_BY_ENEMY, pa);
    }

    internal static void HealPrefix(PlayerHealth __instance, out int __state) => __state = Health(__instance);

    internal static void HealPost(PlayerHealth __instance, int __state)
    {
        // Mirrors HurtPost: the trigger fires only if health rose, so a heal call that leaves
        // health unchanged fires nothing.
        if (Health(__instance) <= __state) return;
        Fire(TRIG_HEALED, Game.Get(__instance, "playerAvatar") as PlayerAvatar);
    }

    /// <summary>
    /// Runs before the collider's hurt on the enemy is applied, and passes the enemy's health
    /// component and the player causing the hurt to NoteEnemyHit.
    /// </summary>
    internal static void EnemyHurtPrefix(HurtCollider __instance, Enemy _enemy)
    {
        if (_enemy == null) return;
        var eh = Game.Get(_enemy, "Health") as EnemyHealth;
        var pa = Game.Get(__instance, "playerCausingHurt") as PlayerAvatar;
        NoteEnemyHit(eh, pa);
    }

    internal static void SpawnPost()
    {
        if (!Game.IsHost) return;
        Fire(TRIG_ROUND_BEGIN, Game.LocalAvatar);
    }

    internal static void DeathPost(EnemyHealth __instance)
    {
        if (!Game.IsHost) return;
        // healthCurrent is tested as both a float and an int, and any positive value means the
        // enemy is still alive. Zero, negative or unreadable values fall through to the trigger.
        object cur = Game.Get(__instance, "healthCurrent");
        if (cur is float f && f > 0f) return;
        if (cur is int i && i > 0) return;
        // Uses the local avatar when KillerOf returns null.
        Fire(TRIG_ENEMY_DIED, KillerOf(__instance) ?? Game.LocalAvatar);
    }

    internal static void RoundPost(GameDirector __instance)
    {
        if (!Game.IsHost) return;
        // Fires only if the director is in the Main state when this postfix runs.
        if (__instance.currentState != GameDirector.gameState.Main) return;
        Fire(TRIG_LEVEL_STARTED, Game.LocalAvatar);
    }

    internal static void PlayerDeathPost(PlayerAvatar __instance) => Fire(TRIG_PLAYER_DIED, __instance);

    internal static void RevivePost(PlayerAvatar __instance) => Fire(TRIG_PLAYER_REVIVED, __instance);

    /* ---- grab trigger ---- */
    internal static void GrabRpcPost(PhysGrabObject __instance, int __0, PhotonMessageInfo __1)
    {
        // Handles grab RPCs on the master client in a room. Views owned by this client are skipped
        // here.
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        var grabber = PhotonView.Find(__0);
        if (grabber == null || grabber.IsMine) return;
        // The RPC sender's actor number must equal the owner of the grabbing view, so an RPC that
        // names another player's grabber is dropped.
        if (__1.Sender == null || grabber.Owner == null ||
            __1.Sender.ActorNumber != grabber.Owner.ActorNumber) return;   // anti-spoof
        GrabPost(__instance, grabber.GetComponent<PhysGrabber>());
    }

    internal static void GrabPost(PhysGrabObject __instance, PhysGrabber player)
    {
        if (player == null) return;
        var pa = player.playerAvatar;
        Fire(TRIG_GRAB, pa);
        // The plain grab trigger has already fired at this point, so a null object suppresses only
        // the more specific triggers below.
        if (__instance == null) return;
        if (__instance.GetComponent<EnemyRigidbody>() != null) Fire(TRIG_GRAB_ENEMY, pa);
        if (__instance.GetComponent<ValuableObject>() != null) Fire(TRIG_GRAB_VALUABLE, pa);
        // Fires on every grab, including enemies and valuables, and is the only grab trigger that
        // also passes the grabbed object.
        Fire(TRIG_GRAB_ITEM, pa, __instance);
    }

    internal static void RoundEndPost() => Fire(TRIG_ROUND_END, Game.LocalAvatar);

    internal static void ExtractionPost() => Fire(TRIG_EXTRACTED, Game.LocalAvatar);

    internal static void DeathImpulsePost() => FlagAllDeadCheck();

    internal static void ModdedItemSpawnPost(ItemAttributes item)
    {
        if (!Game.IsHost) return;
        if (!IsModdedItem(item)) return;
        Fire(TRIG_MOD_ITEM_SPAWNED, Game.LocalAvatar);
    }

    internal static void LandPost(PlayerAvatar __instance) => Fire(TRIG_LANDED, __instance);

    internal static void TumbleStartPost(PlayerAvatar __instance)
    {
        // Only the client that owns this avatar fires the tumble trigger.
        if (__instance == null || __instance.photonView == null || !__instance.photonView.IsMine) return;
        Fire(TRIG_TUMBLED, __instance);
    }

    internal static void EnemyStunPrefix(EnemyStateStunned __instance, float time)
    {
        if (!Game.IsHost || __instance == null) return;
        // Zero-length stuns are ignored. Stuns that arrive while stunTimer is still positive are
        // also ignored, so extending an ongoing stun fires nothing.
        if (time <= 0f) return;
        if (__instance.stunTimer > 0f) return;
        Fire(TRIG_ENEMY_STUNNED, Game.LocalAvatar);
    }

    internal static void JumpPost(PlayerAvatar __instance) => Fire(TRIG_JUMPED, __instance);

    internal static void ReleasePost(PhysGrabObject __instance, PhysGrabber player)
    {
        if (player == null) return;
        Fire(TRIG_RELEASED, player.playerAvatar);
    }

    internal static void SlidePost(PlayerAvatar __instance) => Fire(TRIG_SLIDED, __instance);

    internal static void ChasePrefix(EnemyStateChaseBegin __instance)
    {
        if (!Game.IsHost || __instance == null) return;
        if (__instance.Active) return;          // chase already running
        var enemy = Game.Get(__instance, "Enemy") as Enemy;
        // Fires only while the enemy's current state is ChaseBegin. The targeted player is
        // preferred, with the local avatar used when none is set.
        if (enemy == null || enemy.CurrentState != EnemyState.ChaseBegin) return;
        var target = Game.Get(__instance, "TargetPlayer") as PlayerAvatar;
        Fire(TRIG_CHASING, target ?? Game.LocalAvatar);
    }

    internal static void DespawnPost()
    {
        if (!Game.IsHost) return;
        Fire(TRIG_DESPAWNED, Game.LocalAvatar);
    }

    internal static void ValuableDestroyedPost(PhysGrabObjectImpactDetector __instance)
    {
        if (!Game.IsHost) return;
        // Impacts on objects that are not valuables are ignored.
        if (__instance == null || !__instance.isValuable) return;
        Fire(TRIG_VALUABLE_DESTROYED, Game.LocalAvatar);
    }

    internal static void ValuableExtractedPost()
    {
        if (!Game.IsHost) return;
        Fire(TRIG_VALUABLE_EXTRACTED, Game.LocalAvatar);
    }
}
