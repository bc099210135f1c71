/*
 * Rule definitions saved and loaded with Newtonsoft.Json. A RuleDef holds a main trigger plus
 * alternative triggers, conditions, ordered steps and tuning values. Fields marked [JsonIgnore]
 * hold runtime state that is not saved, such as the fire count, the last fire time and timers.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RepoMenu;

[Serializable]
internal class RuleStep
{
    public int Action;
    public float Delay = 1f;
    public bool And = false;
}

[Serializable]
internal class RuleCondition
{
    public int Kind;
    public float Value = 50f;
}

[Serializable]
internal class RuleDef
{
    public string Name = "New rule";
    public bool Enabled = true;
    public int Trigger = 1;
    public List<int> OrTriggers = new();

    public string ItemName = "rubber duck";
    public float Cooldown = 1f;
    public int Chance = 100;
    public float TimerSeconds = 30f;
    [JsonIgnore] public int Fired;

    public List<RuleCondition> Conditions = new();
    public List<RuleStep> Steps = new();

    [JsonIgnore] public int Uid;
    /// <summary>
    /// Starts at -9999 so the last fire appears far in the past before the rule has ever fired.
    /// </summary>
    [JsonIgnore] public float LastFired = -9999f;
    [JsonIgnore] public bool Expanded;
    [JsonIgnore] public float IgnoreUntil;
    [JsonIgnore] public float NextTimer;
}
