/*
 * Trigger tests for the rule engine, run through Harness host commands. Hooked game calls, spawns
 * and polled values each fire a numbered trigger. RuleDef counters such as Fired show which rules
 * ran. The tests also pin down the target actor, host-only triggers, OR triggers, condition kinds,
 * cooldown, chance, step delays, and the item-name and modded-item checks that rules rely on.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using RepoMenu;
using UnityEngine;
using Xunit;

public class TriggerTests
{
    /// <summary>One rule per trigger, each playing the scare sound.</summary>
    static Dictionary<int, RuleDef> RulesFor(params int[] triggers) => triggers.ToDictionary(t => t, t => Harness.Rule(t, 43));

    /// <summary>Runs the host commands and checks that exactly these triggers fired.</summary>
    static void Expect(Dictionary<int, RuleDef> rules, string[] commands, params int[] fired)
    {
        // Counters and timers are cleared before every run, so a cooldown, ignore window or firing
        // left over from the previous command cannot hide a firing or fake one. LastFired at -9999
        // puts the last firing far in the past.
        foreach (var r in rules.Values) { r.Fired = 0; r.IgnoreUntil = 0f; r.LastFired = -9999f; }
        Harness.Run(commands);
        // Compares the sorted keys of rules with Fired above zero against the expected triggers,
        // so an extra or a missing firing both fail. With no expected triggers, the commands must
        // fire nothing.
        Assert.Equal(fired.OrderBy(t => t), rules.Where(kv => kv.Value.Fired > 0).Select(kv => kv.Key).OrderBy(t => t));
    }

    static void Expect(Dictionary<int, RuleDef> rules, string command, params int[] fired) => Expect(rules, new[] { command }, fired);

    /// <summary>
    /// The second entry in the spawned list gives tests a specific enemy to hurt directly.
    /// </summary>
    static Enemy SecondEnemy => EnemyDirector.instance.enemiesSpawned[1].Enemy;

    [Fact]
    public void EachHookedGameMethodFiresItsTrigger()
    {
        Harness.Fresh();
        // Every trigger from 0 to 28 gets a rule except 10, 19 and 27; the polled test and the
        // menu test cover those.
        var rules = RulesFor(0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 11, 12, 13, 14, 15, 16, 17, 18, 20, 21, 22, 23, 24, 25, 26, 28);
        // A shot alone fires nothing. Trigger 0 fires only once the gun's last grabber is set to
        // the local player.
        Expect(rules, "call ItemGun ShootRPC");
        Expect(rules, new[] { "set PhysGrabObject[Gun] lastPlayerGrabbing you", "call ItemGun ShootRPC" }, 0);
        // One Hurt call fires both 1 and 9; the next test shows that 9 depends on the third
        // argument.
        Expect(rules, "call PlayerHealth Hurt 10 false 2 false", 1, 9);
        Expect(rules, "call PlayerHealth Heal 5 true", 2);
        Expect(rules, "call EnemyParent SpawnRPC", 3);
        Expect(rules, "call EnemyHealth Hurt 200 0,0,0", 4);
        Expect(rules, new[] { "set GameDirector currentState Start", "call GameDirector gameStateStart" }, 5);
        Expect(rules, "call PlayerAvatar PlayerDeathRPC", 6);
        Expect(rules, "call PlayerAvatar ReviveRPC", 7);
        // A grab always fires 8 and adds one item-specific trigger: 28 for the duck, 17 for the
        // teacup and 16 for a bare rigidbody.
        Expect(rules, "call PhysGrabObject[Duck] GrabStarted x", 8, 28);
        Expect(rules, "call PhysGrabObject[Teacup] GrabStarted x", 8, 17);
        Expect(rules, "call PhysGrabObject[Rigidbody] GrabStarted x", 8, 16);
        Expect(rules, "call PlayerAvatar OutroStartRPC", 11);
        Expect(rules, "call RoundDirector ExtractionCompletedAllRPC", 12);
        Expect(rules, "call PlayerAvatar LandRPC", 14);
        Expect(rules, "call PlayerAvatar TumbleStart", 15);
        Expect(rules, "call EnemyStateStunned Set 3", 18);
        Expect(rules, "call PlayerAvatar JumpRPC", 20);
        Expect(rules, "call PhysGrabObject[Duck] GrabEnded x", 21);
        Expect(rules, "call PlayerAvatar Slide", 22);
        // Slide and SlideRPC both map to trigger 22.
        Expect(rules, "call PlayerAvatar SlideRPC", 22);
        // Trigger 23 needs a wait after the state change, because it is picked up on a later
        // update rather than at the assignment.
        Expect(rules, new[] { "set Enemy CurrentState ChaseBegin", "wait 0.1" }, 23);
        Expect(rules, "call EnemyParent DespawnRPC", 24);
        Expect(rules, "call PhysGrabObjectImpactDetector DestroyObjectRPC true", 25);
        Expect(rules, "call ExtractionPoint DestroyTheFirstPhysObjectsInHaulList", 26);
        // A kazoo spawned from the asset bundle fires 13 after a short wait, while the rubber duck
        // spawned below fires nothing.
        Object.Instantiate(Resources.Load<GameObject>("AssetBundles/kazoo/Item Kazoo"), Vector3.zero, Quaternion.identity);
        Expect(rules, "wait 0.1", 13);
        Object.Instantiate(Resources.Load<GameObject>("Items/Item Rubber Duck"), Vector3.zero, Quaternion.identity);
        Expect(rules, "wait 0.1");
    }

    [Fact]
    public void HurtAndHealCountOnlyRealChangesAndAnEnemyAttackNeedsAnEnemy()
    {
        Harness.Fresh();
        var rules = RulesFor(1, 2, 9);
        // A Hurt of 0 changes nothing, so it fires nothing.
        Expect(rules, "call PlayerHealth Hurt 0 false 2 false");
        // With -1 as the third argument only 1 fires; with 0, or with 2 in the test above, trigger
        // 9 fires as well.
        Expect(rules, "call PlayerHealth Hurt 10 false -1 false", 1);
        Expect(rules, "call PlayerHealth Hurt 10 false 0 false", 1, 9);
        Expect(rules, "call PlayerHealth Heal 0 true");
        // After the two 10-point hurts, the first Heal 50 raises health and fires 2. The second
        // changes nothing, so it stays quiet.
        Expect(rules, "call PlayerHealth Heal 50 true", 2);
        Expect(rules, "call PlayerHealth Heal 50 true");
    }

    [Fact]
    public void EnemyDeathNamesWhoHurtItLastForTenSeconds()
    {
        Harness.Fresh();
        Harness.Rule(4, 43);
        // Player2 hurts the enemy through a HurtCollider, so the kill that follows names actor 2.
        Harness.Run("join 2", "set HurtCollider playerCausingHurt Player2", "call HurtCollider EnemyHurt x");
        Assert.Contains("(target actor 2)", Harness.Run("call EnemyHealth Hurt 200 0,0,0"));

        // The same collider, still set to Player2, hits the second enemy. After 10.2 seconds the
        // ten-second window has passed, so that kill falls back to actor 1.
        Object.FindObjectOfType<HurtCollider>().EnemyHurt(SecondEnemy);
        Harness.Run("wait 10.2");
        Assert.Contains("(target actor 1)", Harness.During(() => SecondEnemy.Health.Hurt(200, Vector3.zero)));
    }

    [Fact]
    public void RemoteGrabCountsOnlyWhenItsSenderOwnsTheGrabber()
    {
        Harness.Fresh();
        var rules = RulesFor(8);
        var other = LevelBuilder.AddPlayer(2).photonView.ViewID;
        var mine = PlayerAvatar.instance.photonView.ViewID;
        // The last argument is the sender's actor number. The grab counts only when the sender is
        // 2, the owner of Player2's view. A wrong sender does not count, and neither does the
        // local player's own view on this path.
        Expect(rules, $"call PhysGrabObject[Duck] GrabStartedRPC {other} 3");
        Expect(rules, $"call PhysGrabObject[Duck] GrabStartedRPC {mine} 1");
        Expect(rules, $"call PhysGrabObject[Duck] GrabStartedRPC {other} 2", 8);
        // Once Player2 is master, the same grab no longer counts here.
        PhotonNetwork.SetMasterClient(PhotonNetwork.GetPlayer(2));
        Expect(rules, $"call PhysGrabObject[Duck] GrabStartedRPC {other} 2");
    }

    [Fact]
    public void OnlyYourOwnTumbleAndFreshStunsAndChasesCount()
    {
        Harness.Fresh();
        var rules = RulesFor(15, 18, 23);
        Harness.Run("join 2");
        // Player2's tumble is ignored; only the local avatar's tumble fires 15.
        Expect(rules, "call PlayerAvatar[Player2] TumbleStart");
        Expect(rules, "call PlayerAvatar[you] TumbleStart", 15);
        // A stun of 0 fires nothing. A stun of 3 fires 18 once, and repeating it while the enemy
        // is still stunned does not fire again.
        Expect(rules, "call EnemyStateStunned Set 0");
        Expect(rules, "call EnemyStateStunned Set 3", 18);
        Expect(rules, "call EnemyStateStunned Set 3");
        Expect(rules, new[] { "set Enemy CurrentState ChaseBegin", "wait 0.05" }, 23);
        // A further wait does not fire the chase trigger again while the state stays ChaseBegin.
        Expect(rules, "wait 0.1");
    }

    [Fact]
    public void AChaseNamesThePlayerNearestTheEnemyAtItsStart()
    {
        Harness.Fresh();
        Harness.Rule(23, 43);
        // Player2 stands at 10,0,9, nearer the Crawler, so the chase names actor 2. Swapping the
        // two positions and idling for 1.5 s lets the next chase name actor 1.
        Harness.Run("join 2", "set PlayerAvatar[Player2] transform.position 10,0,9");
        Assert.Contains("(target actor 2)", Harness.Run("set Enemy[Crawler] CurrentState ChaseBegin", "wait 0.1"));
        Harness.Run("set Enemy[Crawler] CurrentState Idle", "set PlayerAvatar[Player2] transform.position 0,0,0", "set PlayerAvatar[you] transform.position 10,0,9", "wait 1.5");
        Assert.Contains("(target actor 1)", Harness.Run("set Enemy[Crawler] CurrentState ChaseBegin", "wait 0.1"));
    }

    [Fact]
    public void HostOnlyTriggersStayQuietOnAPeer()
    {
        Harness.Fresh();
        var rules = RulesFor(3, 4, 5, 13, 18, 20, 23, 24, 25, 26, 29);
        // The one-second timer rule gets 2.5 s inside the run below, yet it must not fire on a
        // peer.
        rules[29].TimerSeconds = 1f;
        Harness.Run("join 2");
        PhotonNetwork.SetMasterClient(PhotonNetwork.GetPlayer(2));
        Object.Instantiate(Resources.Load<GameObject>("AssetBundles/kazoo/Item Kazoo"), Vector3.zero, Quaternion.identity);
        // Every host-only call, state change and wait runs with Player2 as master, and only the
        // jump, trigger 20, fires.
        Expect(rules, new[] { "call EnemyParent SpawnRPC", "call EnemyHealth Hurt 200 0,0,0", "set GameDirector currentState Start",
            "call GameDirector gameStateStart", "call EnemyStateStunned Set 3", "set Enemy[Enable] CurrentState ChaseBegin",
            "call EnemyParent DespawnRPC", "call PhysGrabObjectImpactDetector DestroyObjectRPC true",
            "call ExtractionPoint DestroyTheFirstPhysObjectsInHaulList", "wait 2.5", "call PlayerAvatar JumpRPC" }, 20);
    }

    [Fact]
    public void OrEventsStartARuleAndEveryConditionKindIsChecked()
    {
        Harness.Fresh();
        var or = Harness.Rule(20, 43);
        // Trigger 14 is added as an OR event, so a landing starts a rule whose main trigger is the
        // jump.
        or.OrTriggers.Add(14);
        Harness.Run("call PlayerAvatar LandRPC");
        Assert.Equal(1, or.Fired);
        Rules.RuleList.Clear();

        // Eleven jump rules, one for each condition kind from 0 to 10, take 50 for kinds 0 and 1,
        // 1 for kind 6 and 2 for the rest. The four runs below trace which kinds pass at full
        // health, at 40 health after an enemy death, on Player2's jump, and once Player2 is
        // master.
        var rules = Enumerable.Range(0, 11).ToDictionary(k => k, k =>
        {
            var r = Harness.Rule(20, 43);
            r.Conditions.Add(new RuleCondition { Kind = k, Value = k == 0 || k == 1 ? 50f : k == 6 ? 1f : 2f });
            return r;
        });
        Expect(rules, "call PlayerAvatar JumpRPC", 1, 2, 4, 5);
        Expect(rules, new[] { "set PlayerHealth health 40", "call EnemyHealth Hurt 200 0,0,0", "call PlayerAvatar JumpRPC" }, 0, 2, 4, 6);
        Harness.Run("join 2");
        Expect(rules, "call PlayerAvatar[Player2] JumpRPC", 1, 3, 4, 6, 7, 8);
        PhotonNetwork.SetMasterClient(PhotonNetwork.GetPlayer(2));
        Expect(rules, "call PlayerAvatar[Player2] JumpRPC", 1, 3, 6, 7, 8, 9, 10);
    }

    [Fact]
    public void CooldownChanceAndTheRunningPlanHoldARuleBack()
    {
        Harness.Fresh();
        var cool = Harness.Rule(20, 43);
        cool.Cooldown = 2f;
        var planned = Harness.Rule(20, 43, 43);
        planned.Steps[1].Delay = 2f;
        // At 1 s, the 2 s cooldown holds one rule and the unfinished two-step plan holds the
        // other.
        Harness.Run("call PlayerAvatar JumpRPC", "wait 1", "call PlayerAvatar JumpRPC");
        Assert.Equal((1, 1), (cool.Fired, planned.Fired));
        // By 2.8 s both the cooldown and the plan have ended, so each rule fires a second time.
        Harness.Run("wait 1.8", "call PlayerAvatar JumpRPC");
        Assert.Equal((2, 2), (cool.Fired, planned.Fired));
        Rules.RuleList.Clear();

        // Seed 7 makes the chance draws repeatable. Forty jumps at 50 percent should land well
        // inside 8 to 32, while the rule without a chance fires every time.
        Random.InitState(7);
        var half = Harness.Rule(20, 43);
        half.Chance = 50;
        var always = Harness.Rule(20, 43);
        for (int i = 0; i < 40; i++)
        {
            // Each jump needs IgnoreUntil cleared first, or the second jump onward could be held
            // back.
            half.IgnoreUntil = always.IgnoreUntil = 0f;
            Harness.Run("call PlayerAvatar JumpRPC");
        }
        Assert.Equal(40, always.Fired);
        Assert.InRange(half.Fired, 8, 32);
    }

    [Fact]
    public void ItemNamesMatchWhateverTheCaseSpacingOrSymbols()
    {
        Harness.Fresh();
        PhysGrabObject Grab(string name) => Object.FindObjectsOfType<PhysGrabObject>().First(p => p.name.Contains(name));
        var duck = Grab("Duck");
        // Matching ignores case, underscores, hyphens and parentheses, and a single word of the
        // name is enough.
        foreach (var name in new[] { "rubber duck", "RUBBER_DUCK", "(rubber-duck)", "duck", "item rubber" })
            Assert.True(Rules.ItemMatches(duck, name), name);
        Assert.False(Rules.ItemMatches(duck, "gun"));
        // A name made only of separators matches nothing, and neither does a null object.
        Assert.False(Rules.ItemMatches(duck, " _ "));
        Assert.False(Rules.ItemMatches(null, "duck"));
        Assert.True(Rules.ItemMatches(Grab("Teacup"), "teacup"));
        Assert.False(Rules.ItemMatches(Grab("Teacup"), "vase"));
    }

    [Fact]
    public void ModdedItemsComeFromABundleOrTheAssetBundlesFolder()
    {
        Harness.Fresh();
        var kazoo = Resources.Load<GameObject>("AssetBundles/kazoo/Item Kazoo").GetComponent<ItemAttributes>();
        var duck = Resources.Load<GameObject>("Items/Item Rubber Duck").GetComponent<ItemAttributes>();
        Assert.True(Rules.IsModdedItem(kazoo));
        Assert.False(Rules.IsModdedItem(duck));
        Assert.False(Rules.IsModdedItem(null));
        // With the bundle cleared, the kazoo still counts as modded through its AssetBundles path.
        // Moving it under Items makes it count as built in.
        kazoo.item.prefab.Bundle = null;
        Assert.True(Rules.IsModdedItem(kazoo));
        kazoo.item.prefab.ResourcePath = "Items/Item Kazoo";
        Assert.False(Rules.IsModdedItem(kazoo));
    }

    [Fact]
    public void EachStepWaitsItsDelayAfterTheOneAboveAndLeavingTheLevelDropsThem()
    {
        Harness.Fresh();
        // Three steps of action 45, each of which takes 25 health here: the first step at once,
        // the second 1 s later and the third 0.5 s after that. Health traces 100, 75, 50, 25.
        var r = Harness.Rule(20, 45, 45, 45);
        r.Steps[1].Delay = 1f;
        r.Steps[2].Delay = 0.5f;
        var health = PlayerAvatar.instance.playerHealth;
        Harness.Run("call PlayerAvatar JumpRPC");
        Assert.Equal(75, health.health);
        Harness.Run("wait 0.9");
        Assert.Equal(75, health.health);
        Harness.Run("wait 0.2");
        Assert.Equal(50, health.health);
        Harness.Run("wait 0.5");
        Assert.Equal(25, health.health);

        health.health = 100;
        // The first step fires at once and drops health to 75. Entering Outro then drops the two
        // pending steps, so health is still 75 after 2 s back in Main.
        Harness.Run("wait 1", "call PlayerAvatar JumpRPC", "set GameDirector currentState Outro", "wait 0.1", "set GameDirector currentState Main", "wait 2");
        Assert.Equal(75, health.health);
    }

    [Fact]
    public void NothingFiresWithTheEngineOffOrOutsideALevelAndTheLogFollowsItsSwitch()
    {
        Harness.Fresh();
        var r = Harness.Rule(20, 43);
        Rules.Enabled = false;
        Harness.Run("call PlayerAvatar JumpRPC");
        Rules.Enabled = true;
        Harness.Run("set GameDirector currentState Outro", "call PlayerAvatar JumpRPC", "set GameDirector currentState Main");
        // Neither the jump with the engine off nor the jump during Outro counted.
        Assert.Equal(0, r.Fired);

        Rules.DebugLog = false;
        // With DebugLog off the jump still fires, as the count of 2 below shows, but it writes no
        // [Rules] lines.
        Assert.DoesNotContain("[Rules]", Harness.Run("call PlayerAvatar JumpRPC"));
        Rules.DebugLog = true;
        r.IgnoreUntil = 0f;
        var log = Harness.Run("call PlayerAvatar JumpRPC");
        Assert.Equal(2, r.Fired);
        Assert.Contains("[Rules] RULE \"Rule 1\" fired: IF Player Jumps  THEN Scare Sound For Everyone (target actor 1)", log);
        Assert.Contains("[Rules] ACTION Scare Sound For Everyone (target actor 1, applies to me = True)", log);
    }

    [Fact]
    public void PolledTriggersFireOncePerCrossing()
    {
        Harness.Fresh();
        var rules = RulesFor(10, 19, 29, 30, 31, 32);
        // The 2 s timer fires only on the crossing. While disabled it does not fire, and after
        // re-enabling it counts a full 2 s again.
        rules[29].TimerSeconds = 2f;
        Expect(rules, "wait 1.9");
        Expect(rules, "wait 0.2", 29);
        rules[29].Enabled = false;
        Expect(rules, "wait 3");
        rules[29].Enabled = true;
        Expect(rules, "wait 1.9");
        Expect(rules, "wait 0.2", 29);
        rules[29].Enabled = false;
        rules.Remove(29);
        // A haul of 2000 fires 30 once. Rising to 2500 does not fire it again, but dropping to 0
        // and rising to 1500 fires it anew.
        Expect(rules, new[] { "set RoundDirector currentHaul 2000", "wait 0.1" }, 30);
        Expect(rules, new[] { "set RoundDirector currentHaul 2500", "wait 0.1" });
        Expect(rules, new[] { "set RoundDirector currentHaul 0", "wait 0.1", "set RoundDirector currentHaul 1500", "wait 0.1" }, 30);
        // Health 20 fires 19 once. Going lower does not fire it again until health has gone back
        // up.
        Expect(rules, new[] { "set PlayerHealth health 20", "wait 0.1" }, 19);
        Expect(rules, new[] { "set PlayerHealth health 10", "wait 0.1" });
        Expect(rules, new[] { "set PlayerHealth health 100", "wait 0.1", "set PlayerHealth health 5", "wait 0.1" }, 19);
        // A join fires 31 and names the new actor 2, and a leave fires 32.
        Assert.Contains("(target actor 2)", Harness.Run("join 2"));
        Assert.Equal(1, rules[31].Fired);
        Expect(rules, "leave 2", 32);
        Expect(rules, "call EnemyHealth Hurt 200 0,0,0");
        // Killing the first enemy fires nothing; trigger 10 fires after a short wait once the
        // second enemy dies too.
        SecondEnemy.Health.Hurt(200, Vector3.zero);
        Expect(rules, "wait 0.05", 10);
    }
}
