/*
 * Checks the chat-command layer: Run returns whether a command was sent and writes the outcome to
 * Commands.Last, RunLater queues commands on real time, and Suggest caches its completions until
 * the scene changes. Host status and the loaded scene decide whether a command is refused or has
 * no handler.
 */
using Photon.Pun;
using RepoMenu;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class CommandTests
{
    [Fact]
    public void RunReportsSentRefusedOrNotAvailable()
    {
        Harness.Fresh();
        Assert.Contains("True", Harness.Run("call Commands Run haul 500"));
        // A sent command takes effect at once: the haul becomes 500.
        Assert.Equal(("/haul 500: sent", 500), (Commands.Last, RoundDirector.instance.currentHaul));
        Assert.False(Commands.Run("nope"));
        Assert.Equal("/nope: refused (host only / wrong place / not in a run)", Commands.Last);
        Harness.Run("join 2");
        PhotonNetwork.SetMasterClient(PhotonNetwork.GetPlayer(2));
        Assert.False(Commands.Run("unlock"));
        Assert.StartsWith("/unlock: refused", Commands.Last);
        SceneManager.LoadScene("Main Menu");
        Assert.False(Commands.Run("heal"));
        Assert.Equal("/heal: command handler not available (load into a level first)", Commands.Last);
    }

    [Fact]
    public void RunLaterCountsRealSecondsAndAFailureIsNotRetried()
    {
        Harness.Fresh();
        var health = PlayerAvatar.instance.playerHealth;
        health.health = 40;
        // With game time stopped, the queued commands can only come due if RunLater counts
        // unscaled seconds.
        Time.timeScale = 0f;
        try
        {
            Commands.RunLater("heal", 1f);
            Commands.RunLater("nope", 0.5f);
            Harness.Run("wait 0.6");
            // After 0.6 s only the refused command is due; it is dropped rather than kept, so one
            // command stays pending and health has not moved.
            Assert.Equal((1, "/nope: refused (host only / wrong place / not in a run)"), (Commands.PendingCount, Commands.Last));
            Assert.Equal(40, health.health);
            Harness.Run("wait 0.5");
            Assert.Equal((0, "/heal: sent", 100), (Commands.PendingCount, Commands.Last, health.health));
            Commands.RunLater("hurt", 0.5f);
            Commands.RunLater("heal", 0.5f);
            Harness.Run("wait 0.6");
            // Hurt and heal both come due in the same wait and run in the order they were queued,
            // so heal runs last and health ends at 100.
            Assert.Equal(("/heal: sent", 100), (Commands.Last, health.health));   // due together, run in queued order
        }
        finally { Time.timeScale = 1f; }
    }

    [Fact]
    public void SuggestionsAreKeptUntilTheSceneChanges()
    {
        Harness.Fresh();
        var first = Commands.Suggest("h");
        Assert.Equal(new[] { "haul", "heal", "hurt" }, first);
        Harness.Run("join 2");
        PhotonNetwork.SetMasterClient(PhotonNetwork.GetPlayer(2));
        // Losing the host role does not rebuild the list: the same array comes back.
        Assert.Same(first, Commands.Suggest("h"));
        Assert.Empty(Commands.Suggest("zz"));
        SceneManager.LoadScene("Shop");
        Harness.Run("wait 0.05");
        Assert.Empty(Commands.Suggest("h"));
        LevelBuilder.Build();
        Harness.Run("wait 0.05");
        // After the scene change and the rebuild, haul is no longer offered while the other player
        // hosts.
        Assert.Equal(new[] { "heal", "hurt" }, Commands.Suggest("h"));
    }
}
