/*
 * Sends debug console commands to the game's command handler, either at once or after a delay, and
 * caches its autocomplete suggestions. Tick, run each frame, empties the suggestion cache whenever
 * the active scene name changes and runs each queued command whose due time has passed. Run stores
 * a readable result in Last for display.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace RepoMenu
{
    internal static class Commands
    {
        internal static void ClearCache() { cache.Clear(); }
        static readonly List<Pending> pending = new List<Pending>();
        static string lastScene = "";
        struct Pending
        {
            public float time;
            public string command;
        }
        internal static bool Run(string command)
        {
            DebugCommandHandler h = Game.Commands;
            if (!Game.Alive(h))
            {
                Last = "/" + command + ": command handler not available (load into a level first)";
                return false;
            }
            // Succeeds only when the call went through and returned the boxed boolean true; false
            // or any other result is shown as refused.
            bool ok = Game.CallResult(h, "Execute", out object r, command, true) && r is true;
            Last = ok ? ("/" + command + ": sent") : ("/" + command + ": refused (host only / wrong place / not in a run)");
            return ok;
        }
        internal static void RunLater(string command, float seconds)
        {
            // Due time uses unscaled time, so pausing or slowing the game does not delay the
            // command.
            pending.Add(new Pending { time = Time.unscaledTime + seconds, command = command });
        }
        internal static void Tick()
        {
            string scene = SceneManager.GetActiveScene().name;
            if (scene != lastScene)
            {
                lastScene = scene;
                cache.Clear();
            }
            // Walking forwards runs commands that fall due together in the order they were queued;
            // the index moves on only past an entry that stays, so RemoveAt skips none.
            for (int i = 0; i < pending.Count;)
            {
                if (Time.unscaledTime < pending[i].time) { i++; continue; }
                string cmd = pending[i].command;
                // Removed before running so each entry is run only once.
                pending.RemoveAt(i);
                Run(cmd);
            }
        }
        internal static int PendingCount { get { return pending.Count; } }
        static readonly Dictionary<string, List<string>> cache = new Dictionary<string, List<string>>();
        internal static List<string> Suggest(string partial)
        {
            // Keyed by the exact partial text, and empty results are cached too, so a prefix asked
            // for before the handler existed stays empty until the scene changes or ClearCache
            // runs.
            if (cache.TryGetValue(partial, out var cached)) return cached;
            List<string> names = new List<string>();
            DebugCommandHandler h = Game.Commands;
            if (Game.Alive(h) && Game.CallResult(h, "GetSuggestions", out object r, partial, true) && r is IEnumerable<string> found)
                names.AddRange(found);
            cache[partial] = names;
            return names;
        }
        internal static string Last = "";
    }
}
