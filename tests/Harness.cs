using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Photon.Pun;
using RepoMenu;
using UnityEngine;

/// <summary>
/// The plug-in is loaded once per test run by the mod-loader stand-in, as the example host does;
/// each test starts from a fresh level with no rules.
/// </summary>
static class Harness
{
    static Host host;
    static readonly StringWriter output = new StringWriter();
    internal static string LoadLog { get; private set; }

    internal static void Fresh()
    {
        if (host == null)
        {
            Directory.SetCurrentDirectory(NewFolder());
            Console.SetOut(output);
            host = new Host();
            LoadLog = output.ToString();
        }
        foreach (var p in PhotonNetwork.PlayerListOthers) LevelBuilder.RemovePlayer(p.ActorNumber);
        Rules.RuleList.Clear();
        Run(Tabs.Open ? "key F1" : "wait 0", "key F1", "click If / Then", "key F1");
        Rules.Enabled = Rules.DebugLog = true;
        Features.GodMode = Wanted.OrbitOn = Wanted.OrbitValuables = false;
        GUIUtility.systemCopyBuffer = Commands.Last = "";
        LevelBuilder.Build();
        while (Time.unscaledTime < Rules.SuppressedUntil) EngineHost.Frame();
        EngineHost.Frame();
        output.GetStringBuilder().Clear();
    }

    internal static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "repomenu-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Runs example host commands; returns what they and the plug-in printed.</summary>
    internal static string Run(params string[] lines)
    {
        int from = output.GetStringBuilder().Length;
        foreach (var line in lines) host.Exec(line);
        return output.ToString().Substring(from);
    }

    /// <summary>What the plug-in printed while the game did something.</summary>
    internal static string During(Action act)
    {
        int from = output.GetStringBuilder().Length;
        act();
        return output.ToString().Substring(from);
    }

    /// <summary>Starts the example host as its own process in the folder and feeds it the script.</summary>
    internal static string Start(string dir, params string[] lines)
    {
        var psi = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Example.dll") + "\"")
        { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
        using var p = Process.Start(psi);
        p.StandardInput.Write(string.Join("\n", lines) + "\n");
        p.StandardInput.Close();
        string text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return text;
    }

    /// <summary>Clicks the slider of a Theme.Slider row at the fraction of its length.</summary>
    internal static void Slide(string label, float fraction, int n = 1)
    {
        var all = GUIPasses.Drawn.Where(d => !d.IsTexture).ToList();
        int i = all.FindIndex(d => d.Text == label);
        for (int k = 1; k < n; k++) i = all.FindIndex(i + 1, d => d.Text == label);
        Rect from = all[i].Rect, to = all[i + 1].Rect;
        float x = from.xMax + 4f + fraction * (to.x - from.xMax - 8f);
        Run(FormattableString.Invariant($"at {x} {from.y + 5f}"));
    }

    /// <summary>A rule with the trigger and these actions, each at once, with no cooldown.</summary>
    internal static RuleDef Rule(int trigger, params int[] actions)
    {
        var r = Rules.NewRule();
        r.Trigger = trigger;
        r.Cooldown = 0f;
        r.Steps.Clear();
        foreach (var a in actions) r.Steps.Add(new RuleStep { Action = a, Delay = 0f });
        Rules.AddRule(r);
        return r;
    }

    internal static bool Shows(string text) => GUIPasses.Drawn.Any(d => !d.IsTexture && d.Text.Contains(text));
    internal static Rect Where(string text, int n = 1) => GUIPasses.Drawn.Where(d => !d.IsTexture && d.Text.Contains(text)).Skip(n - 1).First().Rect;
}
