/*
 * Checks how rule plans travel between players over Photon event 191. The content is the step
 * count, then an action and a delay in tenths of a second for each step, then the actor number of
 * the triggering player. A received plan runs here with the kick removed and quiets local rules
 * for a while. Host-only actions do nothing when you are not host, and actions aimed at another
 * triggering player go to their machine.
 */
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using RepoMenu;
using UnityEngine;
using Xunit;

public class MultiplayerTests
{
    static PlayerHealth MyHealth => PlayerAvatar.instance.playerHealth;

    [Fact]
    public void AFiredPlanIsRaisedAsEvent191ToTheOthers()
    {
        Harness.Fresh();
        var r = Harness.Rule(20, 0, 43);
        // A 1.5 s delay is sent as 15, in tenths of a second.
        r.Steps[1].Delay = 1.5f;
        Harness.Run("join 2", "call PlayerAvatar[you] JumpRPC");
        var sent = PhotonNetwork.Sent.Last();
        Assert.Equal((byte)191, sent.Code);
        // The content reads as 2 steps, (action 0, 0 s) and (action 43, 1.5 s), triggered by actor
        // 1, which is you.
        Assert.Equal(new object[] { 2, 0, 0, 43, 15, 1 }, (object[])sent.Content);
        Assert.Equal(ReceiverGroup.Others, sent.Options.Receivers);
        Assert.True(sent.Send.Reliability);
    }

    [Fact]
    public void APeersPlanRunsHereWithoutItsKickAndQuietsLocalRules()
    {
        Harness.Fresh();
        var local = Harness.Rule(20, 43);
        MyHealth.health = 50;
        // Player 2 sends two steps for you: action 1 now (+15, so 50 becomes 65) and action 41
        // after 1 s.
        Harness.Run("join 2", "recv 2 191 2 1 0 41 10 2");
        Assert.Equal(65, MyHealth.health);
        var log = Harness.Run("wait 1.1", "call PlayerAvatar[you] JumpRPC");
        // The kick step shows up in the log as code -1, and player 2 stays in the room.
        Assert.Contains("ACTION code -1", log);
        Assert.NotNull(PhotonNetwork.GetPlayer(2));
        // A jump 1.1 s after the peer's plan does not fire the local rule, but a jump 2.6 s after
        // it does.
        Assert.Equal(0, local.Fired);
        Harness.Run("wait 1.5", "call PlayerAvatar[you] JumpRPC");
        Assert.Equal(1, local.Fired);
    }

    [Fact]
    public void MalformedOrUnwantedPeerEventsAreIgnored()
    {
        Harness.Fresh();
        MyHealth.health = 50;
        float quiet = Rules.SuppressedUntil;
        // Wrong event code, too few elements, a step count that disagrees with the length, an
        // action out of range or negative, non-integer content and content that is not an array
        // must all be ignored.
        Harness.Run("join 2", "recv 2 190 1 1 0 1", "recv 2 191 1 1", "recv 2 191 1 1 0 1 9", "recv 2 191 0 1 0 1",
            "recv 2 191 17 1 0 1", "recv 2 191 1 99 0 1", "recv 2 191 1 -1 0 1");
        PhotonNetwork.Deliver(2, 191, new object[] { "one", 1, 0, 1 });
        PhotonNetwork.Deliver(2, 191, "1 1 0 1");
        Rules.Enabled = false;
        Harness.Run("recv 2 191 1 1 0 1");
        Rules.Enabled = true;
        // A valid plan that arrives while rules are off, or while the game state is Outro, is
        // dropped and not replayed once the state returns to Main.
        Harness.Run("set GameDirector currentState Outro", "recv 2 191 1 1 0 1", "set GameDirector currentState Main", "wait 0.1");
        Assert.Equal(50, MyHealth.health);
        // None of the ignored events may start the quiet window for local rules.
        Assert.Equal(quiet, Rules.SuppressedUntil);
    }

    [Fact]
    public void HostOnlyActionsRunOnlyOnTheHost()
    {
        Harness.Fresh();
        Harness.Run("join 2");
        PhotonNetwork.SetMasterClient(PhotonNetwork.GetPlayer(2));
        int valuables = ValuableDirector.instance.valuableList.Count, items = ItemManager.instance.spawnedItems.Count, rpcs = PhotonView.Rpcs.Count;
        // Every action here changes the level when you are host; with player 2 as host, none of
        // them may change anything.
        Rules.TestRule(Harness.Rule(27, 10, 14, 19, 26, 27, 28, 30, 42));
        Harness.Run("wait 0.1");
        Assert.Equal(valuables, ValuableDirector.instance.valuableList.Count);
        Assert.Equal(items, ItemManager.instance.spawnedItems.Count);
        Assert.Equal(rpcs, PhotonView.Rpcs.Count);
        Assert.Equal(2, EnemyDirector.instance.enemiesSpawned.Count);
        Assert.All(EnemyDirector.instance.enemiesSpawned, p => Assert.Equal((EnemyState.Idle, 0f), (p.Enemy.CurrentState, p.Enemy.StateStunned.stunTimer)));
        Assert.All(ValuableDirector.instance.valuableList, v => Assert.Equal(Vector3.zero, v.physGrabObject.rb.linearVelocity));
    }

    [Fact]
    public void TriggeringPlayerActionsRunOnlyOnThatPlayersMachine()
    {
        Harness.Fresh();
        Harness.Rule(20, 0);
        MyHealth.health = 50;
        Harness.Run("join 2", "call PlayerAvatar[Player2] JumpRPC");
        Assert.Equal(50, MyHealth.health);
        // The heal is not applied here; it is sent as one step (action 0, 0 s) for actor 2.
        Assert.Equal(new object[] { 1, 0, 0, 2 }, (object[])PhotonNetwork.Sent.Last().Content);
        // A plan from player 2 naming actor 1 runs on you, so the +30 heal raises health to 80.
        Harness.Run("wait 2", "recv 2 191 1 0 0 1");
        Assert.Equal(80, MyHealth.health);
    }

    [Fact]
    public void KickRemovesAnotherPlayerButNeverYouAndOnlyFromTheHost()
    {
        Harness.Fresh();
        var rule = Harness.Rule(28, 41);
        rule.ItemName = "gun";
        rule.Conditions.Add(new RuleCondition { Kind = 3 });
        Harness.Run("join 2", "join 3");
        var gun = Object.FindObjectsOfType<PhysGrabObject>().First(p => p.name.Contains("Gun"));
        gun.GrabStarted(PhysGrabber.instance);
        // Your own grab of the gun leaves the rule unfired; player 2's grab kicks them.
        Assert.Equal(0, rule.Fired);
        Assert.Contains("KICK Player2", Harness.Run($"call PhysGrabObject[Gun] GrabStartedRPC {LevelBuilder.AddPlayer(2).photonView.ViewID} 2"));
        Assert.Null(PhotonNetwork.GetPlayer(2));
        Assert.DoesNotContain(GameDirector.instance.PlayerList, p => p != null && p.name.Contains("Player2"));

        // A test run has you as the triggering player, so the kick is skipped.
        Assert.Contains("KICK skipped: the triggering player is you.", Harness.During(() => Rules.TestRule(Harness.Rule(27, 41))));
        PhotonNetwork.SetMasterClient(PhotonNetwork.GetPlayer(3));
        Harness.Rule(20, 41);
        // Once player 3 is host, neither a local trigger nor a peer plan kicks them.
        Assert.DoesNotContain("KICK", Harness.Run("wait 1", "call PlayerAvatar[Player3] JumpRPC", "recv 3 191 1 41 0 3"));
        Assert.NotNull(PhotonNetwork.GetPlayer(3));
    }
}
