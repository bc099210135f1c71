/*
 * Drives the game and its loaded plug-in from text commands and prints the results to standard
 * output. The constructor builds the level, loads the plug-in assembly and runs one frame. After
 * that, Exec is called once for each line. Input commands go to EngineHost and then run two
 * frames, so the menu's deferred changes show in what is drawn. The call, get and set commands use
 * reflection: Target finds a type by name and, for instance members, a live engine object, and
 * Convert turns each word into the needed type.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// The host's part and no more: a level built in the game stand-in, the plug-in loaded by the
/// mod-loader stand-in, and commands that drive the engine stand-in's frames. What the plug-in
/// logs and what the commands print go to standard output.
/// </summary>
public class Host
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;

    public Host()
    {
        // The level is built before the plug-in assembly is loaded, so the game objects already
        // exist at that point. One frame then runs before any command is read.
        LevelBuilder.Build();
        Chainloader.LoadPlugins(Assembly.Load("RepoMenu"));
        EngineHost.Frame();
    }

    public void Quit() => EngineHost.Quit();

    public void Exec(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("#")) return;
        int space = line.IndexOf(' ');
        // The command is the first word, and rest is everything after the first space, trimmed.
        // Words splits rest on spaces and drops empty pieces, so "set  Tabs  Open true" gives cmd
        // "set" and words Tabs, Open, true.
        string cmd = space < 0 ? line : line.Substring(0, space), rest = space < 0 ? "" : line.Substring(space + 1).Trim();
        var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Any exception a handler throws, such as from a missing word or a bad number, is printed
        // with the command name. A reflection call's wrapped exception shows its inner message,
        // and the loop goes on.
        try
        {
            switch (cmd)
            {
                case "key": EngineHost.PressKey(Enum.Parse<Key>(rest, true)); Frames(); break;
                case "wait": EngineHost.Run(float.Parse(rest, Inv)); break;
                case "click": Click(rest); break;
                case "at": EngineHost.Click(new Vector2(float.Parse(words[0], Inv), float.Parse(words[1], Inv))); Frames(); break;
                case "scroll": EngineHost.Scroll(new Vector2(float.Parse(words[0], Inv), float.Parse(words[1], Inv)), float.Parse(words[2], Inv)); Frames(); break;
                case "type": EngineHost.Type(rest); Frames(); break;
                case "show": foreach (var d in GUIPasses.Drawn) Console.WriteLine("  " + d); break;
                case "clip":
                    if (rest.Length > 0) GUIUtility.systemCopyBuffer = rest;
                    else Console.WriteLine(GUIUtility.systemCopyBuffer);
                    break;
                case "call": Call(words); break;
                // The value is every word after the member path, joined by single spaces. Strings
                // with spaces can be set, but runs of spaces collapse to one.
                case "set": Set(words[0], words[1], string.Join(" ", words.Skip(2))); break;
                case "get": Print(Member(words[0], words[1], out _, out _)); break;
                case "join": LevelBuilder.AddPlayer(int.Parse(rest)); EngineHost.Frame(); break;
                case "leave": LevelBuilder.RemovePlayer(int.Parse(rest)); EngineHost.Frame(); break;
                case "recv":
                    // recv SENDER CODE ARGS takes the sender's actor number, a byte event code,
                    // and each further word as a boxed int.
                    PhotonNetwork.Deliver(int.Parse(words[0]), byte.Parse(words[1]), words.Skip(2).Select(w => (object)int.Parse(w)).ToArray());
                    EngineHost.Frame();
                    break;
                default: Console.WriteLine("unknown command: " + cmd); break;
            }
        }
        catch (Exception e) { Console.WriteLine(cmd + ": " + (e.InnerException ?? e).Message); }
    }

    // The frame that takes the input, then the one in which the menu's deferred changes apply.
    static void Frames()
    {
        EngineHost.Frame();
        EngineHost.Frame();
    }

    /// <summary>`click TEXT [N]`: the N-th drawn text that contains TEXT; `click "TEXT" [N]`: that is TEXT.</summary>
    static void Click(string rest)
    {
        int n = 1;
        string text = rest;
        bool exact = rest.StartsWith("\"");
        if (exact)
        {
            int end = rest.IndexOf('"', 1);
            text = rest.Substring(1, end - 1);
            // A missing or unreadable index leaves n at 0, which the Math.Max below turns into 1.
            int.TryParse(rest.Substring(end + 1).Trim(), out n);
        }
        else
        {
            int last = rest.LastIndexOf(' ');
            // Without quotes, a last word counts as the index only when it parses. "click Speed 2"
            // picks the second text containing "Speed", while "click Speed" keeps the whole rest
            // as the text.
            if (last > 0 && int.TryParse(rest.Substring(last + 1), out var k)) { n = k; text = rest.Substring(0, last); }
        }
        // Textures are skipped. An exact match compares the drawn text with surrounding spaces
        // trimmed, so a tab label drawn as " Camera" matches "Camera". Skip(n - 1) reaches the
        // n-th match.
        var hit = GUIPasses.Drawn.Where(d => !d.IsTexture && (exact ? d.Text.Trim() == text : d.Text.Contains(text))).Skip(Math.Max(1, n) - 1).ToList();
        if (hit.Count == 0) { Console.WriteLine("click: nothing drawn shows \"" + text + "\""); return; }
        EngineHost.Click(hit[0].Rect.center);
        Frames();
    }

    /// <summary>A type of the plug-in or the stand-ins, by name.</summary>
    static Type FindType(string name)
    {
        var types = new[] { "RepoMenu", "Stubs" }.SelectMany(a => Assembly.Load(a).GetTypes());
        return types.FirstOrDefault(t => t.FullName == name) ?? types.FirstOrDefault(t => t.Name == name)
            ?? throw new ArgumentException("no type " + name);
    }

    /// <summary>The first live object of the type whose name contains the text, else the first one.</summary>
    static object Live(Type type, string name)
    {
        if (!typeof(UnityEngine.Object).IsAssignableFrom(type)) return null;
        var all = UnityEngine.Object.FindObjectsOfType(type);
        // The name matches as a case-insensitive substring of the object's name. With no name or
        // no match, the first object found is used, and null when there is none.
        return all.FirstOrDefault(o => name != null && o.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) ?? all.FirstOrDefault();
    }

    /// <summary>TYPE or TYPE[NAME]: the type and, for instance members, its live object.</summary>
    static Type Target(string spec, out object target)
    {
        int bracket = spec.IndexOf('[');
        var type = FindType(bracket < 0 ? spec : spec.Substring(0, bracket));
        target = Live(type, bracket < 0 ? null : spec.Substring(bracket + 1).TrimEnd(']'));
        return type;
    }

    /// <summary>
    /// Turns one word into a value of type t. A Vector3 is written without spaces, as "(1,2,3)",
    /// because words split on spaces. Player and PhotonMessageInfo come from an actor number, and
    /// engine objects are found by name through Live. Anything else goes through ChangeType with
    /// the invariant culture, so "0.25" becomes a float.
    /// </summary>
    static object Convert(string word, Type t)
    {
        if (t == typeof(string)) return word;
        if (t.IsEnum) return Enum.Parse(t, word, true);
        if (t == typeof(Vector3))
        {
            var p = word.Trim('(', ')').Split(',').Select(s => float.Parse(s, Inv)).ToArray();
            return new Vector3(p[0], p[1], p[2]);
        }
        if (t == typeof(Type)) return FindType(word);
        if (t == typeof(Player)) return PhotonNetwork.GetPlayer(int.Parse(word));
        if (t == typeof(PhotonMessageInfo)) return new PhotonMessageInfo { Sender = PhotonNetwork.GetPlayer(int.Parse(word)) };
        if (typeof(UnityEngine.Object).IsAssignableFrom(t)) return Live(t, word);
        return System.Convert.ChangeType(word, t, Inv);
    }

    /// <summary>`call TYPE METHOD [ARGS]`; a last string parameter takes the rest of the words.</summary>
    static void Call(string[] words)
    {
        var type = Target(words[0], out var target);
        var args = words.Skip(2).ToArray();
        // Picks the first overload of that name that fits the words in one of two ways. Either its
        // defaults cover the parameters not given, or it ends in a string parameter that takes the
        // leftover words. For M(string s, float f = 1), one word matches and f gets 1.
        var method = type.GetMethods(Any).Where(m => m.Name == words[1])
            .FirstOrDefault(m => m.GetParameters().Length >= args.Length && m.GetParameters().Count(p => !p.HasDefaultValue) <= args.Length
                || m.GetParameters().LastOrDefault()?.ParameterType == typeof(string) && m.GetParameters().Length <= args.Length)
            ?? throw new ArgumentException("no method " + words[1] + " taking " + args.Length + " argument(s)");
        var ps = method.GetParameters();
        var values = new object[ps.Length];
        for (int i = 0; i < ps.Length; i++)
        {
            // With more words than parameters, the last string parameter gets the rest joined by
            // spaces, so M(string s) with words a b receives "a b".
            if (i == ps.Length - 1 && ps[i].ParameterType == typeof(string) && args.Length > ps.Length) values[i] = string.Join(" ", args.Skip(i));
            else values[i] = i < args.Length ? Convert(args[i], ps[i].ParameterType) : ps[i].DefaultValue;
        }
        if (!method.IsStatic && target == null) throw new ArgumentException("no live " + type.Name);
        var result = method.Invoke(method.IsStatic ? null : target, values);
        if (method.ReturnType != typeof(void)) Print(result);
    }

    /// <summary>A field or property, followed along a dotted path from the type or its live object.</summary>
    static object Member(string spec, string path, out object owner, out MemberInfo member)
    {
        var type = Target(spec, out owner);
        object value = null;
        member = null;
        foreach (var name in path.Split('.'))
        {
            // From the second name on, the previous value becomes the owner and its runtime type
            // is searched, so "a.b" reads b from whatever a holds. A null partway along stops with
            // an error.
            if (member != null) { owner = value; type = value?.GetType() ?? throw new ArgumentException(name + " of null"); }
            member = (MemberInfo)type.GetField(name, Any) ?? type.GetProperty(name, Any) ?? throw new ArgumentException("no member " + name);
            if (owner == null && !(member is FieldInfo { IsStatic: true } || member is PropertyInfo { GetMethod.IsStatic: true })) throw new ArgumentException("no live " + type.Name);
            value = member is FieldInfo f ? f.GetValue(f.IsStatic ? null : owner) : ((PropertyInfo)member).GetValue(owner);
        }
        // The owner and member out-values are left at the last link of the path, which Set then
        // writes through.
        return value;
    }

    static void Set(string spec, string path, string text)
    {
        Member(spec, path, out var owner, out var member);
        if (member is FieldInfo f) f.SetValue(f.IsStatic ? null : owner, Convert(text, f.FieldType));
        else ((PropertyInfo)member).SetValue(owner, Convert(text, ((PropertyInfo)member).PropertyType));
    }

    static void Print(object value)
    {
        if (value is IEnumerable list && !(value is string))
            foreach (var item in list) Console.WriteLine("  - " + Text(item));
        else Console.WriteLine(Text(value));
    }

    /// <summary>
    /// Floats keep at most three decimals, so 1.23456 shows as 1.235 and 2 as 2. Tuples appear in
    /// parentheses and nested collections in brackets, each item formatted the same way.
    /// </summary>
    static string Text(object v) => v switch
    {
        null => "null",
        float f => f.ToString("0.###", Inv),
        System.Runtime.CompilerServices.ITuple t => "(" + string.Join(", ", Enumerable.Range(0, t.Length).Select(i => Text(t[i]))) + ")",
        IEnumerable e when !(v is string) => "[" + string.Join(", ", e.Cast<object>().Select(Text)) + "]",
        _ => System.Convert.ToString(v, Inv),
    };
}
