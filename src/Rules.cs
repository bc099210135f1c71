/*
 * Runs user-made IF/THEN rules against gameplay events and draws the tab that edits them. Gameplay
 * hooks, patched in by Init, and the polling in Tick for timers, joins, leaves, the haul goal and
 * low health all raise trigger indexes through Fire. For each matching rule, TryRun checks the
 * cooldown, the item filter, the AND conditions and the chance roll, and Execute then turns the
 * rule's steps into cumulative time offsets. RunPlan runs steps due now and queues later ones for
 * Tick to drain, while Broadcast sends the same plan to peers, whose OnEvent runs it and briefly
 * mutes their own rules. Rules are saved as JSON once edits settle and can be shared as clipboard
 * codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoMenu
{
    /// <summary>
    /// IF/THEN rules engine: "if something happens, do a list of actions".
    /// OR events + AND checks decide whether a rule fires, each rule has its own cooldown and
    /// chance, and every step waits its own delay after the step above it. The planned steps are
    /// sent to the other players, so every client applies them to its own character. Hooks to
    /// game methods are applied defensively - a game update that renames something disables
    /// only that trigger.
    /// </summary>
    internal static class Rules
    {
        /// <summary>Shown in the dropdowns where an item was removed from the catalog; never listed.</summary>
        internal const string Removed = "(Removed)";

        /// <summary>
        /// Index of "Kick Triggering Player (HOST)" in ActionNames. RunAction switches on it, and
        /// OnEvent rewrites it to -1, a code with no case, so a received plan never kicks.
        /// </summary>
        private const int KickAction = 41;
        /// <summary>
        /// Photon custom event code used by both Broadcast and OnEvent. Every client must use the
        /// same byte for plans to arrive.
        /// </summary>
        private const byte EventCode = 191;

        /// <summary>
        /// Gravity the controller had before anti-gravity began. -1 means nothing is saved, and
        /// both the expiry branch in TickTimedEffects and EndTimedEffects restore it only when it
        /// is zero or more.
        /// </summary>
        private static float savedGravity = -1f;

        // previous low-health state per player view, so the event fires once when crossing below 25%
        private static readonly Dictionary<int, bool> lowHealthState = new Dictionary<int, bool>();

        // ---------------------------- logging ----------------------------------------
        internal static bool DebugLog = true;

        /// <summary>
        /// Sends engine chatter to the plugin log with a tag. The DebugLog switch in the tab
        /// silences it, while warnings go straight to Plugin.LogWarn and are not affected.
        /// </summary>
        private static void Log(string msg)
        {
            if (DebugLog) Plugin.LogInfo("[Rules] " + msg);
        }

        // ---------------------------- damage/status tracking --------------------------
        internal static float SuppressedUntil => suppressUntil;

        /// <summary>
        /// One entry per enemy: the last player recorded by NoteEnemyHit and the unscaled time of
        /// that hit, which KillerOf ages out.
        /// </summary>
        private struct HitInfo { internal PlayerAvatar Player; internal float Time; }
        private static readonly Dictionary<EnemyHealth, HitInfo> lastHit = new Dictionary<EnemyHealth, HitInfo>();

        /// <summary>Remembers who most recently hurt this enemy.</summary>
        internal static void NoteEnemyHit(EnemyHealth health, PlayerAvatar player)
        {
            if (health == null) return;
            // Overwrites any earlier hit, so only the latest attacker is kept. A null player is
            // stored as it is, and KillerOf then returns null.
            lastHit[health] = new HitInfo { Player = player, Time = Time.unscaledTime };
        }

        /// <summary>Who most recently hurt this enemy, no older than 10 seconds.</summary>
        internal static PlayerAvatar KillerOf(EnemyHealth health)
        {
            if (health == null) return null;
            if (!lastHit.TryGetValue(health, out var h)) return null;
            // Older than 10 seconds counts as nobody. A hit at t=100 still names its player at
            // t=109 but returns null at t=111.
            if (Time.unscaledTime - h.Time > 10f) return null;
            return h.Player;
        }

        // ---------------------------- install ----------------------------------------
        internal static void Init()
        {
            // Rules load before any hook exists, so a trigger raised as soon as patching finishes
            // already sees the saved list.
            LoadRules();
            Harmony harmony;
            // If Harmony cannot be created, no hook is tried at all, but the rules already loaded
            // stay in place for the tab.
            try { harmony = new Harmony("repomenu.rules"); }
            catch (Exception e) { Plugin.LogWarn("Rules hook init failed: " + e.Message); return; }

            int ok = 0, failed = 0;
            // Local helper that tallies each TryHook outcome, so one summary line can report how
            // many triggers are live.
            void Hook(Type type, string method, string prefix, string postfix)
            {
                if (TryHook(harmony, type, method, prefix, postfix)) ok++; else failed++;
            }

            // Each hook is attempted on its own. A method that cannot be found or patched silences
            // only its own trigger.
            Hook(typeof(ItemGun), "ShootRPC", null, nameof(RuleHooks.ShootPost));
            Hook(typeof(PlayerHealth), "Hurt", nameof(RuleHooks.HurtPrefix), nameof(RuleHooks.HurtPost));
            Hook(typeof(PlayerHealth), "Heal", nameof(RuleHooks.HealPrefix), nameof(RuleHooks.HealPost));
            Hook(typeof(EnemyParent), "SpawnRPC", null, nameof(RuleHooks.SpawnPost));
            Hook(typeof(EnemyHealth), "DeathRPC", null, nameof(RuleHooks.DeathPost));
            // Prefix hooks run before the game method, postfix hooks after it; a null name leaves
            // that side unpatched.
            Hook(typeof(HurtCollider), "EnemyHurt", nameof(RuleHooks.EnemyHurtPrefix), null);
            Hook(typeof(GameDirector), "gameStateStart", null, nameof(RuleHooks.RoundPost));
            Hook(typeof(PlayerAvatar), "PlayerDeathRPC", null, nameof(RuleHooks.PlayerDeathPost));
            Hook(typeof(PlayerAvatar), "ReviveRPC", null, nameof(RuleHooks.RevivePost));
            Hook(typeof(PhysGrabObject), "GrabStarted", null, nameof(RuleHooks.GrabPost));
            Hook(typeof(PhysGrabObject), "GrabStartedRPC", null, nameof(RuleHooks.GrabRpcPost));
            Hook(typeof(PlayerAvatar), "OutroStartRPC", null, nameof(RuleHooks.RoundEndPost));
            Hook(typeof(RoundDirector), "ExtractionCompletedAllRPC", null, nameof(RuleHooks.ExtractionPost));
            Hook(typeof(EnemyHealth), "DeathImpulseRPC", null, nameof(RuleHooks.DeathImpulsePost));
            Hook(typeof(ItemManager), "AddSpawnedItem", null, nameof(RuleHooks.ModdedItemSpawnPost));
            Hook(typeof(PlayerAvatar), "LandRPC", null, nameof(RuleHooks.LandPost));
            Hook(typeof(PlayerAvatar), "TumbleStart", null, nameof(RuleHooks.TumbleStartPost));
            Hook(typeof(EnemyStateStunned), "Set", nameof(RuleHooks.EnemyStunPrefix), null);
            Hook(typeof(PlayerAvatar), "JumpRPC", null, nameof(RuleHooks.JumpPost));
            Hook(typeof(PhysGrabObject), "GrabEnded", null, nameof(RuleHooks.ReleasePost));
            // Slide and SlideRPC both post to SlidePost, so the crouch-slide trigger has two entry
            // points.
            Hook(typeof(PlayerAvatar), "Slide", null, nameof(RuleHooks.SlidePost));
            Hook(typeof(PlayerAvatar), "SlideRPC", null, nameof(RuleHooks.SlidePost));
            // The chase trigger uses a prefix on the chase state's Update, so it runs before the
            // game's own update each time.
            Hook(typeof(EnemyStateChaseBegin), "Update", nameof(RuleHooks.ChasePrefix), null);
            Hook(typeof(EnemyParent), "DespawnRPC", null, nameof(RuleHooks.DespawnPost));
            Hook(typeof(PhysGrabObjectImpactDetector), "DestroyObjectRPC", null, nameof(RuleHooks.ValuableDestroyedPost));
            Hook(typeof(ExtractionPoint), "DestroyTheFirstPhysObjectsInHaulList",
                nameof(RuleHooks.ValuableExtractedPost), null);

            // A single summary line. The individual failures were already logged by TryHook.
            if (failed == 0) Plugin.LogInfo("Rules: all " + ok + " trigger hooks applied.");
            else Plugin.LogWarn("Rules: " + ok + " trigger hooks applied, " + failed + " FAILED (see warnings above - those triggers will not fire).");
        }

        private static bool TryHook(Harmony h, Type type, string method, string prefix, string postfix)
        {
            try
            {
                // AccessTools.Method finds the method by name on the type, non-public ones
                // included, and yields null when there is no match.
                MethodInfo m = AccessTools.Method(type, method);
                if (m == null) { Plugin.LogWarn("Rules: game method " + type.Name + "." + method + " not found (game update?)."); return false; }
                // Prefix and postfix are RuleHooks methods named by string. A null name skips that
                // side of the patch.
                h.Patch(m,
                    prefix != null ? new HarmonyMethod(typeof(RuleHooks), prefix) : null,
                    postfix != null ? new HarmonyMethod(typeof(RuleHooks), postfix) : null);
                return true;
            }
            catch (Exception e) { Plugin.LogWarn("Rules: hook " + type.Name + "." + method + " failed: " + e.Message); return false; }
        }

        /// <summary>
        /// Per-frame driver. It first runs deferred UI work, scheduled steps and the debounced
        /// save, then attaches the network listener, then handles the pending all-dead check, timed
        /// effects and world triggers.
        /// </summary>
        internal static void Tick()
        {
            TickEngine();

            try
            {
                LoadBalancingClient c = PhotonNetwork.NetworkingClient;
                // Photon's client may not exist yet on early frames, so subscription is retried
                // each tick until it succeeds once. The listening flag stops OnEvent from being
                // attached twice.
                if (c != null && !listening)
                {
                    c.EventReceived += OnEvent;
                    listening = true;
                }
            }
            catch { }

            // FlagAllDeadCheck only sets this flag. Reading it here means enemies are counted
            // after the hook that raised it has returned, and clearing it first means one flag
            // yields at most one check.
            if (pendingAllDead)
            {
                pendingAllDead = false;
                // All Enemies Dead is raised with the local avatar as cause, because no single
                // player caused it.
                if (AllEnemiesDead()) Fire(10, Game.LocalAvatar);
            }

            // TickTimedEffects also polls local health for the below-25% trigger.
            // TickWorldTriggers handles timers, joins, leaves and the haul goal.
            TickTimedEffects();
            TickWorldTriggers();
        }

        /// <summary>
        /// True once OnEvent is attached to the Photon client. Shutdown detaches it and clears this
        /// flag.
        /// </summary>
        private static bool listening;
        /// <summary>
        /// Unscaled time until which Fire and timer rules stay quiet after a peer's plan arrives.
        /// OnEvent only ever pushes it later, never earlier.
        /// </summary>
        private static float suppressUntil;
        /// <summary>
        /// Set by FlagAllDeadCheck on the host and consumed on the next Tick.
        /// </summary>
        private static bool pendingAllDead;

        // ---------------------------- timed trigger sources ----------------------------

        private static void TickWorldTriggers()
        {
            // Outside a level, all world-trigger state resets: the haul latch, the known player
            // set (so the next level does not report everyone as joining) and every rule timer.
            if (!Game.InGame)
            {
                haulWasReached = false;
                knownPlayers = null;
                foreach (var r in RuleList)
                    if (r != null) r.NextTimer = 0f;
                return;
            }
            // Only the host runs timers, join/leave checks and haul checks. The plans they produce
            // reach the other clients through Execute's broadcast.
            if (!Game.IsHost) return;   // one authority keeps the time, everyone gets the result
            float now = Time.unscaledTime;

            // every-X-seconds rules
            foreach (var r in RuleList)
            {
                // Listens covers rules whose main trigger or any OR trigger is the timer (index
                // 29).
                if (r == null || !Listens(r, 29)) continue;
                // A disabled timer rule loses its countdown, so turning it back on waits a full
                // interval.
                if (!r.Enabled) { r.NextTimer = 0f; continue; }
                // Example: TimerSeconds is 60 and NextTimer is 500 at now=450. Shortening the
                // interval to 10 gives 450+10=460, which is below 500, so NextTimer resets to 460
                // instead of waiting out the old 50 seconds.
                if (r.NextTimer <= 0f || r.NextTimer > now + r.TimerSeconds)
                {
                    r.NextTimer = now + r.TimerSeconds;   // freshly loaded/enabled/shortened: first run in full
                }
                else if (now >= r.NextTimer)
                {
                    r.NextTimer = now + r.TimerSeconds;
                    // The next beat is scheduled even when the engine is off or suppressed, so a
                    // skipped beat does not run later. TryRun still applies cooldown, conditions
                    // and chance.
                    if (Enabled && now >= suppressUntil) TryRun(r, 29, Game.LocalAvatar, null, now);
                }
            }

            // player join / leave
            var players = Game.Players;
            if (players != null)
            {
                // A fresh set each tick, so joins and leaves are measured against the previous
                // tick's snapshot.
                var present = new HashSet<PlayerAvatar>();
                foreach (var p in players)
                    if (p != null) present.Add(p);
                // On the first in-level tick knownPlayers is null, so players already present are
                // not reported as joining.
                if (knownPlayers != null)
                {
                    // Each newcomer is the cause of its own Player Joins event.
                    foreach (var p in present)
                        if (!knownPlayers.Contains(p)) Fire(31, p);
                    // Any missing or destroyed avatar raises one Player Leaves event with the
                    // local avatar as cause. The break keeps several departures in the same tick
                    // to a single event.
                    foreach (var p in knownPlayers)
                        if (p == null || !present.Contains(p)) { Fire(32, Game.LocalAvatar); break; }
                }
                knownPlayers = present;
            }

            // haul goal reached (fires once when the haul crosses the goal during a level)
            var round = Game.Round;
            // Both values are read by name through Game.Get. If either is not an int, or the goal
            // is 0, reached stays false.
            var haulObj = Game.Get(round, "currentHaul");
            var goalObj = Game.Get(round, "haulGoal");
            bool reached = haulObj is int haulNow && goalObj is int goalAmt && goalAmt > 0 && haulNow >= goalAmt;
            // Edge-triggered: this fires on the tick the haul first meets the goal. haulWasReached
            // then holds it off until the haul drops below the goal again or the level ends.
            if (reached && !haulWasReached) Fire(30, Game.LocalAvatar);
            haulWasReached = reached;
        }

        private static bool haulWasReached;
        private static HashSet<PlayerAvatar> knownPlayers;

        // ---------------------------- timed action effects ----------------------------

        private static float spinAt;
        /// <summary>
        /// Actor the pending spin applies to, stored when action 20 starts the tumble.
        /// </summary>
        private static int spinTarget;
        /// <summary>
        /// Unscaled end time of anti-gravity; 0 means it is not active.
        /// </summary>
        private static float antiGravUntil;
        /// <summary>
        /// Unscaled time when the hidden renderers are switched back on; 0 means nothing is hidden.
        /// </summary>
        private static float invisibleUntil;
        /// <summary>
        /// Renderers MakeInvisible switched off, kept so they can be switched back on later.
        /// </summary>
        private static List<Renderer> hiddenRenderers;

        private static void TickTimedEffects()
        {
            float now = Time.unscaledTime;

            // Action 20 starts a tumble and sets spinAt 0.2 s later. The torque is applied here
            // once that moment has passed, and only once.
            if (spinAt > 0f && now >= spinAt)
            {
                spinAt = 0f;
                // The torque goes to the local player's own tumble component, and only if the
                // stored actor is still this client.
                if (IsLocalTarget(spinTarget))
                {
                    var tumble = Game.Get(Game.LocalAvatar, "tumble") as PlayerTumble;
                    if (tumble != null) Game.Call(tumble, "TumbleTorque", new Vector3(0f, 900f, 0f));
                }
            }

            var ctrl = Game.Controller;
            // While active, gravity is forced to 0 and AntiGravity is topped up every tick. Once
            // time runs out, or if the controller is gone, the saved gravity comes back when one
            // was saved and the sentinel resets.
            if (antiGravUntil > 0f)
            {
                if (now < antiGravUntil && ctrl != null)
                {
                    ctrl.CustomGravity = 0f;
                    ctrl.AntiGravity(0.3f);     // keep it topped up while active
                }
                else
                {
                    if (ctrl != null && savedGravity >= 0f) ctrl.CustomGravity = savedGravity;
                    antiGravUntil = 0f;
                    savedGravity = -1f;
                }
            }

            // Renderers destroyed in the meantime are skipped, and the list is dropped afterwards.
            if (invisibleUntil > 0f && now >= invisibleUntil)
            {
                if (hiddenRenderers != null)
                    foreach (var r in hiddenRenderers)
                        if (r != null) r.enabled = true;
                hiddenRenderers = null;
                invisibleUntil = 0f;
            }

            // Health polling for the Player Health Below 25% trigger covers the local avatar only,
            // so each client reports its own player.
            var av = Game.LocalAvatar;
            if (av != null && av.playerHealth != null)
            {
                var hp = Game.Get(av.playerHealth, "health");
                var mx = Game.Get(av.playerHealth, "maxHealth");
                if (hp is int cur && mx is int maxh && maxh > 0)
                {
                    // Keyed by PhotonView ID, which is 0 when the avatar has no view.
                    int view = av.photonView != null ? av.photonView.ViewID : 0;
                    // Example: 24 of 100 gives 0.24, below 0.25, so the trigger fires. Staying at
                    // 24 does not fire again; only climbing back to 25 or more rearms it.
                    bool low = (float)cur / maxh < 0.25f;
                    lowHealthState.TryGetValue(view, out bool wasLow);
                    if (low && !wasLow) Fire(19, av);
                    lowHealthState[view] = low;
                }
            }
        }

        /// <summary>
        /// Undoes every timed effect at once and empties the step schedule. Called from Shutdown.
        /// </summary>
        private static void EndTimedEffects()
        {
            if (hiddenRenderers != null)
            {
                foreach (var r in hiddenRenderers)
                    if (r != null) r.enabled = true;
            }
            hiddenRenderers = null;
            invisibleUntil = 0f;
            if (antiGravUntil > 0f)
            {
                var ctrl = Game.Controller;
                if (ctrl != null && savedGravity >= 0f) ctrl.CustomGravity = savedGravity;
            }
            antiGravUntil = 0f;
            savedGravity = -1f;
            spinAt = 0f;
            // Pending delayed steps are discarded too, so nothing queued runs after this.
            scheduled.Clear();
        }

        /// <summary>
        /// Detaches from Photon, ends all effects and writes the rules whether or not anything is
        /// marked dirty.
        /// </summary>
        internal static void Shutdown()
        {
            try
            {
                LoadBalancingClient c = PhotonNetwork.NetworkingClient;
                if (c != null && listening) c.EventReceived -= OnEvent;
            }
            catch { }
            listening = false;
            EndTimedEffects();
            SaveNow();
        }

        // ---------------------------- action helpers ----------------------------------------

        private static int ActorOf(PlayerAvatar av)
        {
            // -1 stands for no player. IsLocalTarget and AvatarForActor treat any value of 0 or
            // below as nobody.
            if (av == null || av.photonView == null) return -1;
            try { return av.photonView.Owner != null ? av.photonView.Owner.ActorNumber : -1; }
            catch { return -1; }
        }

        /// <summary>
        /// Decides whether an action aimed at the triggering player applies on this client.
        /// </summary>
        private static bool IsLocalTarget(int targetActor)
        {
            // Outside a Photon room there is only one player, so every action applies locally
            // whatever the actor number.
            if (!Game.InRoom) return true;
            // In a room, actor -1 (for example from a null cause) matches nobody, so targeted
            // actions then do nothing on any client.
            if (targetActor <= 0) return false;
            try { return PhotonNetwork.LocalPlayer != null && PhotonNetwork.LocalPlayer.ActorNumber == targetActor; }
            catch { return false; }
        }

        /// <summary>
        /// Linear search of Game.Players by the owner's actor number. Callers fall back to the
        /// local avatar when it returns null.
        /// </summary>
        private static PlayerAvatar AvatarForActor(int actor)
        {
            if (actor <= 0) return null;
            foreach (var p in Game.Players)
            {
                if (p == null || p.photonView == null) continue;
                try { if (p.photonView.Owner != null && p.photonView.Owner.ActorNumber == actor) return p; }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Used only for the All Enemies Dead trigger. An empty or missing spawn list returns
        /// false, so a level with no enemies never counts as cleared.
        /// </summary>
        private static bool AllEnemiesDead()
        {
            var dir = Game.EnemyDir;
            if (dir == null || dir.enemiesSpawned == null || dir.enemiesSpawned.Count == 0) return false;
            int alive = 0;
            foreach (var pe in dir.enemiesSpawned)
            {
                if (pe == null) continue;
                var sp = Game.Get(pe, "Spawned");
                // Enemies whose Spawned flag reads false are ignored. If the flag cannot be read,
                // the enemy counts as spawned.
                if (sp is bool b && !b) continue;
                var en = Game.Get(pe, "Enemy");
                var hp = Game.Get(en, "Health") as EnemyHealth;
                if (hp == null) continue;
                // Health may be stored as an int or a float, and only a positive value counts as
                // alive. An enemy with no readable health component is skipped.
                var cur = Game.Get(hp, "healthCurrent");
                if (cur is int ci && ci > 0) alive++;
                else if (cur is float cf && cf > 0f) alive++;
            }
            return alive == 0;
        }

        // ---------------------------- gameplay-event entry points ----------------------------

        internal static void MenuOpened()
        {
            // Menu Opened is raised with the local avatar as cause.
            Fire(27, Game.LocalAvatar);
        }

        /// <summary>Host-side check that runs on the next tick.</summary>
        internal static void FlagAllDeadCheck()
        {
            if (Game.IsHost) pendingAllDead = true;
        }

        /// <summary>Does this grabbed/dropped object's name match the rule's item filter?
        /// Normalized so "rubber duck" matches an item called "RubberDuck".</summary>
        internal static bool ItemMatches(PhysGrabObject pgo, string targetName)
        {
            // A missing object or an empty filter never matches. A filter that normalizes to
            // nothing, for example "( )", never matches either.
            if (pgo == null || string.IsNullOrEmpty(targetName)) return false;
            string want = NormalizeName(targetName);
            if (want.Length == 0) return false;
            var attr = pgo.GetComponent<ItemAttributes>();
            string itemName = "";
            string assetName = "";
            if (attr != null && attr.item != null)
            {
                itemName = attr.item.itemName ?? "";
                assetName = attr.item.name ?? "";
            }
            // The GameObject name is used only when the item has no display name.
            if (itemName.Length == 0) itemName = pgo.gameObject.name ?? "";
            var vo = pgo.GetComponent<ValuableObject>();
            // A ValuableObject's own GameObject name replaces the item name, so valuables match by
            // their object name.
            if (vo != null) itemName = vo.gameObject.name ?? itemName;
            // This is a substring match on normalized names. The filter "gun" matches "Item Gun
            // (Clone)", which normalizes to "itemgunclone", and anything else that contains those
            // letters.
            return NormalizeName(itemName).Contains(want) || NormalizeName(assetName).Contains(want);
        }

        /// <summary>
        /// Lower-cases the text and drops spaces, underscores, hyphens and parentheses, so
        /// "Rubber_Duck (1)" becomes "rubberduck1".
        /// </summary>
        private static string NormalizeName(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            string lower = s.ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                char ch = lower[i];
                if (ch == ' ' || ch == '_' || ch == '-' || ch == '(' || ch == ')') continue;
                sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>True when the item was registered by a mod (asset bundle).</summary>
        internal static bool IsModdedItem(ItemAttributes attr)
        {
            // An item counts as modded when its prefab reference has a bundle, or when its
            // resource path begins with "AssetBundles/" in any letter case.
            if (attr == null || attr.item == null || attr.item.prefab == null) return false;
            var pr = attr.item.prefab;
            if (pr.Bundle != null) return true;
            string rp = pr.ResourcePath;
            return !string.IsNullOrEmpty(rp) && rp.StartsWith("AssetBundles/", StringComparison.OrdinalIgnoreCase);
        }

        // ---------------------------- actions ----------------------------------------

        private static PlayerHealth LocalHealth()
        {
            var av = Game.LocalAvatar;
            return av == null ? null : av.playerHealth;
        }

        /// <summary>
        /// Performs one action code on this client. Actions aimed at the triggering player are
        /// gated by IsLocalTarget, so only the target's client applies them. The "all" and
        /// "everyone" actions act on whatever this client controls, so with the plan broadcast each
        /// client handles its own player. Codes with no case, such as 24 or the -1 that OnEvent
        /// puts in place of kick, do nothing beyond the log line. Any exception is logged as a
        /// warning and swallowed.
        /// </summary>
        private static void RunAction(int code, int targetActor)
        {
            try
            {
                // Codes outside ActionNames are logged by number instead of throwing.
                Log("ACTION " + (code >= 0 && code < ActionNames.Length ? ActionNames[code] : "code " + code)
                    + " (target actor " + targetActor + ", applies to me = " + IsLocalTarget(targetActor) + ")");

                switch (code)
                {
                    case 0: // heal 30
                        if (IsLocalTarget(targetActor) && LocalHealth() != null) LocalHealth().Heal(30, true);
                        break;

                    case 1: // team heal 15 (every client heals their own player)
                        if (LocalHealth() != null) LocalHealth().Heal(15, true);
                        break;

                    case 2: // explode the triggering player
                        if (IsLocalTarget(targetActor)) ExplodeLocal();
                        break;

                    case 3: // launch all players into the air
                        Wanted.TumbleRocket(Vector3.up, 70f);
                        break;

                    case 4: // speed boost
                        { var ctrl = Game.Controller; if (ctrl != null) ctrl.OverrideSpeed(2.5f, 10f, -1f); break; }

                    case 5: // freeze all enemy AI
                        {
                            var dir = Game.EnemyDir;
                            if (dir != null && dir.enemiesSpawned != null)
                                foreach (var pe in dir.enemiesSpawned)
                                {
                                    if (pe == null) continue;
                                    var en = Game.Get(pe, "Enemy") as Enemy;
                                    if (en != null) en.Freeze(10f);
                                }
                            break;
                        }

                    case 6: // full health
                        // No target check: each client that runs the step fills its own player's
                        // health.
                        if (LocalHealth() != null) LocalHealth().Heal(9999, true);
                        break;

                    case 7: // launch the triggering player
                        if (IsLocalTarget(targetActor))
                        {
                            var ctrl = Game.Controller;
                            if (ctrl != null)
                            {
                                ctrl.MoveForce(Vector3.up, 45f, 0.4f);
                                // The extra impulse is added only to a non-kinematic body;
                                // MoveForce is applied either way.
                                if (ctrl.rb != null && !ctrl.rb.isKinematic) ctrl.rb.AddForce(Vector3.up * 6f, ForceMode.Impulse);
                            }
                        }
                        break;

                    case 8: // freeze for 10s: stop the player and switch all movement and input off
                        if (IsLocalTarget(targetActor))
                        {
                            var ctrl = Game.Controller;
                            if (ctrl != null)
                            {
                                // Velocities are zeroed first, and only on a non-kinematic body.
                                // Kinematic, InputDisable and MoveMult then hold the player for 10
                                // seconds.
                                if (ctrl.rb != null && !ctrl.rb.isKinematic)
                                {
                                    ctrl.rb.linearVelocity = Vector3.zero;
                                    ctrl.rb.angularVelocity = Vector3.zero;
                                }
                                ctrl.Kinematic(10f);
                                ctrl.InputDisable(10f);
                                ctrl.MoveMult(0f, 10f);
                            }
                        }
                        break;

                    case 9: // blind all enemies for 10s
                        Wanted.BlindEnemies(10f);
                        break;

                    case 10: // aggro all enemies to the triggering player (host only)
                        if (Game.IsHost)
                        {
                            // The investigate point is the target's position. If that avatar is
                            // unknown here, the host's own avatar is used instead.
                            var av = AvatarForActor(targetActor) ?? Game.LocalAvatar;
                            if (av != null && Game.EnemyDir != null)
                                Game.EnemyDir.SetInvestigate(av.transform.position, 9999f, false);
                        }
                        break;

                    case 11: // kill all enemies
                        {
                            var dir = Game.EnemyDir;
                            if (dir != null && dir.enemiesSpawned != null)
                                // A copy, because a rule fired by a death may spawn an enemy into the list.
                                foreach (var pe in dir.enemiesSpawned.ToArray())
                                {
                                    if (pe == null) continue;
                                    var en = Game.Get(pe, "Enemy");
                                    var hp = Game.Get(en, "Health") as EnemyHealth;
                                    // Each kill is wrapped on its own, so one failing enemy does
                                    // not stop the rest.
                                    if (hp != null) { try { hp.Hurt(99999, Vector3.zero); } catch { } }
                                }
                            break;
                        }

                    case 12: // toggle god mode
                        // Flips the flag on each client that runs the step, so two firings cancel
                        // each other out.
                        Features.GodMode = !Features.GodMode;
                        break;

                    case 13: // make valuables orbit
                        Wanted.OrbitOn = true;
                        Wanted.OrbitValuables = true;
                        break;

                    case 14: // spawn a valuable at the triggering player
                        // SpawnValuableAt itself returns unless this client is the host.
                        SpawnValuableAt(targetActor);
                        break;

                    case 15: // reveal the map
                        {
                            var map = Map.Instance;
                            // Sets the map's debugActive field by name through reflection.
                            if (map != null) Game.Set(map, "debugActive", true);
                            break;
                        }

                    case 16: // unlock all extraction points
                        if (Game.Round != null) Game.Round.ExtractionPointsUnlock();
                        break;

                    case 17: // rocket launch the triggering player (upward + camera-forward)
                        if (IsLocalTarget(targetActor)) RocketLaunch();
                        break;

                    case 18: // fly at nearest enemy
                        if (IsLocalTarget(targetActor)) LaunchAtNearestEnemy();
                        break;

                    case 19: // pull loose valuables toward the player
                        // Only the host pushes valuables. Valuables with a kinematic body are
                        // skipped.
                        if (Game.IsHost)
                        {
                            var av = AvatarForActor(targetActor) ?? Game.LocalAvatar;
                            if (av != null)
                            {
                                var vd = ValuableDirector.instance;
                                if (vd != null && vd.valuableList != null)
                                {
                                    Vector3 target = av.transform.position + Vector3.up;
                                    foreach (var vo in vd.valuableList)
                                    {
                                        if (vo == null) continue;
                                        var pgo = Game.Get(vo, "physGrabObject") as PhysGrabObject;
                                        if (pgo == null || pgo.rb == null || pgo.rb.isKinematic) continue;
                                        // Each loose valuable gets a velocity of 30 toward a point
                                        // one unit above the target player, whatever its distance.
                                        pgo.rb.linearVelocity = (target - pgo.transform.position).normalized * 30f;
                                    }
                                }
                            }
                        }
                        break;

                    case 20: // spin like a top: tumble now, spin shortly after
                        if (IsLocalTarget(targetActor))
                        {
                            var tumble = Game.Get(Game.LocalAvatar, "tumble") as PlayerTumble;
                            if (tumble != null)
                            {
                                Game.Call(tumble, "TumbleRequest", true, true);
                                spinTarget = targetActor;
                                // The spin torque follows 0.2 s later in TickTimedEffects. A new
                                // spin before then replaces the pending one.
                                spinAt = Time.unscaledTime + 0.2f;
                            }
                        }
                        break;

                    case 21: // anti-gravity for 10 seconds
                        if (IsLocalTarget(targetActor))
                        {
                            var ctrl = Game.Controller;
                            if (ctrl != null)
                            {
                                // The original gravity is saved only when none is saved yet, so a
                                // second anti-gravity during the first does not record 0 as the
                                // original. The end time is simply pushed out.
                                if (savedGravity < 0f) savedGravity = ctrl.CustomGravity;
                                antiGravUntil = Time.unscaledTime + 10f;
                                ctrl.CustomGravity = 0f;
                                ctrl.AntiGravity(0.3f);
                            }
                        }
                        break;

                    case 22: // all players let go of everything they hold
                        {
                            var grabber = PhysGrabber.instance;
                            // Only this client's grabber lets go. With the plan broadcast, each
                            // client drops what its own player holds.
                            if (grabber != null && grabber.grabbed) grabber.ReleaseObject(-1, 0.5f);
                            break;
                        }

                    case 23: // invisible for 10 seconds (renderers restored afterwards)
                        if (IsLocalTarget(targetActor)) MakeInvisible(10f);
                        break;

                    case 25: // confetti burst at the triggering player (visual-only explosion)
                        {
                            var av = AvatarForActor(targetActor) ?? Game.LocalAvatar;
                            // Visual-only burst one unit above the target's avatar, or above the
                            // local avatar when the target is unknown here.
                            if (av != null) ConfettiAt(av.transform.position + Vector3.up);
                            break;
                        }

                    case 26: // set all valuable values to $1
                        if (Game.IsHost)
                        {
                            var vd = ValuableDirector.instance;
                            if (vd != null && vd.valuableList != null)
                                foreach (var vo in vd.valuableList)
                                {
                                    if (vo == null) continue;
                                    // The host sets both the current and original value locally
                                    // and tells the other clients through DollarValueSetRPC.
                                    Game.Set(vo, "dollarValueCurrent", 1f);
                                    Game.Set(vo, "dollarValueOriginal", 1f);
                                    var pv = vo.GetComponent<PhotonView>();
                                    if (pv != null) pv.RPC("DollarValueSetRPC", RpcTarget.Others, 1f);
                                }
                        }
                        break;

                    case 27: // give a random item to the triggering player
                        if (Game.IsHost) GiveRandomItem(targetActor);
                        break;

                    case 28: // spawn a random enemy behind the triggering player
                        if (Game.IsHost) SpawnRandomEnemy(targetActor, onTop: false);
                        break;
                    case 29: // force everyone to tumble
                        {
                            var tumble = Game.Get(Game.LocalAvatar, "tumble") as PlayerTumble;
                            // No target check: each client that runs the step tumbles its own
                            // player.
                            if (tumble != null) Game.Call(tumble, "TumbleRequest", true, true);
                            break;
                        }

                    case 30: // spawn a random enemy on top of the triggering player
                        if (Game.IsHost) SpawnRandomEnemy(targetActor, onTop: true);
                        break;

                    case 31: // camera shake
                        if (IsLocalTarget(targetActor)) GagFx.CameraShake(5f);
                        break;

                    case 32: // camera spin
                        if (IsLocalTarget(targetActor)) GagFx.CameraSpin(4f);
                        break;

                    case 33: // slow zoom
                        if (IsLocalTarget(targetActor)) GagFx.SlowZoom(6f);
                        break;

                    case 34: // look drift
                        if (IsLocalTarget(targetActor)) GagFx.LookDrift(10f);
                        break;

                    case 35: // invert controls
                        if (IsLocalTarget(targetActor)) GagFx.InvertedControls(10f);
                        break;

                    case 36: // flashlight flicker
                        if (IsLocalTarget(targetActor)) GagFx.FlashlightFlicker(10f);
                        break;

                    case 37: // flashlight blackout
                        if (IsLocalTarget(targetActor)) GagFx.FlashlightBlackout(10f);
                        break;

                    case 38: // chipmunk voice
                        if (IsLocalTarget(targetActor)) GagFx.VoicePitch(true, 10f);
                        break;

                    case 39: // demon voice
                        if (IsLocalTarget(targetActor)) GagFx.VoicePitch(false, 10f);
                        break;

                    case 40: // heartbeat
                        if (IsLocalTarget(targetActor)) GagFx.Heartbeat(10f);
                        break;

                    case KickAction: // kick the triggering player (host only)
                        if (Game.InRoom && Game.IsHost)
                        {
                            // The host never kicks itself; that case is only logged.
                            if (IsLocalTarget(targetActor)) Log("KICK skipped: the triggering player is you.");
                            else
                            {
                                var av = AvatarForActor(targetActor);
                                Photon.Realtime.Player owner = av != null && av.photonView != null
                                    ? av.photonView.Owner : null;
                                // If the actor's avatar is not found, or the network helper is
                                // missing, the kick is logged and skipped.
                                if (owner == null || Game.Net == null) Log("KICK skipped: player not found.");
                                else { Log("KICK " + owner.NickName); Game.Net.KickPlayer(owner); }
                            }
                        }
                        break;

                    case 42: // stun every enemy for 5 seconds (host only)
                        if (Game.IsHost)
                        {
                            var dir = Game.EnemyDir;
                            if (dir != null && dir.enemiesSpawned != null)
                                foreach (var pe in dir.enemiesSpawned.ToArray())
                                {
                                    var en = pe != null ? Game.Get(pe, "Enemy") as Enemy : null;
                                    var stun = en != null ? Game.Get(en, "StateStunned") as EnemyStateStunned : null;
                                    // Each enemy is stunned through its own stunned state, found
                                    // by reflection. Enemies without one are skipped.
                                    if (stun != null) stun.Set(5f);
                                }
                        }
                        break;

                    case 43: // scare sound for everyone
                        if (AudioScare.instance != null) AudioScare.instance.PlayImpact();
                        break;

                    case 44: // heal the triggering player to full
                        if (IsLocalTarget(targetActor) && LocalHealth() != null) LocalHealth().Heal(9999, true);
                        break;

                    case 45: // hurt the triggering player
                        // Only the target's client applies the 25 damage.
                        if (IsLocalTarget(targetActor) && LocalHealth() != null) LocalHealth().Hurt(25, true, -1, false);
                        break;

                    case 46: // speed boost the triggering player
                        if (IsLocalTarget(targetActor))
                        {
                            var ctrl = Game.Controller;
                            if (ctrl != null) ctrl.OverrideSpeed(2.5f, 10f, -1f);
                        }
                        break;
                }
            }
            catch (Exception e) { Plugin.LogWarn("Rules action " + code + " failed: " + e.Message); }
        }

        /// <summary>
        /// Spawns the game's explosion effect at the local player and sets it up before playing:
        /// size 1, 100 damage to players, none to enemies, double force. It returns early with a
        /// warning when the prefab or its component is missing, destroying the spawned object in
        /// the second case.
        /// </summary>
        private static void ExplodeLocal()
        {
            var av = Game.LocalAvatar;
            if (av == null) return;
            var prefab = Resources.Load<GameObject>("Effects/Part Prefab Explosion");
            if (prefab == null) { Plugin.LogWarn("Rules: explosion prefab not found."); return; }
            Log("EXPLODE at " + av.transform.position);
            var go = UnityEngine.Object.Instantiate(prefab, av.transform.position, Quaternion.identity);
            var pe = go.GetComponent<ParticlePrefabExplosion>();
            if (pe == null)
            {
                UnityEngine.Object.Destroy(go);
                Plugin.LogWarn("Rules: explosion prefab has no ParticlePrefabExplosion.");
                return;
            }
            // These fields are set by name through Game.Set.
            Game.Set(pe, "explosionSize", 1f);
            Game.Set(pe, "explosionDamage", 100);
            Game.Set(pe, "explosionDamageEnemy", 0);
            pe.forceMultiplier = 2f;
            var fire = Game.Get(pe, "particleFire");
            var smoke = Game.Get(pe, "particleSmoke");
            // The particle systems are started by reflection; missing ones are skipped.
            if (fire != null) Game.Call(fire, "Play");
            if (smoke != null) Game.Call(smoke, "Play");
            if (pe.light != null) pe.light.enabled = true;
        }

        /// <summary>
        /// Host only. Gathers every valid valuable prefab from all size buckets of every level's
        /// presets, then spawns one a unit above the target player, or above the host when the
        /// target is unknown.
        /// </summary>
        private static void SpawnValuableAt(int targetActor)
        {
            if (!Game.IsHost) return;
            var av = AvatarForActor(targetActor) ?? Game.LocalAvatar;
            if (av == null) return;
            var run = RunManager.instance;
            if (run == null || run.levels == null) return;

            var candidates = new List<PrefabRef>();
            foreach (var level in run.levels)
            {
                if (level == null || level.ValuablePresets == null) continue;
                foreach (var pres in level.ValuablePresets)
                {
                    if (pres == null) continue;
                    AddPrefabs(candidates, pres.tiny);
                    AddPrefabs(candidates, pres.small);
                    AddPrefabs(candidates, pres.medium);
                    AddPrefabs(candidates, pres.big);
                    AddPrefabs(candidates, pres.wide);
                    AddPrefabs(candidates, pres.tall);
                    AddPrefabs(candidates, pres.veryTall);
                }
            }
            if (candidates.Count == 0) return;
            // The pick comes from the clock, not a random generator. At unscaledTime 12.5,
            // floor(87.5)=87, and 87 % count gives the index. A prefab listed in several presets
            // appears several times and is picked more often.
            var pr = candidates[Mathf.Abs(Mathf.FloorToInt(Time.unscaledTime * 7f)) % candidates.Count];
            Vector3 pos = av.transform.position + Vector3.up * 1f;
            GameObject go;
            // In a room the valuable is spawned as a room object by resource path so all clients
            // get it; offline the prefab is instantiated directly.
            if (PhotonNetwork.InRoom)
                go = PhotonNetwork.InstantiateRoomObject(pr.ResourcePath, pos, Quaternion.identity);
            else
                go = UnityEngine.Object.Instantiate(pr.Prefab, pos, Quaternion.identity);
            if (go != null)
            {
                var vo = go.GetComponent<ValuableObject>();
                // DollarValueSetLogic is called on the new valuable's ValuableObject.
                if (vo != null) vo.DollarValueSetLogic();
            }
        }

        /// <summary>
        /// Appends only non-null references whose IsValid returns true. A null source list is
        /// ignored.
        /// </summary>
        private static void AddPrefabs(List<PrefabRef> list, List<PrefabRef> source)
        {
            if (source == null) return;
            foreach (var r in source)
                if (r != null && r.IsValid()) list.Add(r);
        }

        /// <summary>
        /// Pushes the local player up and along the camera's view. Looking level forward (0,0,1),
        /// the direction is (0,1,0.5) normalized, about 63 degrees above horizontal. Nothing
        /// happens without a controller, a non-kinematic body or a camera.
        /// </summary>
        private static void RocketLaunch()
        {
            var ctrl = Game.Controller;
            Camera cam = Game.Director != null ? Game.Director.MainCamera : null;
            if (ctrl == null || ctrl.rb == null || ctrl.rb.isKinematic || cam == null) return;
            Vector3 fwd = cam.transform.forward;
            Vector3 dir = (fwd * 0.5f + Vector3.up * 1.0f).normalized;
            ctrl.MoveForce(dir, 60f, 0.6f);
            ctrl.AntiGravity(0.7f);
        }

        /// <summary>
        /// Flies the local player toward the nearest spawned enemy by squared distance, using its
        /// center transform when one is available. With no enemy, the target stays 10 units along
        /// world forward.
        /// </summary>
        private static void LaunchAtNearestEnemy()
        {
            var ctrl = Game.Controller;
            var dir = Game.EnemyDir;
            if (ctrl == null || ctrl.rb == null || ctrl.rb.isKinematic || dir == null || dir.enemiesSpawned == null) return;
            Vector3 pos = ctrl.transform.position;
            float best = float.MaxValue;
            Vector3 target = pos + Vector3.forward * 10f;
            foreach (var pe in dir.enemiesSpawned)
            {
                if (pe == null || Game.Get(pe, "Spawned") is bool sp && !sp) continue;
                var en = Game.Get(pe, "Enemy");
                Transform t = Game.Get(en, "CenterTransform") as Transform;
                Vector3 p = t != null ? t.position : pe.transform.position;
                float d = (p - pos).sqrMagnitude;
                if (d < best) { best = d; target = p; }
            }
            // Adding 0.3 upward before normalizing tilts the launch slightly above the straight
            // line to the target.
            Vector3 vel = ((target - pos).normalized + Vector3.up * 0.3f);
            ctrl.MoveForce(vel.normalized, 55f, 0.6f);
            ctrl.AntiGravity(0.7f);
        }

        private static void MakeInvisible(float seconds)
        {
            // Hides the local avatar's enabled renderers under animBotRoot for the given seconds.
            // A second call while hidden adds any newly enabled renderers to the same list and
            // keeps the later end time: a 10 s call at t=5 after one at t=0 ends at 15.
            var av = Game.LocalAvatar;
            var visuals = av != null ? av.playerAvatarVisuals : null;
            var root = visuals != null ? visuals.animBotRoot : null;
            if (root == null) return;
            var list = hiddenRenderers ?? new List<Renderer>();
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !r.enabled) continue;
                r.enabled = false;
                list.Add(r);
            }
            // If nothing was hidden, no end time is set and any existing list stays as it was.
            if (list.Count == 0) return;
            hiddenRenderers = list;
            invisibleUntil = Mathf.Max(invisibleUntil, Time.unscaledTime + seconds);
        }

        private static void ConfettiAt(Vector3 pos)
        {
            // Same explosion prefab as ExplodeLocal, but particle-only, with no force, no damage
            // and half the size.
            var prefab = Resources.Load<GameObject>("Effects/Part Prefab Explosion");
            if (prefab == null) return;
            var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            var pe = go.GetComponent<ParticlePrefabExplosion>();
            if (pe == null)
            {
                UnityEngine.Object.Destroy(go);
                return;
            }
            pe.onlyParticleEffect = true;   // visuals only
            pe.forceMultiplier = 0f;
            Game.Set(pe, "explosionSize", 0.5f);
            Game.Set(pe, "explosionDamage", 0);
            Game.Set(pe, "explosionDamageEnemy", 0);
            var fire = Game.Get(pe, "particleFire");
            var smoke = Game.Get(pe, "particleSmoke");
            if (fire != null) Game.Call(fire, "Play");
            if (smoke != null) Game.Call(smoke, "Play");
        }

        /// <summary>
        /// Host only (the caller checks). Picks uniformly among items in the stats dictionary that
        /// have a valid prefab, and places it 1.5 units in front of the target and 0.5 up.
        /// </summary>
        private static void GiveRandomItem(int targetActor)
        {
            var av = AvatarForActor(targetActor) ?? Game.LocalAvatar;
            if (av == null) return;
            var stats = Game.Stats;
            if (stats == null || stats.itemDictionary == null) return;
            var items = new List<Item>();
            foreach (var kv in stats.itemDictionary)
            {
                var it = kv.Value;
                if (it != null && it.prefab != null && it.prefab.IsValid()) items.Add(it);
            }
            if (items.Count == 0) return;
            var pick = items[UnityEngine.Random.Range(0, items.Count)];
            Vector3 pos = av.transform.position + av.transform.forward * 1.5f + Vector3.up * 0.5f;
            // gameMode 0 instantiates the item locally; any other mode spawns a networked room
            // object by resource path.
            if (GameManager.instance.gameMode == 0)
                UnityEngine.Object.Instantiate(pick.prefab.Prefab, pos, Quaternion.identity);
            else
                PhotonNetwork.InstantiateRoomObject(pick.prefab.ResourcePath, pos, Quaternion.identity);
        }

        /// <summary>
        /// Host only (the caller checks). Pools enemy setups from all three difficulty lists, drops
        /// setups with no spawn objects and picks one at random. Each of its spawn objects appears
        /// half a unit up, either on the target or 4 units behind them.
        /// </summary>
        private static void SpawnRandomEnemy(int targetActor, bool onTop)
        {
            var dir = Game.EnemyDir;
            var av = AvatarForActor(targetActor) ?? Game.LocalAvatar;
            if (dir == null || av == null) return;
            var pool = new List<EnemySetup>();
            if (dir.enemiesDifficulty1 != null) pool.AddRange(dir.enemiesDifficulty1);
            if (dir.enemiesDifficulty2 != null) pool.AddRange(dir.enemiesDifficulty2);
            if (dir.enemiesDifficulty3 != null) pool.AddRange(dir.enemiesDifficulty3);
            pool.RemoveAll(e => e == null || e.spawnObjects == null || e.spawnObjects.Count == 0);
            if (pool.Count == 0) return;
            var setup = pool[UnityEngine.Random.Range(0, pool.Count)];
            Vector3 pos = onTop
                ? av.transform.position + Vector3.up * 0.5f
                : av.transform.position - av.transform.forward * 4f + Vector3.up * 0.5f;
            foreach (var pr in setup.spawnObjects)
            {
                if (pr == null) continue;
                GameObject go;
                if (GameManager.instance.gameMode == 0)
                    go = UnityEngine.Object.Instantiate(pr.Prefab, pos, Quaternion.identity);
                else
                    go = PhotonNetwork.InstantiateRoomObject(pr.ResourcePath, pos, Quaternion.identity);
                if (go == null) continue;
                var parent = go.GetComponent<EnemyParent>();
                if (parent != null)
                {
                    // The parent is marked as set up with its first spawn point used, and the
                    // enemy is teleported to the spawn position, all through the game's own
                    // members.
                    Game.Set(parent, "SetupDone", true);
                    var en = go.GetComponentInChildren<Enemy>();
                    if (en != null) en.EnemyTeleported(pos);
                    Game.Set(parent, "firstSpawnPointUsed", true);
                }
            }
        }

        // ---------------------------- step scheduling ----------------------------

        internal const int MaxSteps = 16;
        /// <summary>
        /// These caps are enforced by Sanitize and by the editor's add buttons.
        /// </summary>
        internal const int MaxConditions = 6;
        internal const int MaxOrTriggers = 6;
        /// <summary>
        /// A delayed step: its absolute unscaled due time, action code and target actor.
        /// </summary>
        private struct Scheduled { internal float At; internal int Code; internal int Target; }
        /// <summary>
        /// Shared queue of delayed steps from local rules and received plans. RunScheduled drains
        /// it, and it is cleared on leaving a level and in EndTimedEffects.
        /// </summary>
        private static readonly List<Scheduled> scheduled = new List<Scheduled>();

        /// <summary>
        /// Kinds 0, 1, 5, 6 and 7 carry a number. Kinds 0 and 1 read it as a health percentage, the
        /// rest as a count.
        /// </summary>
        internal static bool ConditionHasValue(int kind) => kind == 0 || kind == 1 || kind == 5 || kind == 6 || kind == 7;
        internal static bool ConditionIsPercent(int kind) => kind == 0 || kind == 1;

        /// <summary>UI changes run on the next tick, not while the click that caused them is being handled.</summary>
        private static readonly List<Action> deferred = new List<Action>();
        /// <summary>
        /// Null actions are ignored.
        /// </summary>
        internal static void Defer(Action a) { if (a != null) deferred.Add(a); }

        /// <summary>
        /// Set by MarkDirty and cleared by SaveNow.
        /// </summary>
        private static bool dirty;
        private static float dirtyAt;
        /// <summary>
        /// Every call pushes the save time back. Continuous edits, such as typing a name or
        /// dragging a slider, are written once, 1.5 s after the last change.
        /// </summary>
        internal static void MarkDirty()
        {
            dirty = true;
            dirtyAt = Time.unscaledTime;
        }

        private static void TickEngine()
        {
            if (deferred.Count > 0)
            {
                // The list is copied and cleared before running, so anything an action defers
                // lands in the next tick. Each failure is logged without stopping the others.
                var due = deferred.ToArray();
                deferred.Clear();
                foreach (var a in due)
                {
                    try { a(); }
                    catch (Exception e) { Plugin.LogWarn("Rules UI action failed: " + e.Message); }
                }
            }
            RunScheduled();
            // Changes are collected and written once nothing has changed for 1.5 seconds.
            if (dirty && Time.unscaledTime - dirtyAt > 1.5f) SaveNow();
        }

        private static void RunScheduled()
        {
            if (scheduled.Count == 0) return;
            // Leaving a level throws away every pending step.
            if (!Game.InGame) { scheduled.Clear(); return; }
            float now = Time.unscaledTime;
            int i = 0;
            // Due entries are removed before they run, so the index only moves past entries not
            // yet due. Steps appended while this loop runs are examined in the same pass.
            while (i < scheduled.Count)
            {
                if (scheduled[i].At <= now)
                {
                    var s = scheduled[i];
                    scheduled.RemoveAt(i);
                    RunAction(s.Code, s.Target);
                }
                else i++;
            }
        }

        // ---------------------------- rule creation / ordering ----------------------------

        internal static readonly List<RuleDef> RuleList = new List<RuleDef>();
        /// <summary>
        /// Master switch, saved with the rules. When it is off, Fire, timer rules and received
        /// plans all do nothing.
        /// </summary>
        internal static bool Enabled = true;
        /// <summary>
        /// Session counter for rule Uids. Sanitize also gives loaded and imported rules a fresh
        /// one, so picker ids and delete confirmation never collide.
        /// </summary>
        private static int nextUid = 1;

        /// <summary>
        /// The name uses the current count, so with three rules the new one is "Rule 4". The rule
        /// is only returned; AddRule puts it in the list.
        /// </summary>
        internal static RuleDef NewRule()
        {
            // A fresh rule starts with one action.
            var r = new RuleDef { Name = "Rule " + (RuleList.Count + 1), Uid = nextUid++, Expanded = true };
            r.Steps.Add(new RuleStep { Action = 0, Delay = 0f });
            return r;
        }

        /// <summary>
        /// Appends the rule and schedules a save; null is ignored.
        /// </summary>
        internal static void AddRule(RuleDef r)
        {
            if (r == null) return;
            RuleList.Add(r);
            MarkDirty();
        }

        internal static void DeleteRule(RuleDef r)
        {
            // Saves only when the rule was actually in the list.
            if (RuleList.Remove(r)) MarkDirty();
        }

        /// <summary>
        /// Conditions and steps are rebuilt as new objects, so editing the copy leaves the original
        /// untouched; OR triggers are ints and copy by value. Fire counts and timing state are not
        /// carried over.
        /// </summary>
        internal static void DuplicateRule(RuleDef r)
        {
            if (r == null) return;
            var copy = new RuleDef
            {
                Name = r.Name + " copy",
                Enabled = r.Enabled,
                Trigger = r.Trigger,
                ItemName = r.ItemName,
                Cooldown = r.Cooldown,
                Chance = r.Chance,
                TimerSeconds = r.TimerSeconds,
                Uid = nextUid++,
                Expanded = true
            };
            copy.OrTriggers.AddRange(r.OrTriggers);
            foreach (var c in r.Conditions) copy.Conditions.Add(new RuleCondition { Kind = c.Kind, Value = c.Value });
            foreach (var s in r.Steps) copy.Steps.Add(new RuleStep { Action = s.Action, Delay = s.Delay });
            int at = RuleList.IndexOf(r);
            // The copy lands just below the original, or at the end if the original is no longer
            // listed.
            RuleList.Insert(at < 0 ? RuleList.Count : at + 1, copy);
            MarkDirty();
        }

        /// <summary>
        /// Moves a rule by an offset; the tab uses -1 and +1. A rule not in the list, or a move
        /// past either end, is ignored.
        /// </summary>
        internal static void MoveRule(RuleDef r, int by)
        {
            int i = RuleList.IndexOf(r);
            int j = i + by;
            if (i < 0 || j < 0 || j >= RuleList.Count) return;
            RuleList.RemoveAt(i);
            RuleList.Insert(j, r);
            MarkDirty();
        }

        internal static void SetAllEnabled(bool on)
        {
            // Null entries are skipped, and the whole batch causes a single save.
            foreach (var r in RuleList) if (r != null) r.Enabled = on;
            MarkDirty();
        }

        /// <summary>
        /// Runs the rule's steps at once, skipping triggers, conditions, chance and cooldown.
        /// Execute still records it as fired and, in a room, broadcasts the plan.
        /// </summary>
        internal static void TestRule(RuleDef r)
        {
            if (r == null) return;
            if (!Game.InGame) { Commands.Last = "Rule test: load into a level first."; return; }
            // Test aims the rule's target at yourself, exactly as a real event would.
            Commands.Last = "Rule test: ran \"" + r.Name + "\" on you.";
            Execute(r, ActorOf(Game.LocalAvatar));
        }

        // ---------------------------- names ----------------------------

        internal static readonly string[] TriggerNames =
        {
            "Player Shoots A Gun", "Player Takes Damage", "Player Heals", "Enemy Spawns", "Enemy Dies",
            "Round Starts", "Player Dies", "Player Is Revived", "Player Grabs An Object", "Enemy Attacks A Player",
            "All Enemies Dead", "Round Ends / Level Completed", "Extraction Completed", "Modded Item Spawns", "Player Lands",
            "Player Trips / Tumbles", "Player Grabs An Enemy", "Valuable Is Grabbed", "Enemy Gets Stunned", "Player Health Below 25%",
            "Player Jumps", "Player Releases An Object", "Player Crouch-Slides", "Enemy Starts Chasing", "Enemy Despawns",
            "Valuable Destroyed", "Valuable Delivered To Extraction", "Menu Opened", "Player Picks Up Specific Item", "Every X Seconds (timer)",
            "Haul Goal Reached", "Player Joins", "Player Leaves"
        };

        /// <summary>
        /// Each index is the action code stored in steps and switched on in RunAction; index 24 is
        /// Removed and has no case. Saved rules store these numbers, so the order has to stay put
        /// for them to keep their actions.
        /// </summary>
        internal static readonly string[] ActionNames =
        {
            "Heal Triggering Player +30", "Heal All Players +15", "Explode Triggering Player", "Launch All Players Into The Air",
            "Speed Boost Everyone (10s)", "Freeze All Enemy AI (10s)", "Give Everyone Max Health", "Launch Triggering Player",
            "Freeze Triggering Player (10s)", "Blind All Enemies (10s)", "Aggro All Enemies To Triggering Player", "Kill All Enemies",
            "Toggle God Mode Everyone", "Make Valuables Orbit", "Spawn Valuable At Triggering Player", "Reveal The Map",
            "Unlock All Extraction Points", "Rocket Launch Triggering Player", "Launch Triggering Player At Nearest Enemy",
            "Launch All Valuables At Triggering Player", "Spin Triggering Player Like A Top", "Anti-Gravity On Triggering Player (10s)",
            "Drop Everything Everyone Is Holding", "Invisible Triggering Player (10s)", Removed, "Confetti Burst At Triggering Player",
            "Set All Valuables To $1", "Give Triggering Player A Random Item", "Spawn Random Enemy Behind Triggering Player",
            "Force Everyone To Tumble", "Spawn Random Enemy On Triggering Player", "Camera Shake On Triggering Player (5s)",
            "Camera Spin On Triggering Player (4s)", "Slow Zoom On Triggering Player (6s)", "Look Drift On Triggering Player (10s)",
            "Invert Controls On Triggering Player (10s)", "Flashlight Flicker On Triggering Player (10s)",
            "Flashlight Blackout On Triggering Player (10s)", "Chipmunk Voice On Triggering Player (10s)",
            "Demon Voice On Triggering Player (10s)", "Heartbeat Sound On Triggering Player (10s)", "Kick Triggering Player (HOST)",
            "Stun All Enemies (5s)", "Scare Sound For Everyone", "Heal Triggering Player To Full", "Hurt Triggering Player -25",
            "Speed Boost Triggering Player (10s)"
        };

        /// <summary>
        /// Each index is the condition Kind that CheckCondition handles. The picker shows these
        /// names, while ConditionShort supplies the sentence used by Describe.
        /// </summary>
        internal static readonly string[] ConditionNames =
        {
            "Triggering player health is below (%)", "Triggering player health is above (%)", "Triggering player is me",
            "Triggering player is not me", "I am the host / solo", "Enemies alive: at least", "Enemies alive: at most",
            "Players alive: at least", "Playing in a multiplayer room", "Triggering player is the host", "I am NOT the host"
        };

        /// <summary>
        /// Same order as ConditionNames; {0} receives the value cast to int.
        /// </summary>
        private static readonly string[] ConditionShort =
        {
            "their health is below {0}%", "their health is above {0}%", "it is me", "it is not me", "I am the host",
            "at least {0} enemies are alive", "at most {0} enemies are alive", "at least {0} players are alive",
            "this is a multiplayer room", "they are the host", "I am not the host"
        };

        // ---------------------------- templates ----------------------------

        internal static readonly string[] TemplateNames = { "Medic", "Lucky grab", "Team heal on kill", "No guns allowed", "Timed team heal", "Welcome new players" };

        /// <summary>
        /// Looks up a trigger by display name for the templates. An unknown name falls back to 0
        /// (Player Shoots A Gun), so template names must match TriggerNames exactly.
        /// </summary>
        private static int TriggerId(string name)
        {
            int i = Array.IndexOf(TriggerNames, name);
            return i < 0 ? 0 : i;
        }

        /// <summary>
        /// Same lookup for actions; a miss falls back to 0 (Heal Triggering Player +30).
        /// </summary>
        private static int ActionId(string name)
        {
            int i = Array.IndexOf(ActionNames, name);
            return i < 0 ? 0 : i;
        }

        /// <summary>
        /// Builds a rule from TemplateNames by index, after clearing the starting step NewRule
        /// adds. Index 2 (Team heal on kill) and any other unmatched index take the default branch.
        /// </summary>
        internal static RuleDef FromTemplate(int index)
        {
            var r = NewRule();
            r.Steps.Clear();
            switch (index)
            {
                case 0: // Medic
                    r.Name = "Medic";
                    r.Trigger = TriggerId("Player Takes Damage");
                    r.Conditions.Add(new RuleCondition { Kind = 0, Value = 30f });
                    r.Steps.Add(new RuleStep { Action = ActionId("Heal Triggering Player +30"), Delay = 0f });
                    r.Cooldown = 3f;
                    break;
                case 1: // Lucky grab
                    r.Name = "Lucky grab";
                    r.Trigger = TriggerId("Valuable Is Grabbed");
                    r.Chance = 20;
                    r.Steps.Add(new RuleStep { Action = ActionId("Confetti Burst At Triggering Player"), Delay = 0f });
                    r.Steps.Add(new RuleStep { Action = ActionId("Rocket Launch Triggering Player"), Delay = 1f });
                    r.Cooldown = 5f;
                    break;
                case 3: // No guns allowed
                    r.Name = "No guns allowed";
                    r.Trigger = TriggerId("Player Picks Up Specific Item");
                    r.ItemName = "gun";
                    // Kind 3 is "Triggering player is not me", so the client running the rule
                    // never aims the kick at its own player.
                    r.Conditions.Add(new RuleCondition { Kind = 3, Value = 0f });
                    r.Steps.Add(new RuleStep { Action = ActionId("Kick Triggering Player (HOST)"), Delay = 0f });
                    r.Cooldown = 1f;
                    break;
                case 4: // Timed team heal
                    r.Name = "Timed team heal";
                    r.Trigger = TriggerId("Every X Seconds (timer)");
                    r.TimerSeconds = 60f;
                    r.Steps.Add(new RuleStep { Action = ActionId("Heal All Players +15"), Delay = 0f });
                    r.Cooldown = 0f;
                    break;
                case 5: // Welcome new players
                    r.Name = "Welcome new players";
                    r.Trigger = TriggerId("Player Joins");
                    r.Steps.Add(new RuleStep { Action = ActionId("Confetti Burst At Triggering Player"), Delay = 3f });
                    r.Cooldown = 0f;
                    break;
                default: // Team heal on kill
                    r.Name = "Team heal on kill";
                    r.Trigger = TriggerId("Enemy Dies");
                    r.Steps.Add(new RuleStep { Action = ActionId("Heal All Players +15"), Delay = 0f });
                    r.Cooldown = 0.5f;
                    break;
            }
            return r;
        }

        // ---------------------------- description ----------------------------

        private static string Safe(string[] arr, int i) { return i < 0 || i >= arr.Length ? "?" : arr[i]; }

        /// <summary>
        /// Unknown kinds show "?". A value of 30.7 prints as 30 because it is cast to int.
        /// </summary>
        internal static string DescribeCondition(RuleCondition c)
        {
            int k = c.Kind;
            if (k < 0 || k >= ConditionShort.Length) return "?";
            return string.Format(ConditionShort[k], (int)c.Value);
        }

        /// <summary>
        /// Builds the one-line summary shown under each rule and in the debug log.
        /// </summary>
        internal static string Describe(RuleDef r)
        {
            var sb = new StringBuilder();
            sb.Append("IF ").Append(Safe(TriggerNames, r.Trigger));
            foreach (int o in r.OrTriggers) sb.Append("  OR ").Append(Safe(TriggerNames, o));
            // The item filter and timer interval appear only when one of the rule's triggers uses
            // them.
            if (Listens(r, 28)) sb.Append(" (item: ").Append(r.ItemName).Append(")");
            if (Listens(r, 29)) sb.Append(" (every ").Append(r.TimerSeconds.ToString("0")).Append("s)");
            foreach (var c in r.Conditions) sb.Append("  AND ").Append(DescribeCondition(c));
            for (int i = 0; i < r.Steps.Count; i++)
            {
                var st = r.Steps[i];
                sb.Append("  THEN ");
                // Delays below 0.05 s are left out because the "0.0" format would print them as
                // 0.0.
                if (st.Delay > 0.049f) sb.Append("(after ").Append(st.Delay.ToString("0.0")).Append("s) ");
                sb.Append(Safe(ActionNames, st.Action));
            }
            // Chance is shown only when it is below 100%.
            if (r.Chance < 100) sb.Append("   [").Append(r.Chance).Append("% chance]");
            return sb.ToString();
        }

        // ---------------------------- matching, firing, multiplayer ----------------------------

        private static bool TryHealthPct(PlayerAvatar av, out float pct)
        {
            // Percent of max health: 24 of 80 gives 30. Returns false when the avatar, its health
            // component or the int fields are missing, or when max is 0.
            pct = 0f;
            if (av == null || av.playerHealth == null) return false;
            var cur = Game.Get(av.playerHealth, "health");
            var mx = Game.Get(av.playerHealth, "maxHealth");
            if (cur is int c && mx is int m && m > 0) { pct = 100f * c / m; return true; }
            return false;
        }

        private static int CountEnemiesAlive()
        {
            // Counts the same way as AllEnemiesDead but returns the number, and 0 when there is no
            // spawn list.
            var dir = Game.EnemyDir;
            if (dir == null || dir.enemiesSpawned == null) return 0;
            int alive = 0;
            foreach (var pe in dir.enemiesSpawned)
            {
                if (pe == null) continue;
                var sp = Game.Get(pe, "Spawned");
                if (sp is bool b && !b) continue;
                var en = Game.Get(pe, "Enemy");
                var hp = Game.Get(en, "Health") as EnemyHealth;
                if (hp == null) continue;
                var cur = Game.Get(hp, "healthCurrent");
                if (cur is int ci && ci > 0) alive++;
                else if (cur is float cf && cf > 0f) alive++;
            }
            return alive;
        }

        private static int CountPlayersAlive()
        {
            // A player counts as alive unless deadSet reads as true; an unreadable field counts as
            // alive.
            int alive = 0;
            foreach (var p in Game.Players)
            {
                if (p == null) continue;
                var dead = Game.Get(p, "deadSet");
                if (!(dead is bool b && b)) alive++;
            }
            return alive;
        }

        private static bool CheckCondition(RuleCondition c, PlayerAvatar cause)
        {
            // Each kind is checked against the triggering player. Unknown kinds and any exception
            // count as passing.
            try
            {
                switch (c.Kind)
                {
                    case 0: return TryHealthPct(cause, out var p) && p < c.Value;
                    case 1: return TryHealthPct(cause, out var p2) && p2 > c.Value;
                    case 2: return cause != null && cause == Game.LocalAvatar;
                    // A null cause counts as "not me".
                    case 3: return cause == null || cause != Game.LocalAvatar;
                    case 4: return Game.IsHost;
                    // Count thresholds use the value cast to int, so 2.9 acts as 2.
                    case 5: return CountEnemiesAlive() >= (int)c.Value;
                    case 6: return CountEnemiesAlive() <= (int)c.Value;
                    case 7: return CountPlayersAlive() >= (int)c.Value;
                    case 8: return Game.InRoom;
                    case 9: return cause != null && cause.photonView != null && cause.photonView.Owner != null && cause.photonView.Owner.IsMasterClient;
                    case 10: return !Game.IsHost;
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// True when the main trigger or any OR trigger equals the index.
        /// </summary>
        internal static bool Listens(RuleDef r, int trigger) => r.Trigger == trigger || r.OrTriggers.Contains(trigger);

        /// <summary>
        /// AND logic: the first failing condition stops the check, and a rule with no conditions
        /// passes.
        /// </summary>
        private static bool ConditionsPass(RuleDef r, PlayerAvatar cause)
        {
            for (int i = 0; i < r.Conditions.Count; i++)
                if (!CheckCondition(r.Conditions[i], cause)) return false;
            return true;
        }

        /// <summary>Called from gameplay event hooks. cause = who the event happened to.</summary>
        internal static void Fire(int triggerIndex, PlayerAvatar cause, PhysGrabObject item = null)
        {
            // Nothing fires when the engine is off, there are no rules, a received plan is still
            // running or the player is not in a level.
            if (!Enabled || RuleList.Count == 0) return;
            if (Time.unscaledTime < suppressUntil) return;
            if (!Game.InGame) return;
            float now = Time.unscaledTime;
            // Every enabled matching rule runs, in list order, each with its own checks.
            for (int i = 0; i < RuleList.Count; i++)
            {
                var r = RuleList[i];
                if (r == null || !r.Enabled) continue;
                if (!(r.Trigger == triggerIndex || r.OrTriggers.Contains(triggerIndex))) continue;
                // Rules that listen to index 29 are left to TickWorldTriggers, which calls TryRun
                // directly.
                if (triggerIndex == 29) continue;   // timer rules are fired by TickWorldTriggers
                TryRun(r, triggerIndex, cause, item, now);
            }
        }

        /// <summary>
        /// Gate order: still in a level, not inside the previous plan's run, cooldown elapsed, item
        /// filter (Player Picks Up Specific Item only), conditions, then the chance roll. With
        /// Chance 20, the roll passes when Random.Range(0,100) returns 0 to 19.
        /// </summary>
        private static void TryRun(RuleDef r, int triggerIndex, PlayerAvatar cause, PhysGrabObject item, float now)
        {
            if (!Game.InGame) return;
            // IgnoreUntil, set by Execute, blocks the rule until its plan has finished plus 0.75
            // s, whatever the cooldown.
            if (now < r.IgnoreUntil) return;
            if (now - r.LastFired < r.Cooldown) return;
            if (triggerIndex == 28 && !ItemMatches(item, r.ItemName)) return;
            if (!ConditionsPass(r, cause)) return;
            if (r.Chance < 100 && UnityEngine.Random.Range(0, 100) >= r.Chance) return;
            Execute(r, ActorOf(cause));
        }

        /// <summary>Runs the rule's steps, each one its delay after the step above it, and sends
        /// the same plan to the other players.</summary>
        private static void Execute(RuleDef r, int targetActor)
        {
            // Steps are capped at MaxSteps, and delays add up: delays 0, 1 and 2 give offsets 0, 1
            // and 3, so the last step runs 3 s after firing. Negative delays count as 0.
            if (r.Steps.Count == 0) return;
            float now = Time.unscaledTime;
            int n = Math.Min(r.Steps.Count, MaxSteps);
            var codes = new int[n];
            var offsets = new float[n];
            float offset = 0f;
            for (int i = 0; i < n; i++)
            {
                var s = r.Steps[i];
                offset += Mathf.Max(0f, s.Delay);
                codes[i] = s.Action;
                offsets[i] = offset;
            }
            r.LastFired = now;
            r.Fired++;
            // With offsets ending at 3, the rule ignores its triggers until 3.75 s from now.
            r.IgnoreUntil = now + offset + 0.75f;
            if (DebugLog) Log("RULE \"" + r.Name + "\" fired: " + Describe(r) + " (target actor " + targetActor + ")");
            RunPlan(codes, offsets, targetActor);
            // Offline the plan stays local. In a room, peers get the same codes, offsets and
            // target.
            if (!Game.InRoom) return;
            Broadcast(codes, offsets, targetActor);
        }

        /// <summary>
        /// Offsets of 0.001 s or less run at once. Later steps are queued with an absolute due
        /// time, or dropped with a log line when MaxScheduled entries are already pending.
        /// </summary>
        private static void RunPlan(int[] codes, float[] offsets, int targetActor)
        {
            float now = Time.unscaledTime;
            for (int i = 0; i < codes.Length; i++)
            {
                if (offsets[i] <= 0.001f) RunAction(codes[i], targetActor);
                else if (scheduled.Count < MaxScheduled)
                    scheduled.Add(new Scheduled { At = now + offsets[i], Code = codes[i], Target = targetActor });
                else Log("schedule full (" + MaxScheduled + ") - dropped a delayed step");
            }
        }

        /// <summary>
        /// Upper limit on delayed steps pending across all plans.
        /// </summary>
        private const int MaxScheduled = 256;
        /// <summary>
        /// 16 steps of at most 60 s each, as Sanitize allows, total 960 s. OnEvent clamps received
        /// offsets to this.
        /// </summary>
        private const float MaxPlanSeconds = 960f;

        /// <summary>
        /// Sends to the other players only, since this client has already run the plan. Offsets
        /// travel as whole tenths, so 2.34 s is sent as 23 and arrives as 2.3 s.
        /// </summary>
        private static void Broadcast(int[] codes, float[] offsets, int targetActor)
        {
            try
            {
                int n = codes.Length;
                // Layout: count, then per step its action code and its offset (tenths of a second), then target.
                var data = new object[n * 2 + 2];
                data[0] = n;
                for (int i = 0; i < n; i++)
                {
                    data[1 + i * 2] = codes[i];
                    data[2 + i * 2] = Mathf.RoundToInt(offsets[i] * 10f);
                }
                data[n * 2 + 1] = targetActor;
                var o = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
                PhotonNetwork.RaiseEvent(EventCode, data, o, SendOptions.SendReliable);
            }
            catch (Exception e) { Plugin.LogWarn("Rules broadcast failed: " + e.Message); }
        }

        /// <summary>
        /// Runs a plan sent by another client, after checking its shape, without any rule,
        /// condition or chance checks.
        /// </summary>
        private static void OnEvent(EventData ev)
        {
            // Other event codes are ignored, as are plans that arrive while the engine is off or
            // outside a level.
            if (ev == null || ev.Code != EventCode) return;
            if (!Enabled || !Game.InGame) return;
            object[] data = ev.CustomData as object[];
            // The smallest valid payload is one step: count, code, offset and target, four
            // elements.
            if (data == null || data.Length < 4) return;
            try
            {
                int count = Convert.ToInt32(data[0]);
                // Count must be 1 to MaxSteps and the length exactly count*2+2; otherwise the
                // whole event is ignored.
                if (count < 1 || count > MaxSteps || data.Length != count * 2 + 2) return;
                var codes = new int[count];
                var offsets = new float[count];
                float longest = 0f;
                for (int i = 0; i < count; i++)
                {
                    codes[i] = Convert.ToInt32(data[1 + i * 2]);
                    // A single out-of-range action code rejects the whole plan.
                    if (codes[i] < 0 || codes[i] >= ActionNames.Length) return;
                    if (codes[i] == KickAction) codes[i] = -1;   // kick is host-only: never run it from a peer event
                    // Offsets are clamped to 0..9600 tenths, which is at most 960 s.
                    int o = Mathf.Clamp(Convert.ToInt32(data[2 + i * 2]), 0, Mathf.RoundToInt(MaxPlanSeconds * 10f));
                    offsets[i] = o / 10f;
                    if (offsets[i] > longest) longest = offsets[i];
                }
                // The last element is the target actor, which IsLocalTarget checks on this client
                // just as it does for locally fired plans.
                int target = Convert.ToInt32(data[count * 2 + 1]);
                // local rules must not retrigger off this plan within the plan length
                suppressUntil = Mathf.Max(suppressUntil, Time.unscaledTime + longest + 1.5f);
                // With a longest offset of 3 s, the suppression set just above lasts 4.5 s; Max
                // keeps an earlier, longer window intact.
                RunPlan(codes, offsets, target);
            }
            catch { }
        }

        // ---------------------------- persistence ----------------------------

        private static string SavePath
        {
            // Rules live next to BepInEx's config files. If the config path cannot be resolved, a
            // bare file name relative to the working directory is used.
            get { try { return Path.Combine(Paths.ConfigPath, "RepoMenuRules.json"); } catch { return "RepoMenuRules.json"; } }
        }

        /// <summary>
        /// Normalizes a deserialized rule: fills in missing names and lists, clamps every index and
        /// number to a valid range, trims lists to the caps and resets runtime state.
        /// </summary>
        private static void Sanitize(RuleDef r)
        {
            if (string.IsNullOrEmpty(r.Name)) r.Name = "Rule";
            if (r.ItemName == null) r.ItemName = "";
            r.Trigger = Mathf.Clamp(r.Trigger, 0, TriggerNames.Length - 1);
            r.Cooldown = Mathf.Clamp(r.Cooldown, 0f, 60f);
            r.Chance = Mathf.Clamp(r.Chance, 1, 100);
            // An interval of 0 or less becomes 30 s before being clamped to 1..3600.
            r.TimerSeconds = Mathf.Clamp(r.TimerSeconds <= 0f ? 30f : r.TimerSeconds, 1f, 3600f);
            r.NextTimer = 0f;
            if (r.OrTriggers == null) r.OrTriggers = new List<int>();
            if (r.OrTriggers.Count > MaxOrTriggers) r.OrTriggers.RemoveRange(MaxOrTriggers, r.OrTriggers.Count - MaxOrTriggers);
            for (int i = 0; i < r.OrTriggers.Count; i++) r.OrTriggers[i] = Mathf.Clamp(r.OrTriggers[i], 0, TriggerNames.Length - 1);
            if (r.Conditions == null) r.Conditions = new List<RuleCondition>();
            if (r.Steps == null) r.Steps = new List<RuleStep>();
            r.Conditions.RemoveAll(c => c == null);
            r.Steps.RemoveAll(s => s == null);
            if (r.Conditions.Count > MaxConditions) r.Conditions.RemoveRange(MaxConditions, r.Conditions.Count - MaxConditions);
            if (r.Steps.Count > MaxSteps) r.Steps.RemoveRange(MaxSteps, r.Steps.Count - MaxSteps);
            foreach (var c in r.Conditions)
            {
                c.Kind = Mathf.Clamp(c.Kind, 0, ConditionNames.Length - 1);
                c.Value = Mathf.Clamp(c.Value, 0f, 100f);
            }
            for (int i = 0; i < r.Steps.Count; i++)
            {
                var s = r.Steps[i];
                // Steps saved with the And flag run together with the step above them, so their
                // delay becomes 0 and the flag is cleared.
                if (s.And && i > 0) s.Delay = 0f;
                s.And = false;
                s.Action = Mathf.Clamp(s.Action, 0, ActionNames.Length - 1);
                s.Delay = Mathf.Clamp(s.Delay, 0f, 60f);
            }
            // A rule always keeps at least one step.
            if (r.Steps.Count == 0) r.Steps.Add(new RuleStep { Action = 0, Delay = 0f });
            // A fresh Uid keeps loaded and imported rules from sharing one with rules made this
            // session.
            r.Uid = nextUid++;
            r.Expanded = false;
            // LastFired at -9999 makes the first cooldown check pass.
            r.LastFired = -9999f;
            r.IgnoreUntil = 0f;
            r.Fired = 0;
        }

        /// <summary>
        /// Replaces the list only when the file parses into a non-null Rules list. A missing file,
        /// or JSON that fails to parse, leaves the current rules as they are.
        /// </summary>
        internal static void LoadRules()
        {
            try
            {
                string path = SavePath;
                if (!File.Exists(path)) return;
                // Newtonsoft builds RuleFile and the nested RuleDef objects; Sanitize then brings
                // anything out of range back into range.
                RuleFile f = JsonConvert.DeserializeObject<RuleFile>(File.ReadAllText(path));
                if (f == null || f.Rules == null) return;
                // The engine switch comes from the file along with the rules.
                Enabled = f.Enabled;
                RuleList.Clear();
                foreach (var r in f.Rules)
                {
                    if (r == null) continue;
                    Sanitize(r);
                    RuleList.Add(r);
                }
                Plugin.LogInfo("Rules: loaded " + RuleList.Count + " rule(s).");
            }
            catch (Exception e) { Plugin.LogWarn("Rules load failed: " + e.Message); }
        }

        /// <summary>
        /// Marks a clipboard string as a share code. The rest of the string is Base64 of the rule's
        /// JSON in UTF-8.
        /// </summary>
        private const string SharePrefix = "REPOMENU1:";

        internal static void CopyShareCode(RuleDef r)
        {
            if (r == null) return;
            try
            {
                // The whole RuleDef is serialized, runtime counters included; Sanitize resets them
                // on import.
                string json = JsonConvert.SerializeObject(r);
                GUIUtility.systemCopyBuffer = SharePrefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
                Commands.Last = "Share code for rule \"" + r.Name + "\" copied - paste it to a friend.";
            }
            catch (Exception e) { Commands.Last = "Copying the rule code failed: " + e.Message; }
        }

        internal static void ImportFromClipboard()
        {
            try
            {
                // Surrounding whitespace is trimmed, and a string without the exact prefix is
                // rejected before any decoding.
                string cb = GUIUtility.systemCopyBuffer ?? "";
                cb = cb.Trim();
                if (!cb.StartsWith(SharePrefix)) { Commands.Last = "Clipboard has no RepoMenu rule code."; return; }
                string b64 = cb.Substring(SharePrefix.Length);
                string json = Encoding.UTF8.GetString(Convert.FromBase64String(b64));
                RuleDef r = JsonConvert.DeserializeObject<RuleDef>(json);
                if (r == null) { Commands.Last = "That rule code is broken."; return; }
                // Imported rules go through the same clamping as loaded ones, then open expanded.
                Sanitize(r);
                r.Expanded = true;
                AddRule(r);
                Commands.Last = "Imported rule \"" + r.Name + "\".";
            }
            catch { Commands.Last = "That rule code is broken."; }
        }

        /// <summary>
        /// Writes the engine switch and the live RuleList as indented JSON, overwriting the file.
        /// The dirty flag is cleared first, and a failed write is only logged.
        /// </summary>
        internal static void SaveNow()
        {
            dirty = false;
            try
            {
                var f = new RuleFile { Enabled = Enabled, Rules = RuleList };
                File.WriteAllText(SavePath, JsonConvert.SerializeObject(f, Formatting.Indented));
            }
            catch (Exception e) { Plugin.LogWarn("Rules save failed: " + e.Message); }
        }

        /// <summary>
        /// Top-level shape of the save file.
        /// </summary>
        [Serializable]
        private class RuleFile
        {
            public int Version = 2;
            public bool Enabled = true;
            public List<RuleDef> Rules = new List<RuleDef>();
        }

        // ---------------------------- menu tab ----------------------------

        private static string openPicker;
        /// <summary>
        /// Scroll position, typed filter and applied filter belong to the single open picker, and
        /// are reset whenever a picker opens or closes.
        /// </summary>
        private static Vector2 pickerScroll;
        private static string pickerFilter = "";
        private static string pickerFilterApplied = "";
        /// <summary>
        /// Uid of the rule whose delete button reads "Sure?"; 0 means none.
        /// </summary>
        private static int confirmDeleteUid;

        /// <summary>
        /// Width of the IF/OR/AND/THEN label column; RowHeight sets the height of those labels.
        /// </summary>
        private const float TagWidth = 60f;
        private const float RowHeight = 32f;

        /// <summary>
        /// Dropdown drawn inline with IMGUI. Only one picker is open at a time, found by its id.
        /// Options equal to Removed are never listed, and searchable pickers filter by
        /// case-insensitive substring.
        /// </summary>
        private static void Picker(string id, int current, string[] options, bool searchable, Action<int> onPick)
        {
            UnityEngine.GUILayout.BeginVertical();
            bool open = openPicker == id;
            // Changes are deferred so no list is rebuilt while its own click is being handled.
            if (GUILayout.Button((current >= 0 && current < options.Length ? options[current] : "?") + (open ? "   [^]" : "   [v]"), Theme.ButtonLeft, UnityEngine.GUILayout.ExpandWidth(true)))
            {
                // Clicking the open picker's button closes it, and clicking another opens that one
                // instead. Either way the filter and scroll reset.
                Defer(() => { openPicker = openPicker == id ? null : id; pickerFilter = ""; pickerFilterApplied = ""; pickerScroll = Vector2.zero; });
            }
            if (open)
            {
                UnityEngine.GUILayout.BeginVertical(Theme.Card);
                if (searchable)
                {
                    pickerFilter = UnityEngine.GUILayout.TextField(pickerFilter, 40);
                    // Typed text is applied on the next tick, so this frame's layout and repaint
                    // passes see the same list of buttons.
                    if (pickerFilter != pickerFilterApplied)
                    {
                        string typed = pickerFilter;
                        Defer(() => { pickerFilterApplied = typed; pickerScroll = Vector2.zero; });
                    }
                }
                string filter = pickerFilterApplied.Trim().ToLowerInvariant();
                int shown = 0;
                for (int i = 0; i < options.Length; i++)
                    if (options[i] != Removed && (filter.Length == 0 || options[i].ToLowerInvariant().Contains(filter))) shown++;
                if (shown == 0) UnityEngine.GUILayout.Label("No matches.", Theme.Small);
                else
                {
                    // The list height fits the matches up to 240: three matches give 3*36+6 = 114.
                    float listH = Mathf.Min(240f, shown * 36f + 6f);
                    pickerScroll = UnityEngine.GUILayout.BeginScrollView(pickerScroll, UnityEngine.GUILayout.Height(listH));
                    for (int i = 0; i < options.Length; i++)
                    {
                        if (options[i] == Removed) continue;
                        if (filter.Length > 0 && !options[i].ToLowerInvariant().Contains(filter)) continue;
                        if (GUILayout.Button(options[i], i == current ? Theme.ButtonLeftActive : Theme.ButtonLeft))
                        {
                            int pick = i;
                            // Picking stores the index through the caller's callback, closes the
                            // picker and schedules a save.
                            Defer(() => { onPick(pick); openPicker = null; MarkDirty(); });
                        }
                    }
                    UnityEngine.GUILayout.EndScrollView();
                }
                UnityEngine.GUILayout.EndVertical();
            }
            UnityEngine.GUILayout.EndVertical();
        }

        /// <summary>
        /// Top of the rules tab: engine switches, rule and template buttons, then one card per
        /// rule. Every button that changes the list goes through Defer.
        /// </summary>
        internal static void DrawTab()
        {
            Tabs.Section("Rule Builder");
            UnityEngine.GUILayout.Label("IF something happens, THEN do things. Rules save automatically and run on their own, and every rule that matches fires (each with its own cooldown).", Theme.Small);
            // Theme.Switch returns the new state. A different value flips Enabled and marks the
            // rules dirty.
            if (Theme.Switch(Enabled, "Rules engine ON") != Enabled) { Enabled = !Enabled; MarkDirty(); }
            // DebugLog is not saved with the rules.
            DebugLog = Theme.Switch(DebugLog, "Log rule activity to the BepInEx console");
            if (!Game.InGame) UnityEngine.GUILayout.Label("Not in a level right now - rules only fire during a run.", Theme.Small);

            Tabs.Section("Your rules (" + RuleList.Count + ")");
            UnityEngine.GUILayout.BeginHorizontal();
            if (GUILayout.Button("+ New rule", UnityEngine.GUILayout.Height(36f))) Defer(() => AddRule(NewRule()));
            if (GUILayout.Button("Import from clipboard", UnityEngine.GUILayout.Height(36f))) Defer(ImportFromClipboard);
            UnityEngine.GUILayout.EndHorizontal();

            if (RuleList.Count > 0)
            {
                UnityEngine.GUILayout.BeginHorizontal();
                if (GUILayout.Button("Turn all ON")) Defer(() => SetAllEnabled(true));
                if (GUILayout.Button("Turn all OFF")) Defer(() => SetAllEnabled(false));
                if (GUILayout.Button("Close all"))
                    Defer(() =>
                    {
                        foreach (var r in RuleList) r.Expanded = false;
                        openPicker = null;
                    });
                UnityEngine.GUILayout.EndHorizontal();
            }

            // Status text from Commands.Last appears here only when it mentions "rule".
            if (!string.IsNullOrEmpty(Commands.Last) && Commands.Last.IndexOf("rule", StringComparison.OrdinalIgnoreCase) >= 0)
                UnityEngine.GUILayout.Label(Commands.Last, Theme.Small);

            UnityEngine.GUILayout.BeginHorizontal();
            UnityEngine.GUILayout.Label("Templates:", Theme.SmallMid, UnityEngine.GUILayout.Width(86f), UnityEngine.GUILayout.Height(RowHeight));
            for (int i = 0; i < TemplateNames.Length; i++)
            {
                int ti = i;
                // ti is a copy made per loop pass, so each button adds its own template.
                if (GUILayout.Button(TemplateNames[i])) Defer(() => AddRule(FromTemplate(ti)));
            }
            UnityEngine.GUILayout.EndHorizontal();

            if (RuleList.Count == 0)
                UnityEngine.GUILayout.Label("No rules yet. Press \"+ New rule\" or pick a template.", Theme.Small);

            for (int i = 0; i < RuleList.Count; i++) DrawRule(RuleList[i]);

            UnityEngine.GUILayout.Space(6f);
            UnityEngine.GUILayout.Label("OR: any one of those events starts the rule. AND: every one of those checks must also be true. THEN waits the chosen time after the step above it (0 = same moment). Actions that say \"Triggering Player\" hit whoever caused the IF (the local player for world events). All players need the same RepoMenu version for rules to sync.", Theme.Small);
        }

        /// <summary>
        /// Draws one rule card. GUI.changed is cleared first and restored afterwards, so only edits
        /// inside this card mark the rules dirty, while the caller still sees any change.
        /// </summary>
        private static void DrawRule(RuleDef r)
        {
            if (r == null) return;
            bool wasChanged = GUI.changed;
            GUI.changed = false;

            UnityEngine.GUILayout.BeginVertical(Theme.Card);
            UnityEngine.GUILayout.BeginHorizontal();
            r.Enabled = Theme.Switch(r.Enabled, "", 64f);
            UnityEngine.GUILayout.BeginVertical();
            UnityEngine.GUILayout.Space(3f);
            UnityEngine.GUILayout.BeginHorizontal();
            // The name is capped at 32 characters. Edits set GUI.changed, which the check at the
            // end turns into a save.
            r.Name = UnityEngine.GUILayout.TextField(r.Name ?? "", 32, UnityEngine.GUILayout.ExpandWidth(true));
            if (GUILayout.Button("Test", UnityEngine.GUILayout.Width(58f))) Defer(() => TestRule(r));
            if (GUILayout.Button("Copy", UnityEngine.GUILayout.Width(58f))) Defer(() => DuplicateRule(r));
            if (GUILayout.Button("Share", UnityEngine.GUILayout.Width(62f))) Defer(() => CopyShareCode(r));
            // Delete takes two clicks: the first arms it for this Uid and the second deletes.
            // Arming another rule moves the confirmation there.
            if (GUILayout.Button(confirmDeleteUid == r.Uid ? "Sure?" : "Del", UnityEngine.GUILayout.Width(58f)))
                Defer(() =>
                {
                    if (confirmDeleteUid == r.Uid) { confirmDeleteUid = 0; DeleteRule(r); return; }
                    confirmDeleteUid = r.Uid;
                });
            if (GUILayout.Button(r.Expanded ? "Close" : "Edit", UnityEngine.GUILayout.Width(64f))) Defer(() => r.Expanded = !r.Expanded);
            UnityEngine.GUILayout.EndHorizontal();
            UnityEngine.GUILayout.EndVertical();
            UnityEngine.GUILayout.EndHorizontal();

            UnityEngine.GUILayout.Label(Describe(r), Theme.Small);
            string status = r.Enabled ? "ON" : "OFF";
            status = status + "   -   fired " + r.Fired + "x";
            // Seconds since the last firing, rounded to whole seconds.
            if (r.Fired > 0) status = status + ", last " + (Time.unscaledTime - r.LastFired).ToString("0") + "s ago";
            // Shows "cooling down" only while Cooldown has not passed since LastFired; IgnoreUntil
            // is not shown.
            if (r.Enabled && Time.unscaledTime < r.LastFired + r.Cooldown) status += "   (cooling down)";
            UnityEngine.GUILayout.Label(status, Theme.Small);

            if (r.Expanded) DrawRuleBody(r);
            UnityEngine.GUILayout.EndVertical();

            if (GUI.changed) MarkDirty();
            GUI.changed = wasChanged || GUI.changed;
        }

        /// <summary>
        /// Editor body for one rule: trigger pickers, item and timer settings when relevant,
        /// conditions, steps, cooldown, chance and move buttons. Each picker id combines a letter,
        /// the rule's Uid and the row index, so every dropdown is distinct.
        /// </summary>
        private static void DrawRuleBody(RuleDef r)
        {
            UnityEngine.GUILayout.Space(4f);

            UnityEngine.GUILayout.BeginHorizontal();
            UnityEngine.GUILayout.Label("IF", Theme.Tag, UnityEngine.GUILayout.Width(TagWidth), UnityEngine.GUILayout.Height(RowHeight));
            Picker("t" + r.Uid, r.Trigger, TriggerNames, true, i => r.Trigger = i);
            UnityEngine.GUILayout.EndHorizontal();

            for (int j = 0; j < r.OrTriggers.Count; j++)
            {
                // oj fixes the row index for the callbacks, which run later through Defer.
                int oj = j;
                UnityEngine.GUILayout.BeginHorizontal();
                UnityEngine.GUILayout.Label("OR", Theme.Tag, UnityEngine.GUILayout.Width(TagWidth), UnityEngine.GUILayout.Height(RowHeight));
                Picker("o" + r.Uid + "_" + j, r.OrTriggers[j], TriggerNames, true, i => r.OrTriggers[oj] = i);
                if (GUILayout.Button("x", UnityEngine.GUILayout.Width(34f)))
                    Defer(() => { r.OrTriggers.RemoveAt(oj); openPicker = null; MarkDirty(); });
                UnityEngine.GUILayout.EndHorizontal();
            }

            if (Listens(r, 28))
            {
                UnityEngine.GUILayout.BeginHorizontal();
                UnityEngine.GUILayout.Label("Item", Theme.SmallMid, UnityEngine.GUILayout.Width(TagWidth), UnityEngine.GUILayout.Height(RowHeight));
                // Item filter text, up to 40 characters; it is normalized only when matched.
                r.ItemName = UnityEngine.GUILayout.TextField(r.ItemName ?? "", 40);
                UnityEngine.GUILayout.EndHorizontal();
                UnityEngine.GUILayout.Label("Matches the item's name (for example: rubber duck).", Theme.Small);
            }

            if (Listens(r, 29))
            {
                // The slider allows 1 to 600 s, which lies within Sanitize's 1 to 3600 range.
                r.TimerSeconds = Theme.Slider("every (s)", r.TimerSeconds, 1f, 600f, "0", 1f, 90f);
                UnityEngine.GUILayout.Label("Runs every " + r.TimerSeconds.ToString("0") + " seconds during a level (the host keeps the time).", Theme.Small);
            }

            for (int j = 0; j < r.Conditions.Count; j++)
            {
                RuleCondition c = r.Conditions[j];
                string id = "c" + r.Uid + "_" + j;
                UnityEngine.GUILayout.BeginHorizontal();
                UnityEngine.GUILayout.Label("AND", Theme.Tag, UnityEngine.GUILayout.Width(TagWidth), UnityEngine.GUILayout.Height(RowHeight));
                Picker(id, c.Kind, ConditionNames, false, k =>
                {
                    // Switching between a percentage kind and a count kind resets the value, to 50
                    // for percent and 1 for counts. Switching within the same group keeps the
                    // value.
                    if (k != c.Kind && ConditionIsPercent(k) != ConditionIsPercent(c.Kind))
                        c.Value = ConditionIsPercent(k) ? 50f : 1f;
                    c.Kind = k;
                });
                if (GUILayout.Button("x", UnityEngine.GUILayout.Width(34f)))
                    Defer(() => { r.Conditions.Remove(c); openPicker = null; MarkDirty(); });
                UnityEngine.GUILayout.EndHorizontal();
                if (ConditionHasValue(c.Kind))
                {
                    bool pct = ConditionIsPercent(c.Kind);
                    // Percent kinds slide from 1 to 100, count kinds from 0 to 16.
                    c.Value = Theme.Slider("value", c.Value, pct ? 1f : 0f, pct ? 100f : 16f, "0", 1f, TagWidth);
                }
            }

            UnityEngine.GUILayout.BeginHorizontal();
            if (r.OrTriggers.Count < MaxOrTriggers && GUILayout.Button("+ OR event"))
                Defer(() => { r.OrTriggers.Add(1); MarkDirty(); });
            if (r.Conditions.Count < MaxConditions && GUILayout.Button("+ AND condition"))
                Defer(() => { r.Conditions.Add(new RuleCondition { Kind = 0, Value = 50f }); MarkDirty(); });
            UnityEngine.GUILayout.EndHorizontal();

            UnityEngine.GUILayout.Space(4f);
            for (int j = 0; j < r.Steps.Count; j++)
            {
                RuleStep s = r.Steps[j];
                string id = "a" + r.Uid + "_" + j;
                UnityEngine.GUILayout.BeginHorizontal();
                UnityEngine.GUILayout.Label("THEN", Theme.Tag, UnityEngine.GUILayout.Width(TagWidth), UnityEngine.GUILayout.Height(RowHeight));
                Picker(id, s.Action, ActionNames, true, a => s.Action = a);
                // The remove button is hidden when only one step is left, so a rule always keeps
                // at least one.
                if (r.Steps.Count > 1 && GUILayout.Button("x", UnityEngine.GUILayout.Width(34f)))
                    Defer(() => { r.Steps.Remove(s); openPicker = null; MarkDirty(); });
                UnityEngine.GUILayout.EndHorizontal();
                // Wait before this step, counted from the step above it; Execute adds these up
                // into offsets.
                s.Delay = Theme.Slider("wait (s)", s.Delay, 0f, 60f, "0.0", 0.5f, TagWidth);
            }
            // New steps default to the first action with a 1 s wait.
            if (r.Steps.Count < MaxSteps && GUILayout.Button("+ THEN action"))
                Defer(() => { r.Steps.Add(new RuleStep { Action = 0, Delay = 1f }); MarkDirty(); });

            UnityEngine.GUILayout.Space(4f);
            // The cooldown slider tops out at 30 s and chance runs from 1 to 100%, both within
            // Sanitize's ranges.
            r.Cooldown = Theme.Slider("cooldown (s)", r.Cooldown, 0f, 30f, "0.0", 0.5f, 96f);
            r.Chance = (int)Theme.Slider("chance (%)", r.Chance, 1f, 100f, "0", 1f, 96f);

            UnityEngine.GUILayout.BeginHorizontal();
            if (GUILayout.Button("Move up")) Defer(() => MoveRule(r, -1));
            if (GUILayout.Button("Move down")) Defer(() => MoveRule(r, 1));
            UnityEngine.GUILayout.EndHorizontal();
        }
    }
}
