/*
 * Start-up and menu tests drive the plugin through Harness. A fresh load checks the hook report in
 * the load log, and key and click commands open the window and move between its tabs. A settings
 * folder started twice checks that the circus theme is saved and painted again. Each test begins
 * from Harness.Fresh or Harness.Start, so no state carries over from another test.
 */
using System.IO;
using RepoMenu;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void LoaderCreatesThePluginWhichHooksEveryTrigger()
    {
        Harness.Fresh();
        // The load log must report all 26 hooks as applied, so a game method left unpatched fails
        // this test.
        Assert.Contains("[Info   :RepoMenu] Rules: all 26 trigger hooks applied.", Harness.LoadLog);
    }

    [Fact]
    public void MenuKeyOpensTheWindowFiresMenuOpenedAndFreesTheCursor()
    {
        Harness.Fresh();
        var rule = Rules.NewRule();
        rule.Trigger = 27;   // Menu Opened
        Rules.AddRule(rule);
        // Locking and hiding the cursor first lets the test see the menu free it on open and put
        // the locked state back on close.
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;

        var log = Harness.Run("key F1");
        Assert.True(Harness.Shows("Rule Builder"));
        Assert.Contains("RULE \"Rule 1\" fired", log);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Harness.Run("click Camera");
        Assert.True(Harness.Shows("Third-person camera"));
        Harness.Run("click Settings");
        Assert.True(Harness.Shows("Circus menu theme"));

        // A second F1 closes the window, and Fired staying at 1 shows that closing does not fire
        // the Menu Opened rule again.
        Harness.Run("key F1");
        Assert.False(Harness.Shows("Circus menu theme"));
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.Equal(1, rule.Fired);
    }

    [Fact]
    public void CircusThemeSwitchIsSavedAndPaintsAgainAtTheNextStart()
    {
        var dir = Harness.NewFolder();
        // The first start turns the theme on and writes SillyTheme to RepoMenu.cfg in the given
        // folder. The second start reuses that folder and never touches the switch, so the circus
        // textures it draws follow from the saved value.
        var first = Harness.Start(dir, "key F1", "click Settings", "click Circus menu theme", "show");
        Assert.Contains("[texture 416x1440]", first);   // the switch drawn from the circus sheet
        Assert.Contains("SillyTheme = true", File.ReadAllText(Path.Combine(dir, "BepInEx", "config", "RepoMenu.cfg")));

        var second = Harness.Start(dir, "key F1", "click Camera", "click Third-person", "show");
        Assert.Contains("[texture 756x384]", second);   // buttons painted with the circus capsules
        Assert.Contains("[texture 16x96]", second);     // the distance slider painted over
        Assert.Contains("[texture 32x10]", second);     // the frame's bulbs
    }
}
