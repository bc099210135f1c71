/*
 * Lets players build rules that pair one or more triggers with optional conditions and a timed
 * chain of actions, and runs those rules during a level. Game methods are patched with Harmony so
 * the handlers on RuleHooks can report events, and Fire filters the rules by trigger, cooldown,
 * item, conditions and chance. Execute turns a rule's step chain into running time offsets, runs
 * them locally through RunPlan and, inside a Photon room, raises an event so every other client
 * replays the same plan through OnEvent. Tick drives everything else each frame: UI changes
 * deferred by the tab, due delayed steps, the autosave once edits settle, timed effects and the
 * polled triggers. Rules persist as JSON in the BepInEx config folder and travel as a prefixed
 * Base64 share code. Sanitize clamps every loaded or imported value because array positions double
 * as saved and networked codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoMenu
{
    /// <summary>
    /// Rule Builder: "if this happens -> do this". A rule is one trigger plus a
    /// chain of actions that run one after another. Rules are saved to their own
    /// JSON file and can be shared with other RepoMenu players as a text code.
    ///
    /// Multiplayer: a rule fires on the machine that detects its trigger, and
    /// the action chain is broadcast to the others so each player does the
    /// effect locally to themselves.
    /// </summary>
    internal static class Rules
    {
        // ---------- what the builder offers ----------

        internal static readonly string[] TriggerNames = {
            "Player Shoots A Gun",
            "Player Takes Damage",
            "Player Heals",
            "Enemy Spawns",
            "Enemy Dies",
            "Round Starts",
            "Player Dies",
            "Player Is Revived",
            "Player Grabs An Object",
            "Enemy Attacks A Player",
            "All Enemies Dead",
            "Round Ends / Level Completed",
            "Extraction Completed",
            "Modded Item Spawns",
            "Player Lands",
            "Player Trips / Tumbles",
            "Player Grabs An Enemy",
            "Valuable Is Grabbed",
            "Enemy Gets Stunned",
            "Player Health Below 25%",
            "Player Jumps",
            "Player Releases An Object",
            "Player Crouch-Slides",
            "Enemy Starts Chasing",
            "Enemy Despawns",
            "Valuable Destroyed",
            "Valuable Delivered To Extraction",
            "Menu Opened",
            "Player Picks Up Specific Item",
            "Every 30 Seconds",
            "Haul Goal Reached",
        };

        /// <summary>
        /// Positions in this list are the action codes stored in saved rules, sent over the network
        /// and switched on in RunAction. An entry can only be appended, never reordered, or old
        /// files and other players' plans would run different actions. KickAction must keep
        /// pointing at the kick entry.
        /// </summary>
        internal static readonly string[] ActionNames = {
            "Heal Triggering Player +30",
            "Heal All Players +15",
            "Explode Triggering Player",
            "Launch All Players Into The Air",
            "Speed Boost Everyone (10s)",
            "Freeze All Enemy AI (10s)",
            "Give Everyone Max Health",
            "Launch Triggering Player",
            "Freeze Triggering Player (10s)",
            "Blind All Enemies (10s)",
            "Aggro All Enemies To Triggering Player",
            "Kill All Enemies",
            "Toggle God Mode Everyone",
            "Make Valuables Orbit",
            "Spawn Valuable At Triggering Player",
            "Reveal The Map",
            "Unlock All Extraction Points",
            "Rocket Launch Triggering Player",
            "Launch Triggering Player At Nearest Enemy",
            "Launch All Valuables At Triggering Player",
            "Spin Triggering Player Like A Top",
            "Anti-Gravity On Triggering Player (10s)",
            "Drop Everything Everyone Is Holding",
            "Invisible Triggering Player (10s)",
            "(Removed)",
            "Confetti Burst At Triggering Player",
            "Set All Valuables To $1",
            "Give Triggering Player A Random Item",
            "Spawn Random Enemy Behind Triggering Player",
            "Force Everyone To Tumble",
            "Spawn Random Enemy On Triggering Player",
            "Camera Shake On Triggering Player (5s)",
            "Camera Spin On Triggering Player (4s)",
            "Slow Zoom On Triggering Player (6s)",
            "Look Drift On Triggering Player (10s)",
            "Invert Controls On Triggering Player (10s)",
            "Flashlight Flicker On Triggering Player (10s)",
            "Flashlight Blackout On Triggering Player (10s)",
            "Chipmunk Voice On Triggering Player (10s)",
            "Demon Voice On Triggering Player (10s)",
            "Heartbeat Sound On Triggering Player (10s)",
            "Kick Triggering Player (HOST)",
            "Stun All Enemies (5s)",
            "Scare Sound For Everyone",
        };

        // Dropdown marker for a name from a removed build: old saved indexes keep
        // working, this entry does nothing. Never selectable from the dropdown.
        internal const string Removed = "(Removed)";

        /// <summary>
        /// A condition's Kind is an index into this list. That index picks the case in
        /// CheckCondition and the phrase in ConditionShort, so all three must stay in the same
        /// order.
        /// </summary>
        internal static readonly string[] ConditionNames = {
            "Triggering player health is below (%)",
            "Triggering player health is above (%)",
            "Triggering player is me",
            "Triggering player is not me",
            "I am the host / solo",
            "Enemies alive: at least",
            "Enemies alive: at most",
            "Players alive: at least",
            "Playing in a multiplayer room",
        };
        /// <summary>
        /// Parallel to ConditionNames and used only by DescribeCondition. It fills {0} with the
        /// condition value cut to a whole number, so a value of 30.7 reads as "their health is
        /// below 30%".
        /// </summary>
        private static readonly string[] ConditionShort = {
            "their health is below {0}%",
            "their health is above {0}%",
            "it is me",
            "it is not me",
            "I am the host",
            "at least {0} enemies are alive",
            "at most {0} enemies are alive",
            "at least {0} players are alive",
            "this is a multiplayer room",
        };

        /// <summary>
        /// Enforced by AddRule, DuplicateRule, LoadRules and ImportFromClipboard. A file holding
        /// more rules keeps only the first 24 it contains.
        /// </summary>
        internal const int MaxRules = 24;
        /// <summary>
        /// Caps the action chain everywhere: Execute runs at most this many steps, Sanitize trims
        /// longer lists, and OnEvent drops any plan that claims more.
        /// </summary>
        internal const int MaxSteps = 16;
        /// <summary>
        /// Sanitize trims longer condition lists, and the UI hides "+ AND condition" once a rule
        /// reaches this count.
        /// </summary>
        internal const int MaxConditions = 6;
        /// <summary>
        /// Extra triggers beyond the main one. Sanitize trims to this count and the UI stops
        /// offering "+ OR event".
        /// </summary>
        internal const int MaxOrTriggers = 6;

        /// <summary>
        /// List order is both the firing order inside Fire and the order written to the save file.
        /// </summary>
        internal static readonly List<RuleDef> RuleList = new List<RuleDef>();
        internal static bool Enabled = true;
        /// <summary>
        /// Session-only ids handed out by NewRule, DuplicateRule and Sanitize. They key picker ids
        /// and the delete confirmation, so each rule on screen needs a distinct one. They restart
        /// from 1 every launch.
        /// </summary>
        private static int nextUid = 1;

        // ---------- hooks ----------

        internal static float SuppressedUntil { get { return suppressUntil; } }

        // Keeps local-detected rules quiet right after a remote rule ran.
        private static float suppressUntil;

        /// <summary>
        /// Keyed by the enemy's health component. Entries are overwritten on each new hit, and
        /// nothing in this class removes them.
        /// </summary>
        private static readonly Dictionary<EnemyHealth, HitInfo> lastHit = new Dictionary<EnemyHealth, HitInfo>();

        /// <summary>Remember who last hit each enemy, so its death can be tied to a player.</summary>
        internal static void NoteEnemyHit(EnemyHealth health, PlayerAvatar player)
        {
            // A hit with no enemy is ignored. A null player is still stored, and KillerOf then
            // returns null for that enemy.
            if (health == null) return;
            lastHit[health] = new HitInfo { Player = player, Time = Time.unscaledTime };
        }

        /// <summary>
        /// Returns the last recorded hitter only if that hit is under 10 seconds old. For a hit
        /// stored at t=100, a death at t=109 returns the player, while a death at t=111 returns
        /// null.
        /// </summary>
        internal static PlayerAvatar KillerOf(EnemyHealth health)
        {
            if (health == null) return null;
            HitInfo hit;
            if (!lastHit.TryGetValue(health, out hit)) return null;
            if (Time.unscaledTime - hit.Time > 10f) return null;
            return hit.Player;
        }

        /// <summary>
        /// One record per enemy: who hit it and the unscaled time of the hit.
        /// </summary>
        private struct HitInfo
        {
            internal PlayerAvatar Player;
            internal float Time;
        }

        // Logging of what actually happened. Leave ON while testing a build,
        // turn it off in the Rule Builder tab for normal play.
        internal static bool DebugLog = true;

        /// <summary>
        /// Everything written here is prefixed with "[Rules]". Nothing is written while DebugLog is
        /// off, which the Rule Builder tab can switch.
        /// </summary>
        private static void Log(string msg)
        {
            if (DebugLog) Plugin.LogInfo("[Rules] " + msg);
        }

        /// <summary>
        /// Loads the saved rules before patching, so rules exist as soon as any hook can fire. If
        /// the Harmony instance cannot be created, no trigger that relies on a hook will ever fire.
        /// </summary>
        internal static void Init()
        {
            LoadRules();

            Harmony harmony;
            try { harmony = new Harmony("repomenu.rules"); }
            catch (Exception e)
            {
                Plugin.LogWarn("Rules hook init failed: " + e.Message);
                return;
            }

            // The counters are captured by the delegate below and only feed the summary line
            // written at the end.
            int ok = 0, failed = 0;
            Action<Type, string, string, string> hook = delegate(Type type, string method, string prefix, string postfix)
            {
                if (TryHook(harmony, type, method, prefix, postfix)) ok++; else failed++;
            };

            // Each entry names a game method and the prefix and postfix handlers to look up by
            // name on RuleHooks. A null means that side is not patched.
            hook(typeof(ItemGun), "ShootRPC", null, "ShootPost");
            hook(typeof(PlayerHealth), "Hurt", "HurtPrefix", "HurtPost");
            hook(typeof(PlayerHealth), "Heal", "HealPrefix", "HealPost");
            hook(typeof(EnemyParent), "SpawnRPC", null, "SpawnPost");
            hook(typeof(EnemyHealth), "DeathRPC", null, "DeathPost");
            hook(typeof(HurtCollider), "EnemyHurt", "EnemyHurtPrefix", null);
            hook(typeof(GameDirector), "gameStateStart", null, "RoundPost");
            hook(typeof(PlayerAvatar), "PlayerDeathRPC", null, "PlayerDeathPost");
            hook(typeof(PlayerAvatar), "ReviveRPC", null, "RevivePost");
            hook(typeof(PhysGrabObject), "GrabStarted", null, "GrabPost");
            // Both the local grab call and its RPC are patched, each with its own postfix.
            hook(typeof(PhysGrabObject), "GrabStartedRPC", null, "GrabRpcPost");
            hook(typeof(PlayerAvatar), "OutroStartRPC", null, "RoundEndPost");
            hook(typeof(RoundDirector), "ExtractionCompletedAllRPC", null, "ExtractionPost");
            hook(typeof(EnemyHealth), "DeathImpulseRPC", null, "DeathImpulsePost");
            hook(typeof(ItemManager), "AddSpawnedItem", null, "ModdedItemSpawnPost");
            hook(typeof(PlayerAvatar), "LandRPC", null, "LandPost");
            hook(typeof(PlayerAvatar), "TumbleStart", null, "TumbleStartPost");
            hook(typeof(EnemyStateStunned), "Set", "EnemyStunPrefix", null);
            hook(typeof(PlayerAvatar), "JumpRPC", null, "JumpPost");
            hook(typeof(PhysGrabObject), "GrabEnded", null, "ReleasePost");
            // Slide and SlideRPC share one postfix, so the same handler runs for either path.
            hook(typeof(PlayerAvatar), "Slide", null, "SlidePost");
            hook(typeof(PlayerAvatar), "SlideRPC", null, "SlidePost");
            // A prefix on the chase-begin state's Update. It runs every frame that state updates,
            // not once per chase.
            hook(typeof(EnemyStateChaseBegin), "Update", "ChasePrefix", null);
            hook(typeof(EnemyParent), "DespawnRPC", null, "DespawnPost");
            hook(typeof(PhysGrabObjectImpactDetector), "DestroyObjectRPC", null, "ValuableDestroyedPost");
            // A prefix, so the handler runs before this method destroys the objects at the head of
            // the haul list.
            hook(typeof(ExtractionPoint), "DestroyTheFirstPhysObjectsInHaulList", "ValuableExtractedPost", null);

            if (failed == 0)
                Plugin.LogInfo("Rules: all " + ok + " trigger hooks applied.");
            else
                Plugin.LogWarn("Rules: " + ok + " trigger hooks applied, " + failed + " FAILED (see warnings above - those triggers will not fire).");
        }

        /// <summary>
        /// Returns false without throwing, both when the method is missing and when patching fails.
        /// Init only counts the outcome, so one broken hook leaves the others working.
        /// </summary>
        private static bool TryHook(Harmony harmony, Type type, string method, string prefix, string postfix)
        {
            try
            {
                MethodInfo m = AccessTools.Method(type, method);
                // AccessTools.Method returns null when the type has no method of that name.
                if (m == null)
                {
                    Plugin.LogWarn("Rules: game method " + type.Name + "." + method + " not found (game update?).");
                    return false;
                }
                // Passing null for a side makes Harmony leave that side unpatched.
                harmony.Patch(m,
                    prefix != null ? new HarmonyMethod(typeof(RuleHooks), prefix) : null,
                    postfix != null ? new HarmonyMethod(typeof(RuleHooks), postfix) : null);
                return true;
            }
            catch (Exception e)
            {
                Plugin.LogWarn("Rules: hook " + type.Name + "." + method + " failed: " + e.Message);
                return false;
            }
        }

        // ---------- per-frame ----------

        private static bool listening;
        /// <summary>
        /// Set by FlagAllDeadCheck and consumed on the next Tick, so the enemy count is read a
        /// frame after the request rather than inside the hook.
        /// </summary>
        private static bool pendingAllDead;

        /// <summary>
        /// Order matters here. TickEngine first runs deferred UI changes and due delayed steps.
        /// Then the event listener is attached, the pending all-dead check runs, timed effects are
        /// expired or renewed, and the polled triggers are checked.
        /// </summary>
        internal static void Tick()
        {
            TickEngine();

            // Subscribe to rule events once.
            try
            {
                LoadBalancingClient client = PhotonNetwork.NetworkingClient;
                // The listening flag keeps OnEvent from being added more than once when the client
                // already exists on later frames.
                if (client != null && !listening)
                {
                    client.EventReceived += OnEvent;
                    listening = true;
                }
            }
            catch { }

            // Check the all-enemies-dead rule once per frame while it's pending.
            if (pendingAllDead)
            {
                // Cleared before the check, so one request produces at most one check, even if the
                // check throws.
                pendingAllDead = false;
                // Trigger 10 is "All Enemies Dead". The local avatar is the cause because no
                // single player caused it.
                if (AllEnemiesDead()) Fire(10, Game.LocalAvatar);
            }
            TickTimedEffects();
            TickWorldTriggers();
        }

        /// <summary>
        /// Triggers that have no game event to hook: a repeating timer and the
        /// round goal being reached. Checked by polling.
        /// Host only, so the tick fires once for the whole room.
        /// </summary>
        private static float nextTimerTrigger;
        /// <summary>
        /// Remembers last frame's haul state, so "Haul Goal Reached" fires on the rising edge only.
        /// </summary>
        private static bool haulWasReached;

        /// <summary>
        /// Leaving the level resets both the timer and the haul flag, so the next level starts a
        /// fresh 30-second wait and can fire the haul trigger again.
        /// </summary>
        private static void TickWorldTriggers()
        {
            if (!Game.InGame)
            {
                nextTimerTrigger = 0f;
                haulWasReached = false;
                return;
            }
            // Only the host polls. Clients get the effects through the broadcast plan that the
            // host's Execute sends.
            if (!Game.IsHost) return;

            float now = Time.unscaledTime;

            // A zero timer means "not armed". If the first in-level tick is at t=50, the timer
            // arms for t=80, fires at 80, then re-arms for 110.
            if (nextTimerTrigger <= 0f) nextTimerTrigger = now + 30f;
            else if (now >= nextTimerTrigger)
            {
                nextTimerTrigger = now + 30f;
                // Trigger 29 is "Every 30 Seconds".
                Fire(29, Game.LocalAvatar);
            }

            RoundDirector round = Game.Round;
            object haul = Game.Get(round, "currentHaul");
            object goal = Game.Get(round, "haulGoal");
            // Counts as reached only when both fields read back as int and the goal is positive. A
            // haul of 1000 against a goal of 1000 is reached, while a missing round or a zero goal
            // is not.
            bool reached = haul is int && goal is int && (int)goal > 0 && (int)haul >= (int)goal;
            // Fires only on the false-to-true change. With the goal at 1000, haul 900 then 1000
            // fires once, and staying at 1000 or above does not fire again until the haul falls
            // below the goal.
            if (reached && !haulWasReached) Fire(30, Game.LocalAvatar);
            haulWasReached = reached;
        }

        /// <summary>
        /// Set by action 20. The torque is applied 0.2 seconds after the tumble request, and zero
        /// means no spin is pending.
        /// </summary>
        private static float spinAt;
        /// <summary>
        /// Holds the triggering actor from action 20 until the spin is applied.
        /// </summary>
        private static int spinTarget;       // actor to spin
        private static float antiGravUntil;
        /// <summary>
        /// A value of -1 means no gravity value is saved. Any other value is the CustomGravity to
        /// restore when anti-gravity ends.
        /// </summary>
        private static float savedGravity = -1f;
        private static float invisibleUntil;
        /// <summary>
        /// Only the renderers this class itself turned off, so expiry re-enables exactly those and
        /// not ones the game had hidden.
        /// </summary>
        private static List<Renderer> hiddenRenderers;

        // Low-health detection is a threshold crossing, so it needs to remember
        // who was below and who was not - otherwise it would fire every frame
        // someone sits at 12%.
        private static readonly Dictionary<int, bool> lowHealthState = new Dictionary<int, bool>();

        /// <summary>
        /// Runs every frame. It applies a pending spin, keeps anti-gravity applied until it ends,
        /// re-shows hidden renderers when invisibility ends, and checks the low-health crossing.
        /// </summary>
        private static void TickTimedEffects()
        {
            float now = Time.unscaledTime;

            // The spin fires once, then clears. It only applies if this machine is the spin
            // target.
            if (spinAt > 0f && now >= spinAt)
            {
                spinAt = 0f;
                if (IsLocalTarget(spinTarget))
                {
                    PlayerTumble tumble = Game.Get(Game.LocalAvatar, "tumble") as PlayerTumble;
                    if (tumble != null) Game.Call(tumble, "TumbleTorque", new Vector3(0f, 900f, 0f));
                }
            }

            PlayerController pc = Game.Controller;
            // While active, gravity is forced to zero every frame so other code cannot restore it
            // early. The first frame past the end, or one with no controller, restores the saved
            // value and clears the effect.
            if (antiGravUntil > 0f)
            {
                if (now < antiGravUntil && pc != null)
                {
                    pc.CustomGravity = 0f;
                    pc.AntiGravity(0.3f);
                }
                else
                {
                    // Skipped when nothing was saved, so an unknown value is never written back as
                    // gravity.
                    if (pc != null && savedGravity >= 0f) pc.CustomGravity = savedGravity;
                    antiGravUntil = 0f;
                    savedGravity = -1f;
                }
            }

            // Every renderer still alive is switched back on, then the list is dropped, so a later
            // MakeInvisible starts from scratch.
            if (invisibleUntil > 0f && now >= invisibleUntil)
            {
                if (hiddenRenderers != null)
                    foreach (Renderer r in hiddenRenderers)
                        if (r != null) r.enabled = true;
                hiddenRenderers = null;
                invisibleUntil = 0f;
            }

            // Low-health trigger: fires once when the local player's health
            // drops below 25% of its maximum.
            PlayerAvatar av = Game.LocalAvatar;
            var ph = av != null ? av.playerHealth : null;
            if (ph != null)
            {
                object hp = Game.Get(ph, "health");
                object hpMax = Game.Get(ph, "maxHealth");
                if (hp is int && hpMax is int && (int)hpMax > 0)
                {
                    // Keyed by the local avatar's view id, or 0 when it has no view. Only the
                    // local player is tracked here.
                    int actor = av.photonView != null ? av.photonView.ViewID : 0;
                    // The float casts prevent integer division. For 20 health out of 100 the ratio
                    // is 0.2, which is low, whereas 20/100 in integers would be 0.
                    bool low = (float)(int)hp / (float)(int)hpMax < 0.25f;
                    bool was;
                    lowHealthState.TryGetValue(actor, out was);
                    // Trigger 19 is "Player Health Below 25%". It fires when health goes from not
                    // low to low; healing to 30 of 100 resets the flag so a later drop fires
                    // again.
                    if (low && !was) Fire(19, av);
                    lowHealthState[actor] = low;
                }
            }
        }

        /// <summary>
        /// Detaches the event listener, undoes timed effects so the player is not left hidden or
        /// weightless, and writes the rules out one last time.
        /// </summary>
        internal static void Shutdown()
        {
            try
            {
                LoadBalancingClient client = PhotonNetwork.NetworkingClient;
                if (client != null && listening) client.EventReceived -= OnEvent;
            }
            catch { }
            listening = false;
            EndTimedEffects();
            SaveNow();
        }

        /// <summary>
        /// Shows hidden renderers, restores saved gravity, cancels a pending spin and drops every
        /// queued delayed step.
        /// </summary>
        private static void EndTimedEffects()
        {
            if (hiddenRenderers != null)
                foreach (Renderer r in hiddenRenderers)
                    if (r != null) r.enabled = true;
            hiddenRenderers = null;
            invisibleUntil = 0f;

            if (antiGravUntil > 0f)
            {
                PlayerController pc = Game.Controller;
                if (pc != null && savedGravity >= 0f) pc.CustomGravity = savedGravity;
            }
            antiGravUntil = 0f;
            savedGravity = -1f;
            spinAt = 0f;
            scheduled.Clear();
        }

        // ---------- targets ----------

        private static int ActorOf(PlayerAvatar av)
        {
            // Returns the Photon actor number of the avatar's owner, or -1 if anything is missing
            // or throws. A -1 target never matches anyone in a room.
            if (av == null || av.photonView == null) return -1;
            try { return av.photonView.Owner != null ? av.photonView.Owner.ActorNumber : -1; }
            catch { return -1; }
        }

        /// <summary>Is this action meant for the machine we are running on?</summary>
        private static bool IsLocalTarget(int targetActor)
        {
            // Outside a Photon room there is only this machine, so every targeted action applies
            // here regardless of the number passed.
            if (!Game.InRoom) return true;
            // Inside a room an unknown cause (-1) targets nobody. For example, a rule fired with a
            // null cause skips all "Triggering Player" actions.
            if (targetActor <= 0) return false;
            try { return PhotonNetwork.LocalPlayer != null && PhotonNetwork.LocalPlayer.ActorNumber == targetActor; }
            catch { return false; }
        }

        /// <summary>
        /// Finds the avatar whose owner has this actor number. Callers fall back to the local
        /// avatar with ?? when this returns null.
        /// </summary>
        private static PlayerAvatar AvatarForActor(int actor)
        {
            if (actor <= 0) return null;
            foreach (PlayerAvatar p in Game.Players)
            {
                if (p == null || p.photonView == null) continue;
                try
                {
                    if (p.photonView.Owner != null && p.photonView.Owner.ActorNumber == actor) return p;
                }
                catch { }
            }
            return null;
        }

        // ---------- checks ----------

        private static bool AllEnemiesDead()
        {
            // An empty or missing enemy list returns false. A level that never spawned enemies
            // therefore never counts as cleared.
            EnemyDirector d = Game.EnemyDir;
            if (d == null || d.enemiesSpawned == null || d.enemiesSpawned.Count == 0) return false;
            int alive = 0;
            foreach (EnemyParent e in d.enemiesSpawned)
            {
                if (e == null) continue;
                object spawned = Game.Get(e, "Spawned");
                // Enemies whose Spawned field reads false are skipped. If the field cannot be
                // read, the enemy is still checked.
                if (spawned is bool && !(bool)spawned) continue;   // never fully spawned
                EnemyHealth h = Game.Get(Game.Get(e, "Enemy"), "Health") as EnemyHealth;
                if (h == null) continue;
                object cur = Game.Get(h, "healthCurrent");
                // Current health may come back as int or float, so both are checked. Any other
                // type counts as not alive.
                if (cur is int && (int)cur > 0) alive++;
                else if (cur is float && (float)cur > 0f) alive++;
            }
            return alive == 0;
        }

        // ---------- trigger entry points ----------

        internal static void MenuOpened()
        {
            // Trigger 27 is "Menu Opened", and the local avatar is the cause.
            Fire(27, Game.LocalAvatar);
        }

        /// <summary>Ask for an all-enemies-dead check on the next tick (host only).</summary>
        internal static void FlagAllDeadCheck()
        {
            // Only the host queues the check, matching the host-only polling of world triggers.
            if (Game.IsHost) pendingAllDead = true;
        }

        /// <summary>Does the grabbed object's name contain the rule's item name?</summary>
        internal static bool ItemMatches(PhysGrabObject pgo, string targetName)
        {
            // A null object or an empty item name never matches. A name made only of spaces,
            // underscores, dashes or brackets normalizes to empty and also never matches.
            if (pgo == null || string.IsNullOrEmpty(targetName)) return false;
            string wanted = NormalizeName(targetName);
            if (wanted.Length == 0) return false;

            ItemAttributes attr = pgo.GetComponent<ItemAttributes>();
            string shownName = "";
            string assetName = "";
            if (attr != null && attr.item != null)
            {
                shownName = attr.item.itemName ?? "";
                assetName = attr.item.name ?? "";
            }
            // Falls back to the object's GameObject name when the item has no display name. For
            // valuables the GameObject name replaces the display name entirely.
            if (shownName.Length == 0) shownName = pgo.gameObject.name ?? "";
            ValuableObject valuable = pgo.GetComponent<ValuableObject>();
            if (valuable != null) shownName = valuable.gameObject.name ?? shownName;

            // Matches if either name contains the wanted text after normalizing. A rule for
            // "Rubber Duck" becomes "rubberduck", which is found inside "Valuable
            // Rubber_Duck(Clone)" normalized to "valuablerubberduckclone".
            return NormalizeName(shownName).Contains(wanted) || NormalizeName(assetName).Contains(wanted);
        }

        /// <summary>
        /// Lower-cases with the invariant culture and drops spaces, underscores, dashes and round
        /// brackets, so "Big-Gun (2)" becomes "biggun2".
        /// </summary>
        private static string NormalizeName(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder(s.Length);
            string lower = s.ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                char ch = lower[i];
                if (ch == ' ' || ch == '_' || ch == '-' || ch == '(' || ch == ')') continue;
                sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>An item loaded from an asset bundle rather than the base game.</summary>
        internal static bool IsModdedItem(ItemAttributes attr)
        {
            // Counts as modded if the prefab carries an asset bundle, or if its resource path
            // starts with "AssetBundles/", compared without regard to case.
            if (attr == null || attr.item == null || attr.item.prefab == null) return false;
            PrefabRef prefab = attr.item.prefab;
            if (prefab.Bundle != null) return true;
            string path = prefab.ResourcePath;
            return !string.IsNullOrEmpty(path) && path.StartsWith("AssetBundles/", StringComparison.OrdinalIgnoreCase);
        }

        // ---------- actions ----------

        private static PlayerHealth LocalHealth()
        {
            // Null when there is no local avatar, so every heal action checks before calling.
            PlayerAvatar av = Game.LocalAvatar;
            return av != null ? av.playerHealth : null;
        }

        /// <summary>
        /// Applies one action on this machine. Actions gated by IsLocalTarget affect only the
        /// triggering player's machine, and host-only actions run only on the host. Actions with
        /// neither gate run on every machine that runs the plan, so each player applies them to
        /// themselves. Any exception is logged and swallowed, so later steps still run.
        /// </summary>
        private static void RunAction(int code, int targetActor)
        {
            try
            {
                // Codes outside ActionNames, such as the -1 that OnEvent puts in place of a
                // networked kick, only get a generic label and match no case below.
                string actionName = code >= 0 && code < ActionNames.Length ? ActionNames[code] : "code " + code;
                Log("ACTION " + actionName + " (target actor " + targetActor + ", applies to me = " + IsLocalTarget(targetActor) + ")");

                switch (code)
                {
                    // Heals only on the triggering player's machine, by 30 with the second
                    // argument set to true.
                    case 0:
                        if (IsLocalTarget(targetActor))
                        {
                            PlayerHealth health = LocalHealth();
                            if (health != null) health.Heal(30, true);
                        }
                        break;
                    // No target check, so each machine that runs the plan heals its own player by
                    // 15.
                    case 1:
                        {
                            PlayerHealth health = LocalHealth();
                            if (health != null) health.Heal(15, true);
                            break;
                        }
                    case 2:
                        if (IsLocalTarget(targetActor)) ExplodeLocal();
                        break;
                    case 3:
                        // No target or host gate, so this runs on every machine that runs the
                        // plan.
                        Wanted.TumbleRocket(Vector3.up, 70f);
                        break;
                    case 4:
                        {
                            PlayerController pc = Game.Controller;
                            if (pc != null) pc.OverrideSpeed(2.5f, 10f, -1f);
                            break;
                        }
                    // Each machine freezes every enemy in its own spawned list for 10 seconds.
                    case 5:
                        {
                            EnemyDirector dir = Game.EnemyDir;
                            if (dir != null && dir.enemiesSpawned != null)
                            {
                                foreach (EnemyParent ep in dir.enemiesSpawned)
                                {
                                    if (ep == null) continue;
                                    Enemy enemy = Game.Get(ep, "Enemy") as Enemy;
                                    if (enemy != null) enemy.Freeze(10f);
                                }
                            }
                            break;
                        }
                    case 6:
                        {
                            PlayerHealth health = LocalHealth();
                            // 9999 is simply far above any maximum health, so the heal fills the
                            // bar.
                            if (health != null) health.Heal(9999, true);
                            break;
                        }
                    case 7:
                        if (IsLocalTarget(targetActor))
                        {
                            PlayerController pc = Game.Controller;
                            if (pc != null)
                            {
                                // MoveForce pushes the controller upward, and a direct upward
                                // impulse of 6 is added only when the rigidbody is not kinematic.
                                pc.MoveForce(Vector3.up, 45f, 0.4f);
                                if (pc.rb != null && !pc.rb.isKinematic) pc.rb.AddForce(Vector3.up * 6f, ForceMode.Impulse);
                            }
                        }
                        break;
                    case 8:
                        if (IsLocalTarget(targetActor))
                        {
                            PlayerController pc = Game.Controller;
                            if (pc != null)
                            {
                                // Velocities are zeroed before the body goes kinematic, so the
                                // player stops in place instead of keeping momentum when the
                                // freeze ends.
                                if (pc.rb != null && !pc.rb.isKinematic)
                                {
                                    pc.rb.linearVelocity = Vector3.zero;
                                    pc.rb.angularVelocity = Vector3.zero;
                                }
                                // Kinematic body, disabled input and zero move multiplier are all
                                // set for the same 10 seconds.
                                pc.Kinematic(10f);
                                pc.InputDisable(10f);
                                pc.MoveMult(0f, 10f);
                            }
                        }
                        break;
                    case 9:
                        Wanted.BlindEnemies(10f);
                        break;
                    case 10:
                        // The host alone tells the enemy director to investigate the triggering
                        // player's position, with the local avatar as the fallback target.
                        if (Game.IsHost)
                        {
                            PlayerAvatar target = AvatarForActor(targetActor) ?? Game.LocalAvatar;
                            if (target != null && Game.EnemyDir != null)
                                Game.EnemyDir.SetInvestigate(target.transform.position, 9999f, false);
                        }
                        break;
                    case 11:
                        {
                            EnemyDirector dir = Game.EnemyDir;
                            if (dir != null && dir.enemiesSpawned != null)
                            {
                                foreach (EnemyParent ep in dir.enemiesSpawned)
                                {
                                    if (ep == null) continue;
                                    EnemyHealth eh = Game.Get(Game.Get(ep, "Enemy"), "Health") as EnemyHealth;
                                    if (eh == null) continue;
                                    // Each enemy is hurt in its own try, so one failing enemy does
                                    // not stop the rest from being killed.
                                    try { eh.Hurt(99999, Vector3.zero); }
                                    catch { }
                                }
                            }
                            break;
                        }
                    case 12:
                        // A toggle, not a set. Every machine flips its own flag, so players who
                        // started in different states stay different.
                        Features.GodMode = !Features.GodMode;
                        break;
                    case 13:
                        Wanted.OrbitOn = true;
                        Wanted.OrbitValuables = true;
                        break;
                    case 14:
                        SpawnValuableAt(targetActor);
                        break;
                    case 15:
                        {
                            Map map = Map.Instance;
                            // Sets the map's debugActive field by reflection on this machine only.
                            if (map != null) Game.Set(map, "debugActive", true);
                            break;
                        }
                    case 16:
                        // No gate, so every machine that runs the plan calls
                        // ExtractionPointsUnlock on its own round director.
                        if (Game.Round != null) Game.Round.ExtractionPointsUnlock();
                        break;
                    case 17:
                        if (IsLocalTarget(targetActor)) RocketLaunch();
                        break;
                    case 18:
                        if (IsLocalTarget(targetActor)) LaunchAtNearestEnemy();
                        break;
                    case 19:
                        // Host only. Every non-kinematic valuable gets a velocity of 30 toward a
                        // point one unit above the target, with the local avatar as the fallback
                        // target.
                        if (Game.IsHost)
                        {
                            PlayerAvatar target = AvatarForActor(targetActor) ?? Game.LocalAvatar;
                            if (target == null) break;
                            ValuableDirector vd = ValuableDirector.instance;
                            if (vd == null || vd.valuableList == null) break;
                            Vector3 aim = target.transform.position + Vector3.up;
                            foreach (ValuableObject v in vd.valuableList)
                            {
                                if (v == null) continue;
                                PhysGrabObject pgo = Game.Get(v, "physGrabObject") as PhysGrabObject;
                                if (pgo == null || pgo.rb == null || pgo.rb.isKinematic) continue;
                                pgo.rb.linearVelocity = (aim - pgo.transform.position).normalized * 30f;
                            }
                        }
                        break;
                    case 20:
                        if (IsLocalTarget(targetActor))
                        {
                            PlayerTumble tumble = Game.Get(Game.LocalAvatar, "tumble") as PlayerTumble;
                            if (tumble != null)
                            {
                                // The tumble starts now. TickTimedEffects adds the spinning torque
                                // 0.2 seconds later for the same target.
                                Game.Call(tumble, "TumbleRequest", true, true);
                                spinTarget = targetActor;
                                spinAt = Time.unscaledTime + 0.2f;
                            }
                        }
                        break;
                    case 21:
                        if (IsLocalTarget(targetActor))
                        {
                            PlayerController pc = Game.Controller;
                            if (pc != null)
                            {
                                // Only the first activation records gravity. A second activation
                                // while active would otherwise save the forced 0 and restore that.
                                if (savedGravity < 0f) savedGravity = pc.CustomGravity;
                                // Re-triggering resets the end to 10 seconds from now rather than
                                // adding time.
                                antiGravUntil = Time.unscaledTime + 10f;
                                pc.CustomGravity = 0f;
                                pc.AntiGravity(0.3f);
                            }
                        }
                        break;
                    case 22:
                        {
                            PhysGrabber grabber = PhysGrabber.instance;
                            // Runs on every machine, so each player drops whatever they themselves
                            // are holding.
                            if (grabber != null && grabber.grabbed) grabber.ReleaseObject(-1, 0.5f);
                            break;
                        }
                    case 23:
                        if (IsLocalTarget(targetActor)) MakeInvisible(10f);
                        break;
                    // No gate. Every machine shows the same burst at the triggering player, each
                    // resolving that player locally and falling back to itself.
                    case 25:
                        {
                            PlayerAvatar target = AvatarForActor(targetActor) ?? Game.LocalAvatar;
                            if (target != null) ConfettiAt(target.transform.position + Vector3.up);
                            break;
                        }
                    case 26:
                        // Host only. The host writes both value fields, then sends
                        // DollarValueSetRPC to the others for each valuable that has a PhotonView.
                        if (Game.IsHost)
                        {
                            ValuableDirector vd = ValuableDirector.instance;
                            if (vd == null || vd.valuableList == null) break;
                            foreach (ValuableObject v in vd.valuableList)
                            {
                                if (v == null) continue;
                                Game.Set(v, "dollarValueCurrent", 1f);
                                Game.Set(v, "dollarValueOriginal", 1f);
                                PhotonView view = v.GetComponent<PhotonView>();
                                if (view != null) view.RPC("DollarValueSetRPC", RpcTarget.Others, 1f);
                            }
                        }
                        break;
                    case 27:
                        // The host alone spawns it, as a room object in multiplayer, so exactly
                        // one item appears.
                        if (Game.IsHost) GiveRandomItem(targetActor);
                        break;
                    case 28:
                        // false places the enemy 4 units behind the target; case 30 passes true to
                        // place it on top.
                        if (Game.IsHost) SpawnRandomEnemy(targetActor, false);
                        break;
                    case 29:
                        {
                            PlayerTumble tumble = Game.Get(Game.LocalAvatar, "tumble") as PlayerTumble;
                            // No target check, so every machine makes its own player tumble.
                            if (tumble != null) Game.Call(tumble, "TumbleRequest", true, true);
                            break;
                        }
                    case 30:
                        if (Game.IsHost) SpawnRandomEnemy(targetActor, true);
                        break;
                    case 31:
                        // Cases 31 to 40 are screen and sound effects run only on the triggering
                        // player's machine.
                        if (IsLocalTarget(targetActor)) GagFx.CameraShake(5f);
                        break;
                    case 32:
                        if (IsLocalTarget(targetActor)) GagFx.CameraSpin(4f);
                        break;
                    case 33:
                        if (IsLocalTarget(targetActor)) GagFx.SlowZoom(6f);
                        break;
                    case 34:
                        if (IsLocalTarget(targetActor)) GagFx.LookDrift(10f);
                        break;
                    case 35:
                        if (IsLocalTarget(targetActor)) GagFx.InvertedControls(10f);
                        break;
                    case 36:
                        if (IsLocalTarget(targetActor)) GagFx.FlashlightFlicker(10f);
                        break;
                    case 37:
                        if (IsLocalTarget(targetActor)) GagFx.FlashlightBlackout(10f);
                        break;
                    case 38:
                        // true selects the raised pitch and false the lowered one, matching the
                        // chipmunk and demon entries.
                        if (IsLocalTarget(targetActor)) GagFx.VoicePitch(true, 10f);
                        break;
                    case 39:
                        if (IsLocalTarget(targetActor)) GagFx.VoicePitch(false, 10f);
                        break;
                    case 40:
                        if (IsLocalTarget(targetActor)) GagFx.Heartbeat(10f);
                        break;
                    case 41:
                        // Only a host inside a room can kick, and never itself. Only the machine
                        // that fired the rule can do it, because OnEvent turns incoming kick codes
                        // into -1.
                        if (Game.InRoom && Game.IsHost)
                        {
                            if (IsLocalTarget(targetActor))
                            {
                                Log("KICK skipped: the triggering player is you.");
                            }
                            else
                            {
                                PlayerAvatar target = AvatarForActor(targetActor);
                                Photon.Realtime.Player owner = target != null && target.photonView != null ? target.photonView.Owner : null;
                                if (owner == null || Game.Net == null)
                                {
                                    Log("KICK skipped: player not found.");
                                }
                                else
                                {
                                    Log("KICK " + owner.NickName);
                                    Game.Net.KickPlayer(owner);
                                }
                            }
                        }
                        break;
                    case 42:
                        if (Game.IsHost)
                        {
                            EnemyDirector dir = Game.EnemyDir;
                            if (dir == null || dir.enemiesSpawned == null) break;
                            foreach (EnemyParent ep in dir.enemiesSpawned)
                            {
                                Enemy enemy = ep != null ? Game.Get(ep, "Enemy") as Enemy : null;
                                EnemyStateStunned stunned = enemy != null ? Game.Get(enemy, "StateStunned") as EnemyStateStunned : null;
                                // The host puts each enemy with a readable stunned state into it
                                // for 5 seconds.
                                if (stunned != null) stunned.Set(5f);
                            }
                        }
                        break;
                    case 43:
                        // Plays on every machine that runs the plan and has an AudioScare
                        // instance.
                        if (AudioScare.instance != null) AudioScare.instance.PlayImpact();
                        break;
                }
            }
            catch (Exception e) { Plugin.LogWarn("Rules action " + code + " failed: " + e.Message); }
        }

        /// <summary>
        /// Spawns the game's explosion effect at the local player and configures it by reflection:
        /// size 1, 100 damage to players, 0 to enemies and doubled force. If the component is
        /// missing, the spawned object is destroyed so nothing inert is left behind.
        /// </summary>
        private static void ExplodeLocal()
        {
            PlayerAvatar av = Game.LocalAvatar;
            if (av == null) return;
            GameObject prefab = Resources.Load<GameObject>("Effects/Part Prefab Explosion");
            if (prefab == null)
            {
                Plugin.LogWarn("Rules: explosion prefab not found.");
                return;
            }
            Log("EXPLODE at " + av.transform.position);
            GameObject go = UnityEngine.Object.Instantiate(prefab, av.transform.position, Quaternion.identity);
            ParticlePrefabExplosion explosion = go.GetComponent<ParticlePrefabExplosion>();
            if (explosion == null)
            {
                UnityEngine.Object.Destroy(go);
                Plugin.LogWarn("Rules: explosion prefab has no ParticlePrefabExplosion.");
                return;
            }
            Game.Set(explosion, "explosionSize", 1f);
            Game.Set(explosion, "explosionDamage", 100);
            Game.Set(explosion, "explosionDamageEnemy", 0);
            explosion.forceMultiplier = 2f;
            object fire = Game.Get(explosion, "particleFire");
            object smoke = Game.Get(explosion, "particleSmoke");
            // The particle systems are started by name through Game.Call and are skipped if a
            // field cannot be read.
            if (fire != null) Game.Call(fire, "Play");
            if (smoke != null) Game.Call(smoke, "Play");
            if (explosion.light != null) explosion.light.enabled = true;
        }

        /// <summary>
        /// Host only. Builds a pool of every valid valuable prefab from every size list of every
        /// level preset, then spawns one item a unit above the target.
        /// </summary>
        private static void SpawnValuableAt(int targetActor)
        {
            if (!Game.IsHost) return;
            PlayerAvatar target = AvatarForActor(targetActor) ?? Game.LocalAvatar;
            if (target == null) return;
            RunManager run = RunManager.instance;
            if (run == null || run.levels == null) return;

            List<PrefabRef> pool = new List<PrefabRef>();
            foreach (Level level in run.levels)
            {
                if (level == null || level.ValuablePresets == null) continue;
                foreach (LevelValuables preset in level.ValuablePresets)
                {
                    if (preset == null) continue;
                    AddPrefabs(pool, preset.tiny);
                    AddPrefabs(pool, preset.small);
                    AddPrefabs(pool, preset.medium);
                    AddPrefabs(pool, preset.big);
                    AddPrefabs(pool, preset.wide);
                    AddPrefabs(pool, preset.tall);
                    AddPrefabs(pool, preset.veryTall);
                }
            }
            if (pool.Count == 0) return;

            // The pick is derived from the clock, not a random generator. At time 12.3 the value
            // is 86.1, which floors to 86; with 40 prefabs that gives index 6.
            PrefabRef pick = pool[Mathf.Abs(Mathf.FloorToInt(Time.unscaledTime * 7f)) % pool.Count];
            Vector3 pos = target.transform.position + Vector3.up * 1f;
            GameObject spawned;
            // In a room the valuable is created as a Photon room object from its resource path so
            // all clients get it; otherwise the prefab is instantiated locally.
            if (PhotonNetwork.InRoom)
                spawned = PhotonNetwork.InstantiateRoomObject(pick.ResourcePath, pos, Quaternion.identity, 0, null);
            else
                spawned = UnityEngine.Object.Instantiate(pick.Prefab, pos, Quaternion.identity);
            if (spawned != null)
            {
                ValuableObject valuable = spawned.GetComponent<ValuableObject>();
                // Called on the spawned valuable so it receives a dollar value.
                if (valuable != null) valuable.DollarValueSetLogic();
            }
        }

        /// <summary>
        /// Skips null entries and any prefab whose IsValid returns false, so every pooled entry can
        /// be instantiated.
        /// </summary>
        private static void AddPrefabs(List<PrefabRef> list, List<PrefabRef> source)
        {
            if (source == null) return;
            foreach (PrefabRef p in source)
                if (p != null && p.IsValid()) list.Add(p);
        }

        /// <summary>
        /// The direction is half the camera's forward plus full up, then normalized. Facing
        /// straight ahead along z, that is (0, 1, 0.5), or about (0, 0.89, 0.45), which is a steep
        /// forward arc.
        /// </summary>
        private static void RocketLaunch()
        {
            PlayerController pc = Game.Controller;
            Camera cam = Game.Director != null ? Game.Director.MainCamera : null;
            if (pc == null || pc.rb == null || pc.rb.isKinematic || cam == null) return;
            Vector3 dir = (cam.transform.forward * 0.5f + Vector3.up * 1f).normalized;
            pc.MoveForce(dir, 60f, 0.6f);
            pc.AntiGravity(0.7f);
        }

        /// <summary>
        /// Picks the enemy with the smallest squared distance, using its center transform when
        /// available and its parent position otherwise. With no enemies the aim stays 10 units
        /// along world forward.
        /// </summary>
        private static void LaunchAtNearestEnemy()
        {
            PlayerController pc = Game.Controller;
            EnemyDirector dir = Game.EnemyDir;
            if (pc == null || pc.rb == null || pc.rb.isKinematic || dir == null || dir.enemiesSpawned == null) return;

            Vector3 from = pc.transform.position;
            float best = float.MaxValue;
            Vector3 aim = from + Vector3.forward * 10f;
            foreach (EnemyParent ep in dir.enemiesSpawned)
            {
                if (ep == null) continue;
                Transform center = Game.Get(Game.Get(ep, "Enemy"), "CenterTransform") as Transform;
                Vector3 pos = center != null ? center.position : ep.transform.position;
                float dist = (pos - from).sqrMagnitude;
                if (dist < best)
                {
                    best = dist;
                    aim = pos;
                }
            }
            // Adds 0.3 up to the unit direction before normalizing again, so the player is lifted
            // slightly off the ground toward the enemy.
            Vector3 push = (aim - from).normalized + Vector3.up * 0.3f;
            pc.MoveForce(push.normalized, 55f, 0.6f);
            pc.AntiGravity(0.7f);
        }

        /// <summary>
        /// Hides only renderers under the avatar's visual root that are currently on, appending
        /// them to any already hidden. If none were switched off the timer is left unchanged.
        /// </summary>
        private static void MakeInvisible(float seconds)
        {
            PlayerAvatar av = Game.LocalAvatar;
            PlayerAvatarVisuals visuals = av != null ? av.playerAvatarVisuals : null;
            GameObject root = visuals != null ? visuals.animBotRoot : null;
            if (root == null) return;

            List<Renderer> hidden = hiddenRenderers ?? new List<Renderer>();
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r != null && r.enabled)
                {
                    r.enabled = false;
                    hidden.Add(r);
                }
            }
            if (hidden.Count == 0) return;
            hiddenRenderers = hidden;
            // Max keeps a longer running invisibility from being shortened by a new, shorter call.
            invisibleUntil = Mathf.Max(invisibleUntil, Time.unscaledTime + seconds);
        }

        /// <summary>
        /// Reuses the explosion prefab as a visual only: particles only, no force, half size and
        /// zero damage to anyone.
        /// </summary>
        private static void ConfettiAt(Vector3 pos)
        {
            GameObject prefab = Resources.Load<GameObject>("Effects/Part Prefab Explosion");
            if (prefab == null) return;
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            ParticlePrefabExplosion explosion = go.GetComponent<ParticlePrefabExplosion>();
            if (explosion == null)
            {
                UnityEngine.Object.Destroy(go);
                return;
            }
            explosion.onlyParticleEffect = true;
            explosion.forceMultiplier = 0f;
            Game.Set(explosion, "explosionSize", 0.5f);
            Game.Set(explosion, "explosionDamage", 0);
            Game.Set(explosion, "explosionDamageEnemy", 0);
            object fire = Game.Get(explosion, "particleFire");
            object smoke = Game.Get(explosion, "particleSmoke");
            if (fire != null) Game.Call(fire, "Play");
            if (smoke != null) Game.Call(smoke, "Play");
        }

        /// <summary>
        /// Picks uniformly from every item in the stats dictionary that has a valid prefab. It
        /// spawns 1.5 units in front of the target and 0.5 up.
        /// </summary>
        private static void GiveRandomItem(int targetActor)
        {
            PlayerAvatar target = AvatarForActor(targetActor) ?? Game.LocalAvatar;
            if (target == null) return;
            StatsManager stats = Game.Stats;
            if (stats == null || stats.itemDictionary == null) return;

            List<Item> items = new List<Item>();
            foreach (KeyValuePair<string, Item> kv in stats.itemDictionary)
            {
                Item item = kv.Value;
                if (item != null && item.prefab != null && item.prefab.IsValid()) items.Add(item);
            }
            if (items.Count == 0) return;

            Item pick = items[UnityEngine.Random.Range(0, items.Count)];
            Vector3 pos = target.transform.position + target.transform.forward * 1.5f + Vector3.up * 0.5f;
            // With gameMode 0 a plain local Instantiate is used, otherwise a Photon room object is
            // created from the resource path.
            if (GameManager.instance.gameMode == 0)
            {
                UnityEngine.Object.Instantiate(pick.prefab.Prefab, pos, Quaternion.identity);
                return;
            }
            PhotonNetwork.InstantiateRoomObject(pick.prefab.ResourcePath, pos, Quaternion.identity, 0, null);
        }

        /// <summary>
        /// Picks one enemy setup uniformly from the three difficulty lists, ignoring setups with no
        /// spawn objects. Every object in that setup is spawned either on the target or 4 units
        /// behind it, both 0.5 up.
        /// </summary>
        private static void SpawnRandomEnemy(int targetActor, bool onTop)
        {
            EnemyDirector dir = Game.EnemyDir;
            PlayerAvatar target = AvatarForActor(targetActor) ?? Game.LocalAvatar;
            if (dir == null || target == null) return;

            List<EnemySetup> setups = new List<EnemySetup>();
            if (dir.enemiesDifficulty1 != null) setups.AddRange(dir.enemiesDifficulty1);
            if (dir.enemiesDifficulty2 != null) setups.AddRange(dir.enemiesDifficulty2);
            if (dir.enemiesDifficulty3 != null) setups.AddRange(dir.enemiesDifficulty3);
            setups.RemoveAll(delegate(EnemySetup s) { return s == null || s.spawnObjects == null || s.spawnObjects.Count == 0; });
            if (setups.Count == 0) return;

            EnemySetup pick = setups[UnityEngine.Random.Range(0, setups.Count)];
            Vector3 pos = onTop
                ? target.transform.position + Vector3.up * 0.5f
                : target.transform.position - target.transform.forward * 4f + Vector3.up * 0.5f;

            // Null spawn objects are skipped, and so are results that are missing or have no
            // EnemyParent.
            foreach (PrefabRef p in pick.spawnObjects)
            {
                if (p == null) continue;
                GameObject go;
                if (GameManager.instance.gameMode == 0)
                    go = UnityEngine.Object.Instantiate(p.Prefab, pos, Quaternion.identity);
                else
                    go = PhotonNetwork.InstantiateRoomObject(p.ResourcePath, pos, Quaternion.identity, 0, null);
                if (go == null) continue;

                EnemyParent ep = go.GetComponent<EnemyParent>();
                if (ep == null) continue;
                // The flags are set on the parent and the enemy is teleported to the spawn point.
                Game.Set(ep, "SetupDone", true);
                Enemy enemy = go.GetComponentInChildren<Enemy>();
                if (enemy != null) enemy.EnemyTeleported(pos);
                Game.Set(ep, "firstSpawnPointUsed", true);
            }
        }

        /// <summary>
        /// dirty marks unsaved edits, and dirtyAt is the time of the latest edit.
        /// </summary>
        private static bool dirty;
        private static float dirtyAt;

        // UI changes are queued here and run at the next engine tick instead
        // of in the middle of drawing.
        internal static void Defer(System.Action a)
        {
            // Null actions are dropped. Each deferred action runs once, on the next TickEngine.
            if (a != null) deferred.Add(a);
        }

        private static readonly List<Action> deferred = new List<Action>();

        /// <summary>
        /// Each call moves dirtyAt forward, so continuous typing keeps delaying the save until 1.5
        /// seconds of quiet.
        /// </summary>
        internal static void MarkDirty()
        {
            dirty = true;
            dirtyAt = Time.unscaledTime;
        }

        /// <summary>
        /// The queue is copied and cleared before running, so an action that defers another one
        /// queues it for the next tick. Each action is also isolated by its own try.
        /// </summary>
        private static void TickEngine()
        {
            if (deferred.Count > 0)
            {
                Action[] run = deferred.ToArray();
                deferred.Clear();
                foreach (Action a in run)
                {
                    try { a(); }
                    catch (Exception e) { Plugin.LogWarn("Rules UI action failed: " + e.Message); }
                }
            }

            // Delayed rule steps run here, every frame, before the save check.
            RunScheduled();

            // Settle the file a moment after editing stops instead of writing
            // once per keystroke.
            if (dirty && Time.unscaledTime - dirtyAt > 1.5f) SaveNow();
        }

        /// <summary>
        /// Delayed steps waiting to run, each with an absolute unscaled time. It is capped at
        /// MaxScheduled and emptied when leaving a level or ending effects.
        /// </summary>
        private static readonly List<Scheduled> scheduled = new List<Scheduled>();

        private struct Scheduled
        {
            internal float At;
            internal int Code;
            internal int Target;
        }

        // ---------- rule management (used by the UI) ----------

        internal static RuleDef NewRule()
        {
            // The default name counts existing rules, so two rules can end up with the same name
            // after a deletion. The collection initializer gives every new rule one immediate heal
            // step.
            return new RuleDef { Name = "Rule " + (RuleList.Count + 1), Uid = nextUid++, Expanded = true, Steps = { new RuleStep { Action = 0, Delay = 0f } } };
        }

        internal static void AddRule(RuleDef r)
        {
            // A full list drops the rule silently. ImportFromClipboard checks the limit first so
            // it can report it.
            if (r == null || RuleList.Count >= MaxRules) return;
            RuleList.Add(r);
            MarkDirty();
        }

        internal static void DeleteRule(RuleDef r)
        {
            // Saving is only scheduled when the rule was actually in the list.
            if (RuleList.Remove(r)) MarkDirty();
        }

        /// <summary>
        /// Copies the settings and makes fresh condition and step objects, so editing the copy
        /// never changes the original. Fired counts and timestamps start fresh.
        /// </summary>
        internal static void DuplicateRule(RuleDef r)
        {
            if (r == null || RuleList.Count >= MaxRules) return;
            RuleDef copy = new RuleDef();
            copy.Name = r.Name + " copy";
            copy.Enabled = r.Enabled;
            copy.Trigger = r.Trigger;
            copy.OrTriggers.AddRange(r.OrTriggers);
            copy.ItemName = r.ItemName;
            copy.Cooldown = r.Cooldown;
            copy.Chance = r.Chance;
            copy.Uid = nextUid++;
            copy.Expanded = true;
            foreach (RuleCondition c in r.Conditions)
                copy.Conditions.Add(new RuleCondition { Kind = c.Kind, Value = c.Value });
            foreach (RuleStep s in r.Steps)
                copy.Steps.Add(new RuleStep { Action = s.Action, Delay = s.Delay });
            int at = RuleList.IndexOf(r);
            // The copy goes straight after the original; if the original is not in the list, it
            // goes at the end.
            RuleList.Insert(at < 0 ? RuleList.Count : at + 1, copy);
            MarkDirty();
        }

        /// <summary>Run a rule on yourself right now, ignoring its trigger.</summary>
        internal static void TestRule(RuleDef r)
        {
            // Skips every gate in Fire, including cooldown, conditions and chance. Execute still
            // stamps LastFired and broadcasts the plan in a room.
            if (r == null) return;
            if (!Game.InGame)
            {
                Commands.Last = "Rule test: load into a level first.";
                return;
            }
            Commands.Last = "Rule test: ran \"" + r.Name + "\" on you.";
            Execute(r, ActorOf(Game.LocalAvatar));
        }

        /// <summary>
        /// Looks up a trigger by its display name and falls back to 0 when the name is not found.
        /// The hooks and polls call Fire with these positions directly: 10, 19, 27, 28, 29 and 30
        /// must keep matching their entries.
        /// </summary>
        private static int TriggerId(string name)
        {
            int i = Array.IndexOf(TriggerNames, name);
            return i >= 0 ? i : 0;
        }

        private static int ActionId(string name)
        {
            int i = Array.IndexOf(ActionNames, name);
            return i >= 0 ? i : 0;
        }

        /// <summary>Starter rules. Index matches Rules.TemplateNames order used by the UI.</summary>
        internal static RuleDef FromTemplate(int index)
        {
            // Starts from NewRule for the name and uid, then clears its default step so each
            // template sets its own chain.
            RuleDef r = NewRule();
            r.Steps.Clear();
            switch (index)
            {
                case 0:
                    r.Name = "Medic";
                    r.Trigger = TriggerId("Player Takes Damage");
                    // Condition kind 0 with value 30 reads "their health is below 30%".
                    r.Conditions.Add(new RuleCondition { Kind = 0, Value = 30f });
                    r.Steps.Add(new RuleStep { Action = ActionId("Heal Triggering Player +30"), Delay = 0f });
                    r.Cooldown = 3f;
                    break;
                case 1:
                    r.Name = "Lucky grab";
                    r.Trigger = TriggerId("Valuable Is Grabbed");
                    r.Chance = 20;
                    r.Steps.Add(new RuleStep { Action = ActionId("Confetti Burst At Triggering Player"), Delay = 0f });
                    r.Steps.Add(new RuleStep { Action = ActionId("Rocket Launch Triggering Player"), Delay = 1f });
                    r.Cooldown = 5f;
                    break;
                case 3:
                    r.Name = "No guns allowed";
                    r.Trigger = TriggerId("Player Picks Up Specific Item");
                    r.ItemName = "gun";
                    // Kind 3 is "it is not me", so the host never triggers the kick on itself.
                    r.Conditions.Add(new RuleCondition { Kind = 3, Value = 0f });
                    r.Steps.Add(new RuleStep { Action = ActionId("Kick Triggering Player (HOST)"), Delay = 0f });
                    r.Cooldown = 1f;
                    break;
                // Index 2 lands here, matching "Team heal on kill" in TemplateNames; any unknown
                // index also gets this template.
                default:
                    r.Name = "Team heal on kill";
                    r.Trigger = TriggerId("Enemy Dies");
                    r.Steps.Add(new RuleStep { Action = ActionId("Heal All Players +15"), Delay = 0f });
                    r.Cooldown = 0.5f;
                    break;
            }
            return r;
        }

        // ---------- describing rules ----------

        private static string Safe(string[] arr, int i)
        {
            // Returns "?" for an out-of-range index instead of throwing, so a bad rule can still
            // be drawn.
            return i >= 0 && i < arr.Length ? arr[i] : "?";
        }

        internal static string DescribeCondition(RuleCondition c)
        {
            if (c.Kind < 0 || c.Kind >= ConditionShort.Length) return "?";
            return string.Format(ConditionShort[c.Kind], (int)c.Value);
        }

        /// <summary>
        /// Builds the one-line summary. A damage trigger with the 30% condition and a 1-second
        /// rocket step reads "IF Player Takes Damage  AND their health is below 30%  THEN (after
        /// 1.0s) Rocket Launch Triggering Player".
        /// </summary>
        internal static string Describe(RuleDef r)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("IF ").Append(Safe(TriggerNames, r.Trigger));
            foreach (int t in r.OrTriggers) sb.Append("  OR ").Append(Safe(TriggerNames, t));
            if (Listens(r, 28)) sb.Append(" (item: ").Append(r.ItemName).Append(")");
            foreach (RuleCondition c in r.Conditions) sb.Append("  AND ").Append(DescribeCondition(c));
            for (int i = 0; i < r.Steps.Count; i++)
            {
                RuleStep s = r.Steps[i];
                sb.Append("  THEN ");
                // Delays under 0.05 seconds are treated as immediate and get no "(after …)" text.
                if (s.Delay > 0.049f) sb.Append("(after ").Append(s.Delay.ToString("0.0")).Append("s) ");
                sb.Append(Safe(ActionNames, s.Action));
            }
            // The chance is shown only when below 100.
            if (r.Chance < 100) sb.Append("   [").Append(r.Chance).Append("% chance]");
            return sb.ToString();
        }

        // ---------- condition checks ----------

        private static bool TryHealthPct(PlayerAvatar av, out float pct)
        {
            // Gives false when either field is not an int or the maximum is zero. For 45 health
            // out of 150, pct is 30.
            pct = 0f;
            if (av == null || av.playerHealth == null) return false;
            object hp = Game.Get(av.playerHealth, "health");
            object max = Game.Get(av.playerHealth, "maxHealth");
            if (hp is int && max is int && (int)max > 0)
            {
                pct = 100f * (int)hp / (int)max;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the same aliveness test as AllEnemiesDead, but returns 0 rather than false for an
        /// empty list.
        /// </summary>
        private static int CountEnemiesAlive()
        {
            EnemyDirector d = Game.EnemyDir;
            if (d == null || d.enemiesSpawned == null) return 0;
            int alive = 0;
            foreach (EnemyParent e in d.enemiesSpawned)
            {
                if (e == null) continue;
                object spawned = Game.Get(e, "Spawned");
                if (spawned is bool && !(bool)spawned) continue;
                EnemyHealth h = Game.Get(Game.Get(e, "Enemy"), "Health") as EnemyHealth;
                if (h == null) continue;
                object cur = Game.Get(h, "healthCurrent");
                if (cur is int && (int)cur > 0) alive++;
                else if (cur is float && (float)cur > 0f) alive++;
            }
            return alive;
        }

        /// <summary>
        /// A player counts as alive unless deadSet reads back as true, so a value that cannot be
        /// read counts as alive.
        /// </summary>
        private static int CountPlayersAlive()
        {
            int alive = 0;
            foreach (PlayerAvatar p in Game.Players)
            {
                if (p == null) continue;
                object dead = Game.Get(p, "deadSet");
                if (!(dead is bool) || !(bool)dead) alive++;
            }
            return alive;
        }

        /// <summary>
        /// An unknown kind, or an exception while checking, counts as passed, so a broken condition
        /// never blocks its rule.
        /// </summary>
        private static bool CheckCondition(RuleCondition c, PlayerAvatar cause)
        {
            try
            {
                switch (c.Kind)
                {
                    // The comparisons are strict, so a player at exactly 30% fails "below 30" and
                    // also fails "above 30".
                    case 0: { float p; return TryHealthPct(cause, out p) && p < c.Value; }
                    case 1: { float p; return TryHealthPct(cause, out p) && p > c.Value; }
                    case 2: return cause != null && cause == Game.LocalAvatar;
                    // A null cause counts as "not me", so world events pass this check.
                    case 3: return cause == null || cause != Game.LocalAvatar;
                    case 4: return Game.IsHost;
                    // The value is cut to a whole number, so 2.9 means "at least 2".
                    case 5: return CountEnemiesAlive() >= (int)c.Value;
                    case 6: return CountEnemiesAlive() <= (int)c.Value;
                    case 7: return CountPlayersAlive() >= (int)c.Value;
                    case 8: return Game.InRoom;
                }
            }
            catch { }
            return true;
        }

        // ---------- firing ----------

        internal static void Fire(int triggerIndex, PlayerAvatar cause, PhysGrabObject item = null)
        {
            // Gates in order: engine off or no rules, a recent remote plan, not in a level. Each
            // rule then needs to be enabled, listen to this trigger, have no chain in flight, be
            // off cooldown, match the item for trigger 28, pass its conditions and win the chance
            // roll.
            if (!Enabled || RuleList.Count == 0) return;
            if (Time.unscaledTime < suppressUntil) return;   // a remote rule just ran
            if (!Game.InGame) return;

            float now = Time.unscaledTime;
            int causeActor = ActorOf(cause);
            for (int i = 0; i < RuleList.Count; i++)
            {
                RuleDef r = RuleList[i];
                if (r == null || !r.Enabled) continue;
                if (!Listens(r, triggerIndex)) continue;
                if (now < r.IgnoreUntil) continue;          // own delayed steps in flight
                // With a 3-second cooldown, a rule last fired at t=10 is skipped at t=12 and can
                // fire again from t=13.
                if (now - r.LastFired < r.Cooldown) continue;
                if (triggerIndex == 28 && !ItemMatches(item, r.ItemName)) continue;
                if (!ConditionsPass(r, cause)) continue;
                // Range(0, 100) gives 0 to 99, and the rule runs when the roll is below Chance. A
                // chance of 20 therefore passes on 20 of the 100 values.
                if (r.Chance < 100 && UnityEngine.Random.Range(0, 100) >= r.Chance) continue;
                Execute(r, causeActor);
            }
        }

        private static bool ConditionsPass(RuleDef r, PlayerAvatar cause)
        {
            for (int i = 0; i < r.Conditions.Count; i++)
                if (!CheckCondition(r.Conditions[i], cause)) return false;
            return true;
        }

        /// <summary>
        /// Turns the step list into codes and running offsets, stamps the rule's bookkeeping, runs
        /// the plan here, and in a room sends the same plan to everyone else.
        /// </summary>
        private static void Execute(RuleDef r, int targetActor)
        {
            if (r.Steps.Count == 0) return;
            float now = Time.unscaledTime;

            int n = Math.Min(r.Steps.Count, MaxSteps);
            int[] codes = new int[n];
            float[] offsets = new float[n];
            float total = 0f;
            for (int i = 0; i < n; i++)
            {
                RuleStep s = r.Steps[i];
                // Negative delays count as zero. Delays of 0, 1 and 0.5 give offsets 0, 1 and 1.5,
                // so each step waits after the one above it.
                total += Mathf.Max(0f, s.Delay);   // delays are on the chain, not on each step
                codes[i] = s.Action;
                offsets[i] = total;
            }

            r.LastFired = now;
            r.Fired++;
            // For offsets ending at 1.5 seconds, the rule ignores its own trigger until 2.25
            // seconds from now, even with zero cooldown, so its delayed steps are not stacked.
            r.IgnoreUntil = now + total + 0.75f;
            if (DebugLog) Log("RULE \"" + r.Name + "\" fired: " + Describe(r) + " (target actor " + targetActor + ")");

            RunPlan(codes, offsets, targetActor);
            // Solo play has nobody to relay to.
            if (!Game.InRoom) return;
            Broadcast(codes, offsets, targetActor);
        }

        /// <summary>
        /// Offsets of 0.001 seconds or less run at once. Later steps are queued with absolute
        /// times, and steps past the 256 cap are dropped and logged.
        /// </summary>
        private static void RunPlan(int[] codes, float[] offsets, int targetActor)
        {
            float now = Time.unscaledTime;
            for (int i = 0; i < codes.Length; i++)
            {
                if (offsets[i] <= 0.001f)
                {
                    RunAction(codes[i], targetActor);
                }
                else if (scheduled.Count < MaxScheduled)
                {
                    scheduled.Add(new Scheduled { At = now + offsets[i], Code = codes[i], Target = targetActor });
                }
                else Log("schedule full (" + MaxScheduled + ") - dropped a delayed step");
            }
        }

        /// <summary>
        /// The index only advances past steps still waiting. A step that runs is removed first, so
        /// the next element slides into the same index.
        /// </summary>
        private static void RunScheduled()
        {
            if (scheduled.Count == 0) return;
            // Leaving a level throws away every pending step, so effects never land in the lobby
            // or the next level.
            if (!Game.InGame) { scheduled.Clear(); return; }
            float now = Time.unscaledTime;
            for (int i = 0; i < scheduled.Count; )
            {
                if (scheduled[i].At > now) { i++; continue; }
                Scheduled s = scheduled[i];
                scheduled.RemoveAt(i);
                RunAction(s.Code, s.Target);
            }
        }

        /// <summary>
        /// True when the trigger is the main one or any of the OR triggers.
        /// </summary>
        internal static bool Listens(RuleDef r, int trigger)
        {
            return r.Trigger == trigger || r.OrTriggers.Contains(trigger);
        }

        // ---------- multiplayer relay ----------

        private const int KickAction = 41;
        /// <summary>
        /// Photon event code for rule plans, checked on receive. Every client must use the same
        /// value for plans to be recognized.
        /// </summary>
        private const byte EventCode = 191;
        /// <summary>
        /// Upper bound on queued delayed steps across all rules and remote plans combined.
        /// </summary>
        private const int MaxScheduled = 256;
        /// <summary>
        /// The longest offset accepted from the network, 9600 in tenths, clamped so a received plan
        /// cannot queue a step arbitrarily far ahead.
        /// </summary>
        private const float MaxPlanSeconds = 960f;

        /// <summary>
        /// The payload is [count, code, tenths, code, tenths, …, target]. Two steps at 0 and 1.5
        /// seconds with target 3 send [2, a, 0, b, 15, 3], and offsets are rounded to tenths.
        /// </summary>
        private static void Broadcast(int[] codes, float[] offsets, int targetActor)
        {
            try
            {
                int n = codes.Length;
                object[] data = new object[n * 2 + 2];
                data[0] = n;
                for (int i = 0; i < n; i++)
                {
                    data[1 + i * 2] = codes[i];
                    data[2 + i * 2] = Mathf.RoundToInt(offsets[i] * 10f);
                }
                data[n * 2 + 1] = targetActor;
                // Sent only to the others because the sender has already run the plan itself.
                RaiseEventOptions opts = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
                PhotonNetwork.RaiseEvent(EventCode, data, opts, SendOptions.SendReliable);
            }
            catch (Exception e) { Plugin.LogWarn("Rules broadcast failed: " + e.Message); }
        }

        /// <summary>
        /// Replays another player's plan here after validating it. A plan with a wrong count, a
        /// length that does not match the count, or an unknown action code is dropped whole.
        /// </summary>
        private static void OnEvent(EventData ev)
        {
            if (ev == null || ev.Code != EventCode) return;
            if (!Enabled || !Game.InGame) return;
            object[] data = ev.CustomData as object[];
            if (data == null || data.Length < 4) return;

            try
            {
                int n = Convert.ToInt32(data[0]);
                // A count of n means exactly 2n+2 entries, so an 8-entry array is only accepted
                // with a count of 3.
                if (n < 1 || n > MaxSteps || data.Length != n * 2 + 2) return;

                int[] codes = new int[n];
                float[] offsets = new float[n];
                float longest = 0f;
                for (int i = 0; i < n; i++)
                {
                    codes[i] = Convert.ToInt32(data[1 + i * 2]);
                    if (codes[i] < 0 || codes[i] >= ActionNames.Length) return;   // unknown action = other version
                    if (codes[i] == KickAction) codes[i] = -1;                    // never from the network
                    // Tenths are clamped to 0 to 9600, so a received 12000 becomes 960 seconds and
                    // a negative value becomes 0.
                    int tenths = Mathf.Clamp(Convert.ToInt32(data[2 + i * 2]), 0, Mathf.RoundToInt(MaxPlanSeconds * 10f));
                    offsets[i] = tenths / 10f;
                    if (offsets[i] > longest) longest = offsets[i];
                }
                // The target actor is taken as sent. IsLocalTarget on each machine decides whether
                // the targeted steps apply there.
                int target = Convert.ToInt32(data[n * 2 + 1]);

                // Keep our own local detection of the same event quiet for a
                // while so an action is never applied twice.
                suppressUntil = Mathf.Max(suppressUntil, Time.unscaledTime + longest + 1.5f);

                // Received steps go through the same immediate-or-queued path as local ones.
                RunPlan(codes, offsets, target);
            }
            catch { }
        }

        // ---------- save / load ----------

        private const string SharePrefix = "REPOMENU1:";

        /// <summary>
        /// The file sits in the BepInEx config folder. If that path cannot be built, it falls back
        /// to a relative file name.
        /// </summary>
        private static string SavePath
        {
            get
            {
                try { return Path.Combine(Paths.ConfigPath, "RepoMenuRules.json"); }
                catch { return "RepoMenuRules.json"; }
            }
        }

        /// <summary>Make any loaded/shared rule safe: valid indexes, no empty chain.</summary>
        private static void Sanitize(RuleDef r)
        {
            // Clamps every index into its name array and every value into its allowed range, drops
            // nulls and trims lists to their caps. It guarantees at least one step, so nothing
            // read from a file or share code can index outside the arrays.
            if (string.IsNullOrEmpty(r.Name)) r.Name = "Rule";
            if (r.ItemName == null) r.ItemName = "";
            r.Trigger = Mathf.Clamp(r.Trigger, 0, TriggerNames.Length - 1);
            r.Cooldown = Mathf.Clamp(r.Cooldown, 0f, 60f);
            r.Chance = Mathf.Clamp(r.Chance, 1, 100);
            if (r.OrTriggers == null) r.OrTriggers = new List<int>();
            if (r.OrTriggers.Count > MaxOrTriggers) r.OrTriggers.RemoveRange(MaxOrTriggers, r.OrTriggers.Count - MaxOrTriggers);
            for (int o = 0; o < r.OrTriggers.Count; o++) r.OrTriggers[o] = Mathf.Clamp(r.OrTriggers[o], 0, TriggerNames.Length - 1);
            if (r.Conditions == null) r.Conditions = new List<RuleCondition>();
            if (r.Steps == null) r.Steps = new List<RuleStep>();
            r.Conditions.RemoveAll(delegate(RuleCondition c) { return c == null; });
            r.Steps.RemoveAll(delegate(RuleStep s) { return s == null; });
            if (r.Conditions.Count > MaxConditions) r.Conditions.RemoveRange(MaxConditions, r.Conditions.Count - MaxConditions);
            if (r.Steps.Count > MaxSteps) r.Steps.RemoveRange(MaxSteps, r.Steps.Count - MaxSteps);
            foreach (RuleCondition c in r.Conditions)
            {
                c.Kind = Mathf.Clamp(c.Kind, 0, ConditionNames.Length - 1);
                c.Value = Mathf.Clamp(c.Value, 0f, 100f);
            }
            for (int i = 0; i < r.Steps.Count; i++)
            {
                RuleStep s = r.Steps[i];
                // A set And flag on any step but the first zeroes its delay so it runs with the
                // step above. The flag is then cleared, so this happens only once per load.
                if (s.And && i > 0) s.Delay = 0f;   // simultaneous with the step above
                s.And = false;
                s.Action = Mathf.Clamp(s.Action, 0, ActionNames.Length - 1);
                s.Delay = Mathf.Clamp(s.Delay, 0f, 60f);
            }
            if (r.Steps.Count == 0) r.Steps.Add(new RuleStep { Action = 0, Delay = 0f });
            // bookkeeping always starts fresh
            r.Uid = nextUid++;
            // Collapsed on load. LastFired at -9999 makes the first trigger pass the cooldown
            // check at once.
            r.Expanded = false;
            r.LastFired = -9999f;
            r.IgnoreUntil = 0f;
            r.Fired = 0;
        }

        /// <summary>
        /// A missing file, or one without a rule list, leaves the current rules and switch
        /// untouched. Read errors are logged and swallowed, and rules past MaxRules are skipped.
        /// </summary>
        internal static void LoadRules()
        {
            try
            {
                string path = SavePath;
                if (!File.Exists(path)) return;
                RuleFile wrapper = JsonConvert.DeserializeObject<RuleFile>(File.ReadAllText(path));
                if (wrapper == null || wrapper.Rules == null) return;
                Enabled = wrapper.Enabled;
                RuleList.Clear();
                foreach (RuleDef r in wrapper.Rules)
                {
                    if (r == null || RuleList.Count >= MaxRules) continue;
                    Sanitize(r);
                    RuleList.Add(r);
                }
                Plugin.LogInfo("Rules: loaded " + RuleList.Count + " rule(s).");
            }
            catch (Exception e) { Plugin.LogWarn("Rules load failed: " + e.Message); }
        }

        /// <summary>
        /// The on-disk wrapper. Version is written with every save, but nothing shown here reads
        /// it.
        /// </summary>
        [Serializable]
        private class RuleFile
        {
            public int Version = 2;
            public bool Enabled = true;
            public List<RuleDef> Rules = new List<RuleDef>();
        }

        /// <summary>
        /// The code is the fixed prefix followed by the Base64 of the rule's UTF-8 JSON, placed on
        /// the system clipboard.
        /// </summary>
        internal static void CopyShareCode(RuleDef r)
        {
            if (r == null) return;
            try
            {
                string json = JsonConvert.SerializeObject(r);
                GUIUtility.systemCopyBuffer = SharePrefix + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json));
                Commands.Last = "Share code for \"" + r.Name + "\" copied - paste it to a friend.";
            }
            catch (Exception e) { Commands.Last = "Copy failed: " + e.Message; }
        }

        /// <summary>
        /// Rejects text without the prefix and refuses when the list is full. Any decode or parse
        /// error reports a broken code, and the rule is sanitized before it is added.
        /// </summary>
        internal static void ImportFromClipboard()
        {
            try
            {
                string code = (GUIUtility.systemCopyBuffer ?? "").Trim();
                // The prefix comparison is case-sensitive, and leading or trailing whitespace was
                // already trimmed.
                if (!code.StartsWith(SharePrefix)) { Commands.Last = "Clipboard has no RepoMenu rule code."; return; }
                if (RuleList.Count >= MaxRules) { Commands.Last = "Rule list is full (" + MaxRules + ")."; return; }
                string json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(code.Substring(SharePrefix.Length)));
                RuleDef r = JsonConvert.DeserializeObject<RuleDef>(json);
                if (r == null) { Commands.Last = "That rule code is broken."; return; }
                Sanitize(r);
                r.Expanded = true;
                AddRule(r);
                Commands.Last = "Imported rule \"" + r.Name + "\".";
            }
            catch { Commands.Last = "That rule code is broken."; }
        }

        /// <summary>
        /// The dirty flag is cleared before writing, so a failed write is logged but not retried
        /// until the next edit.
        /// </summary>
        internal static void SaveNow()
        {
            dirty = false;
            try
            {
                // The live rule list is serialized as it stands, with the engine switch alongside,
                // as indented JSON.
                RuleFile wrapper = new RuleFile { Enabled = Enabled, Rules = RuleList };
                File.WriteAllText(SavePath, JsonConvert.SerializeObject(wrapper, Formatting.Indented));
            }
            catch (Exception e) { Plugin.LogWarn("Rules save failed: " + e.Message); }
        }

        // ---------- UI ----------

        private static string pickerFilter = "";
        /// <summary>
        /// The filter actually used for matching. It only catches up with the typed text through
        /// Defer, so the visible list changes between frames.
        /// </summary>
        private static string pickerFilterApplied = "";
        /// <summary>
        /// Uid of the rule whose Del button is asking "Sure?", or 0 for none.
        /// </summary>
        private static int confirmDeleteUid;

        private const float TagWidth = 60f;
        private const float RowHeight = 32f;

        /// <summary>
        /// Draws the Rule Builder tab. Every button hands its change to Defer, so the rule list
        /// only changes inside TickEngine and never while it is being looped over here.
        /// </summary>
        internal static void DrawTab()
        {
            Tabs.Section("Rule Builder");
            GUILayout.Label("IF something happens, THEN do things. Rules save automatically and run on their own, and every rule that matches fires (each with its own cooldown).", Theme.Small);
            Enabled = Theme.Switch(Enabled, "Rules engine ON");
            DebugLog = Theme.Switch(DebugLog, "Log rule activity to the BepInEx console");

            if (!Game.InGame) GUILayout.Label("Not in a level right now - rules only fire during a run.", Theme.Small);

            Tabs.Section("Your rules (" + RuleList.Count + "/" + MaxRules + ")");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("+ New rule", GUILayout.Height(36f))) Defer(delegate { AddRule(NewRule()); });
            if (GUILayout.Button("Import from clipboard", GUILayout.Height(36f))) Defer(ImportFromClipboard);
            GUILayout.EndHorizontal();
            // The last command message is shown only when it mentions "rule", so messages meant
            // for other tabs stay out of this one.
            if (!string.IsNullOrEmpty(Commands.Last) && Commands.Last.IndexOf("rule", StringComparison.OrdinalIgnoreCase) >= 0)
                GUILayout.Label(Commands.Last, Theme.Small);

            // Quick starters.
            GUILayout.BeginHorizontal();
            GUILayout.Label("Templates:", Theme.SmallMid, GUILayout.Width(86f), GUILayout.Height(RowHeight));
            for (int i = 0; i < TemplateNames.Length; i++)
            {
                // Copied to a local so each deferred delegate keeps its own template index, not
                // the loop's final value.
                int ti = i;
                if (GUILayout.Button(TemplateNames[i])) Defer(delegate { AddRule(FromTemplate(ti)); });
            }
            GUILayout.EndHorizontal();

            if (RuleList.Count == 0) GUILayout.Label("No rules yet. Press \"+ New rule\" or pick a template.", Theme.Small);
            for (int i = 0; i < RuleList.Count; i++) DrawRule(RuleList[i]);

            GUILayout.Space(6f);
            GUILayout.Label("OR: any one of those events starts the rule. AND: every one of those checks must also be true. THEN waits the chosen time after the step above it (0 = same moment). Actions that say \"Triggering Player\" hit whoever caused the IF (the local player for world events). All players need the same RepoMenu version for rules to sync.", Theme.Small);
        }

        /// <summary>
        /// Button order must match the switch in FromTemplate: 0 Medic, 1 Lucky grab, 2 default
        /// team heal, 3 No guns allowed.
        /// </summary>
        internal static readonly string[] TemplateNames = { "Medic", "Lucky grab", "Team heal on kill", "No guns allowed" };

        /// <summary>
        /// Draws one rule card. GUI.changed is reset around it, so only edits inside this card mark
        /// the rules dirty.
        /// </summary>
        private static void DrawRule(RuleDef r)
        {
            if (r == null) return;
            bool prevChanged = GUI.changed;
            GUI.changed = false;

            GUILayout.BeginVertical(Theme.Card);

            // Title row.
            GUILayout.BeginHorizontal();
            r.Enabled = Theme.Switch(r.Enabled, "", 64f);
            GUILayout.BeginVertical();
            GUILayout.Space(3f);
            GUILayout.BeginHorizontal();
            r.Name = GUILayout.TextField(r.Name ?? "", 32, GUILayout.ExpandWidth(true));
            if (GUILayout.Button("Test", GUILayout.Width(58f))) Defer(delegate { TestRule(r); });
            if (GUILayout.Button("Copy", GUILayout.Width(58f))) Defer(delegate { DuplicateRule(r); });
            if (GUILayout.Button("Share", GUILayout.Width(62f))) Defer(delegate { CopyShareCode(r); });
            // A two-step delete. The first press stores this rule's uid, and a second press while
            // it is stored removes the rule and clears it.
            if (GUILayout.Button(confirmDeleteUid == r.Uid ? "Sure?" : "Del", GUILayout.Width(58f)))
                Defer(delegate
                {
                    if (confirmDeleteUid == r.Uid) { confirmDeleteUid = 0; DeleteRule(r); }
                    else confirmDeleteUid = r.Uid;
                });
            if (GUILayout.Button(r.Expanded ? "Close" : "Edit", GUILayout.Width(64f))) Defer(delegate { r.Expanded = !r.Expanded; });
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();

            // Readable summary.
            GUILayout.Label(Describe(r), Theme.Small);
            string status = r.Enabled ? "ON" : "OFF";
            status += "   -   fired " + r.Fired + "x";
            // Seconds since the last firing, rounded to a whole number.
            if (r.Fired > 0) status += ", last " + (Time.unscaledTime - r.LastFired).ToString("0") + "s ago";
            // Cooling down is judged only from LastFired and Cooldown. The in-flight IgnoreUntil
            // window is not shown here.
            if (r.Enabled && Time.unscaledTime < r.LastFired + r.Cooldown) status += "   (cooling down)";
            GUILayout.Label(status, Theme.Small);

            if (r.Expanded) DrawRuleBody(r);

            GUILayout.EndVertical();
            if (GUI.changed) MarkDirty();
            // The caller's changed flag is kept and combined with this card's, so outer code still
            // sees any change.
            GUI.changed = prevChanged || GUI.changed;
        }

        /// <summary>
        /// Id of the single open dropdown. Opening another picker replaces it, and removals clear
        /// it.
        /// </summary>
        private static string openPicker;
        private static Vector2 pickerScroll;

        /// <summary>
        /// Dropdown with an optional type-to-filter box. Entries equal to Removed are hidden.
        /// </summary>
        // The button label carries the chevron that shows the popup open/closed.
        private static void Picker(string id, int current, string[] options, bool searchable, Action<int> onPick)
        {
            // Shows the current option with an open or closed marker. Pressing it toggles this
            // picker and resets the filter and scroll. When open, it lists options that match the
            // applied filter, skipping Removed entries.
            GUILayout.BeginVertical();
            bool open = openPicker == id;
            string label = (current >= 0 && current < options.Length ? options[current] : "?") + (open ? "   [^]" : "   [v]");
            if (GUILayout.Button(label, Theme.ButtonLeft, GUILayout.ExpandWidth(true)))
            {
                string toggle = id;
                Defer(delegate { openPicker = openPicker == toggle ? null : toggle; pickerFilter = ""; pickerFilterApplied = ""; pickerScroll = Vector2.zero; });
            }
            if (open)
            {
                GUILayout.BeginVertical(Theme.Card);
                if (searchable)
                {
                    pickerFilter = GUILayout.TextField(pickerFilter, 40);
                    // The typed text is committed through Defer, so the matched list changes on
                    // the next tick and the scroll returns to the top.
                    if (pickerFilter != pickerFilterApplied)
                    {
                        string committed = pickerFilter;
                        Defer(delegate { pickerFilterApplied = committed; pickerScroll = Vector2.zero; });
                    }
                }
                string f = pickerFilterApplied.Trim().ToLowerInvariant();
                int matches = 0;
                for (int i = 0; i < options.Length; i++)
                    if (options[i] != Removed && (f.Length == 0 || options[i].ToLowerInvariant().Contains(f))) matches++;
                if (matches == 0)
                {
                    GUILayout.Label("No matches.", Theme.Small);
                }
                else
                {
                    // The list is 36 units per match plus 6, up to 240. Three matches give 114,
                    // while ten would give 366 and are capped at 240.
                    float listHeight = Mathf.Min(240f, matches * 36f + 6f);
                    pickerScroll = GUILayout.BeginScrollView(pickerScroll, GUILayout.Height(listHeight));
                    for (int i = 0; i < options.Length; i++)
                    {
                        if (options[i] == Removed) continue;
                        if (f.Length > 0 && !options[i].ToLowerInvariant().Contains(f)) continue;
                        // Active choice keeps the highlighted face.
                        if (GUILayout.Button(options[i], i == current ? Theme.ButtonLeftActive : Theme.ButtonLeft))
                        {
                            int pick = i;
                            // Picking runs the caller's setter, closes the dropdown and marks the
                            // rules dirty, all on the next tick.
                            Defer(delegate { onPick(pick); openPicker = null; MarkDirty(); });
                        }
                    }
                    GUILayout.EndScrollView();
                }
                GUILayout.EndVertical();
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Edit view of one rule. Pickers and removal buttons use ids built from the rule's uid and
        /// the row position, so each row's dropdown opens on its own.
        /// </summary>
        private static void DrawRuleBody(RuleDef r)
        {
            GUILayout.Space(4f);

            // IF
            GUILayout.BeginHorizontal();
            GUILayout.Label("IF", Theme.Tag, GUILayout.Width(TagWidth), GUILayout.Height(RowHeight));
            Picker("t" + r.Uid, r.Trigger, TriggerNames, true, delegate(int i) { r.Trigger = i; });
            GUILayout.EndHorizontal();

            // OR triggers
            for (int o = 0; o < r.OrTriggers.Count; o++)
            {
                int oi = o;
                GUILayout.BeginHorizontal();
                GUILayout.Label("OR", Theme.Tag, GUILayout.Width(TagWidth), GUILayout.Height(RowHeight));
                // Each OR row's setter writes back into its own slot through the captured row
                // index.
                Picker("o" + r.Uid + "_" + o, r.OrTriggers[o], TriggerNames, true, delegate(int i) { r.OrTriggers[oi] = i; });
                if (GUILayout.Button("x", GUILayout.Width(TagWidth - 26f)))
                    Defer(delegate { r.OrTriggers.RemoveAt(oi); openPicker = null; MarkDirty(); });
                GUILayout.EndHorizontal();
            }

            // Item filter
            if (Listens(r, 28))
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Item", Theme.SmallMid, GUILayout.Width(TagWidth), GUILayout.Height(RowHeight));
                r.ItemName = GUILayout.TextField(r.ItemName ?? "", 40);
                GUILayout.EndHorizontal();
                GUILayout.Label("Matches the item's name (for example: rubber duck).", Theme.Small);
            }

            // AND conditions
            for (int c = 0; c < r.Conditions.Count; c++)
            {
                RuleCondition cond = r.Conditions[c];
                string id = "c" + r.Uid + "_" + c;
                GUILayout.BeginHorizontal();
                GUILayout.Label("AND", Theme.Tag, GUILayout.Width(TagWidth), GUILayout.Height(RowHeight));
                Picker(id, cond.Kind, ConditionNames, false, delegate(int k)
                {
                    // Switching between a percent condition and a count condition resets the
                    // value: 50 for percent and 1 for counts. Switching between two of the same
                    // sort keeps the value.
                    if (k != cond.Kind && ConditionIsPercent(k) != ConditionIsPercent(cond.Kind))
                        cond.Value = ConditionIsPercent(k) ? 50f : 1f;
                    cond.Kind = k;
                });
                if (GUILayout.Button("x", GUILayout.Width(TagWidth - 26f)))
                    Defer(delegate { r.Conditions.Remove(cond); openPicker = null; MarkDirty(); });
                GUILayout.EndHorizontal();
                if (ConditionHasValue(cond.Kind))
                {
                    bool isPct = ConditionIsPercent(cond.Kind);
                    // Percent conditions slide from 1 to 100 and count conditions from 0 to
                    // MaxSteps, in whole steps.
                    cond.Value = Theme.Slider("value", cond.Value, isPct ? 1f : 0f, isPct ? 100f : (float)MaxSteps, "0", 1f, TagWidth);
                }
            }

            GUILayout.BeginHorizontal();
            // A new OR row starts at trigger 1, "Player Takes Damage".
            if (r.OrTriggers.Count < MaxOrTriggers && GUILayout.Button("+ OR event")) Defer(delegate { r.OrTriggers.Add(1); MarkDirty(); });
            if (r.Conditions.Count < MaxConditions && GUILayout.Button("+ AND condition"))
                Defer(delegate { r.Conditions.Add(new RuleCondition { Kind = 0, Value = 50f }); MarkDirty(); });
            GUILayout.EndHorizontal();

            GUILayout.Space(4f);

            // THEN chain
            for (int i = 0; i < r.Steps.Count; i++)
            {
                RuleStep s = r.Steps[i];
                string id = "a" + r.Uid + "_" + i;
                GUILayout.BeginHorizontal();
                GUILayout.Label("THEN", Theme.Tag, GUILayout.Width(TagWidth), GUILayout.Height(RowHeight));
                Picker(id, s.Action, ActionNames, true, delegate(int a) { s.Action = a; });
                // The x button only appears while more than one step exists, so the chain can
                // never be emptied from the UI.
                if (r.Steps.Count > 1 && GUILayout.Button("x", GUILayout.Width(TagWidth - 26f)))
                    Defer(delegate { r.Steps.Remove(s); openPicker = null; MarkDirty(); });
                GUILayout.EndHorizontal();
                s.Delay = Theme.Slider("wait (s)", s.Delay, 0f, 30f, "0.0", 0.5f, TagWidth);
            }
            // Added steps default to action 0 with a one-second wait.
            if (r.Steps.Count < MaxSteps && GUILayout.Button("+ THEN action")) Defer(delegate { r.Steps.Add(new RuleStep { Action = 0, Delay = 1f }); MarkDirty(); });

            GUILayout.Space(4f);
            r.Cooldown = Theme.Slider("cooldown (s)", r.Cooldown, 0f, 30f, "0.0", 0.5f, 96f);
            // The slider's float is cut to an int, and Fire compares the chance against rolls of 0
            // to 99.
            r.Chance = (int)Theme.Slider("chance (%)", r.Chance, 1f, 100f, "0", 1f, 96f);
        }

        /// <summary>
        /// Conditions 0, 1, 5, 6 and 7 take a number, and the rest are yes-or-no checks.
        /// </summary>
        internal static bool ConditionHasValue(int kind)
        {
            return kind == 0 || kind == 1 || kind == 5 || kind == 6 || kind == 7;
        }

        /// <summary>
        /// Only the two health conditions are percentages.
        /// </summary>
        internal static bool ConditionIsPercent(int kind)
        {
            return kind == 0 || kind == 1;
        }
    }
}
