/*
 * Drives the rule-builder window through the example host's key, click, type, scroll and slider
 * commands and checks the resulting rule list. It also covers saving to the rules JSON after a
 * short quiet moment and at quit, import and export of share codes, test runs, and clamping of
 * every value read from the file. Harness.Slide and ClickEmptyField find controls through the
 * labels and rectangles GUIPasses recorded on the last draw.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using RepoMenu;
using UnityEngine;
using Xunit;

public class RuleBuilderTests
{
    static string RulesFile => Path.Combine(Paths.ConfigPath, "RepoMenuRules.json");
    static string[] Names => Rules.RuleList.Select(r => r.Name).ToArray();

    static void ClickEmptyField()
    {
        // The first drawn element with empty text is the picker's search field.
        var field = GUIPasses.Drawn.First(d => d.Text == "").Rect;
        Harness.Run(FormattableString.Invariant($"at {field.center.x} {field.center.y}"));
    }

    [Fact]
    public void NewRuleIsEditedWithPickersAndSlidersAndSavedAfterAQuietMoment()
    {
        Harness.Fresh();
        File.Delete(RulesFile);
        Harness.Run("key F1", "click + New rule", "click Player Takes Damage   [v]");
        ClickEmptyField();
        Harness.Run("type jump");
        Assert.True(Harness.Shows("Player Jumps"));
        Assert.False(Harness.Shows("Player Heals"));
        Harness.Run("click Player Jumps");
        // Halfway along the cooldown slider gives 15 s.
        Harness.Slide("cooldown (s)", 0.5f);

        var rule = Rules.RuleList.Single();
        Assert.Equal(20, rule.Trigger);
        Assert.Equal(15f, rule.Cooldown);
        // Edits are not saved at once; the file appears only after the 1.6 s wait.
        Assert.False(File.Exists(RulesFile));
        Harness.Run("wait 1.6");
        Assert.Contains("\"Trigger\": 20", File.ReadAllText(RulesFile));
    }

    [Fact]
    public void ListButtonsCopyMoveDeleteSwitchAndFoldRules()
    {
        Harness.Fresh();
        Harness.Run("key F1", "click Medic", "click Lucky grab", "click Copy");
        Assert.Equal(new[] { "Medic", "Medic copy", "Lucky grab" }, Names);
        Harness.Run("click Move down");
        Assert.Equal(new[] { "Medic copy", "Medic", "Lucky grab" }, Names);
        // The third Move up button belongs to the third row, so Lucky grab moves above Medic.
        Harness.Run("click Move up 3");
        Assert.Equal(new[] { "Medic copy", "Lucky grab", "Medic" }, Names);
        Harness.Run("click Move up");
        Assert.Equal(new[] { "Medic copy", "Lucky grab", "Medic" }, Names);

        // Del alone only asks for confirmation; the rule goes only after Sure? is clicked.
        Harness.Run("click Del");
        Assert.Equal(3, Rules.RuleList.Count);
        Harness.Run("click Sure?");
        Assert.Equal(new[] { "Lucky grab", "Medic" }, Names);

        Harness.Run("click Turn all OFF");
        Assert.All(Rules.RuleList, r => Assert.False(r.Enabled));
        Harness.Run("click Turn all ON");
        Assert.All(Rules.RuleList, r => Assert.True(r.Enabled));
        Harness.Run("click Close all");
        Assert.All(Rules.RuleList, r => Assert.False(r.Expanded));
        Harness.Run("click Edit 2");
        Assert.True(Rules.RuleList[1].Expanded);

        Harness.Run("wait 1.6", "click Rules engine ON", "click Log rule activity");
        Assert.False(Rules.Enabled);
        Assert.False(Rules.DebugLog);
        Harness.Run("wait 1.6");
        Assert.Contains("\"Enabled\": false", File.ReadAllText(RulesFile));
    }

    [Fact]
    public void RuleRowsAddAndRemoveEventsChecksStepsAndShowTheirFields()
    {
        Harness.Fresh();
        Harness.Run("key F1", "click + New rule", "click + OR event", "click + AND condition", "click + THEN action");
        var r = Rules.RuleList.Single();
        Assert.Equal(new[] { 1 }, r.OrTriggers);
        Assert.Single(r.Conditions);
        Assert.Equal(2, r.Steps.Count);
        // The value slider at its left end gives 1, not 0.
        Harness.Slide("value", 0f);
        Assert.Equal(1f, r.Conditions[0].Value);
        // The second wait slider, halfway along, sets the new step's delay to 30 s.
        Harness.Slide("wait (s)", 0.5f, 2);
        Assert.Equal(30f, r.Steps[1].Delay);
        Harness.Run("click Triggering player health is below (%)   [v]");
        var list = GUIPasses.Drawn.First(d => d.Text == "Enemies alive: at least").Rect;
        Harness.Run(FormattableString.Invariant($"scroll {list.center.x} {list.center.y} 30"), "click I am NOT the host");
        Assert.Equal(10, r.Conditions[0].Kind);

        Harness.Run("click \"x\"");
        Assert.Empty(r.OrTriggers);
        Harness.Run("click \"x\"");
        Assert.Empty(r.Conditions);
        // The first x now belongs to the first step, so the second one is clicked; once a single
        // step is left it has no x.
        Harness.Run("click \"x\" 2");
        Assert.Single(r.Steps);
        Assert.DoesNotContain(GUIPasses.Drawn, d => d.Text == "x");   // the last step stays

        Harness.Run("click Player Takes Damage   [v]");
        ClickEmptyField();
        // The typed text ends up as the rule's item name, gun.
        Harness.Run("type specific", "click Player Picks Up Specific Item", "click rubber duck 2", "type gun");
        Assert.Equal("gun", r.ItemName);
        Harness.Run("click Player Picks Up Specific Item   [v]");
        ClickEmptyField();
        Harness.Run("type timer", "click Every X Seconds");
        Harness.Slide("every (s)", 0f);
        Assert.Equal(1f, r.TimerSeconds);
        // The every slider at its left end gives a 1 s timer, which the rule description shows.
        Assert.Contains("(every 1s)", Rules.Describe(r));
    }

    [Fact]
    public void ShareCodeImportsACopyAndOtherClipboardsAreRefused()
    {
        Harness.Fresh();
        Harness.Run("key F1", "click Medic", "click Share");
        // A share code starts with REPOMENU1: and goes to the system clipboard.
        Assert.StartsWith("REPOMENU1:", GUIUtility.systemCopyBuffer);
        Assert.True(Harness.Shows("Share code for rule \"Medic\" copied"));
        Harness.Run("click Import from clipboard");
        Assert.Equal(new[] { "Medic", "Medic" }, Names);
        Assert.Equal(30f, Rules.RuleList[1].Conditions[0].Value);

        Harness.Run("clip hello", "click Import from clipboard");
        Assert.True(Harness.Shows("Clipboard has no RepoMenu rule code."));
        Harness.Run("clip REPOMENU1:%%%", "click Import from clipboard");
        Assert.True(Harness.Shows("That rule code is broken."));
        // A code whose payload decodes to null adds no rule, so the count stays at 2.
        Harness.Run("clip REPOMENU1:" + Convert.ToBase64String(Encoding.UTF8.GetBytes("null")), "click Import from clipboard");
        Assert.Equal(2, Rules.RuleList.Count);
    }

    [Fact]
    public void TestRunsTheRuleOnYouAndOnlyInsideALevel()
    {
        Harness.Fresh();
        // The hurt takes health from 100 to 50, and the new rule's default step heals you to 80
        // when tested.
        Harness.Run("call PlayerHealth Hurt 50 false -1 false", "key F1", "click + New rule", "click Test");
        Assert.Equal(80, PlayerAvatar.instance.playerHealth.health);
        Assert.True(Harness.Shows("Rule test: ran \"Rule 1\" on you."));

        Harness.Run("set GameDirector currentState Outro", "wait 1", "click Test");
        Assert.True(Harness.Shows("Rule test: load into a level first."));
        Assert.Equal(80, PlayerAvatar.instance.playerHealth.health);
    }

    [Fact]
    public void RulesAreSavedAtQuitAndLoadedAtTheNextStart()
    {
        var dir = Harness.NewFolder();
        // Each Start is a separate process in the same folder, so the second can only see what the
        // first saved at quit.
        Harness.Start(dir, "key F1", "click Medic", "click Rules engine ON");
        var next = Harness.Start(dir, "get Rules Enabled", "key F1", "show");
        Assert.Contains("Rules: loaded 1 rule(s).", next);
        Assert.Contains("False", next);
        Assert.Contains("IF Player Takes Damage  AND their health is below 30%  THEN Heal Triggering Player +30", next);
    }

    [Fact]
    public void LoadingClampsEveryValueIntoRange()
    {
        Harness.Fresh();
        File.WriteAllText(RulesFile, "{\"Enabled\":true,\"Rules\":[null,{\"Name\":\"\",\"ItemName\":null,\"Trigger\":99,\"Cooldown\":-5,"
            + "\"Chance\":500,\"TimerSeconds\":0,\"OrTriggers\":[-3,1,2,3,4,5,6,7],\"Conditions\":[{\"Kind\":50,\"Value\":500},null],"
            + "\"Steps\":[{\"Action\":2,\"Delay\":5},{\"Action\":99,\"Delay\":99,\"And\":true}]},{\"Chance\":-1,\"TimerSeconds\":99999,\"Steps\":[]}]}");
        Rules.LoadRules();

        var a = Rules.RuleList[0];
        Assert.Equal(2, Rules.RuleList.Count);
        // The null entry is dropped, the empty name becomes Rule, a null item name becomes empty,
        // trigger 99 becomes 32, cooldown -5 becomes 0, chance 500 becomes 100 and a zero timer
        // becomes 30.
        Assert.Equal(("Rule", "", 32, 0f, 100, 30f), (a.Name, a.ItemName, a.Trigger, a.Cooldown, a.Chance, a.TimerSeconds));
        // The -3 becomes 0 and the list is cut to its first six entries.
        Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, a.OrTriggers);
        Assert.Equal((10, 100f), (a.Conditions.Single().Kind, a.Conditions[0].Value));
        // Action 99 becomes 46 and delay 99 becomes 0 on that step, while the first step keeps its
        // 5 s delay.
        Assert.Equal((46, 0f), (a.Steps[1].Action, a.Steps[1].Delay));
        Assert.Equal(5f, a.Steps[0].Delay);
        var b = Rules.RuleList[1];
        // The second rule's chance -1 becomes 1, its timer 99999 becomes 3600, and its empty step
        // list gets one step.
        Assert.Equal((1, 3600f, 1), (b.Chance, b.TimerSeconds, b.Steps.Count));
        Assert.NotEqual(a.Uid, b.Uid);
    }
}
