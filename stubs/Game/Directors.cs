// Stand-in for the game's own classes: the game, round and run managers, the catalogues, map,
// effects, camera zoom, debug commands and the network manager. Plain small classes with just
// what the plug-in uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro }

    public static GameDirector instance;
    public gameState currentState = gameState.Load;
    public Camera MainCamera;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    void Awake() => instance = this;

    /// <summary>A level that has started moves on to its main part.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void gameStateStart()
    {
        if (currentState == gameState.Start) currentState = gameState.Main;
    }
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public int currentHaul, haulGoal;
    public bool allExtractionsCompleted;
    void Awake() => instance = this;

    public void ExtractionPointsUnlock() { foreach (var point in FindObjectsOfType<ExtractionPoint>()) point.unlocked = true; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ExtractionCompletedAllRPC() => allExtractionsCompleted = true;
}

public class Map : MonoBehaviour
{
    public static Map Instance;
    public bool debugActive;
    void Awake() => Instance = this;
}

public class LevelValuables : ScriptableObject
{
    public List<PrefabRef> tiny = new List<PrefabRef>(), small = new List<PrefabRef>(), medium = new List<PrefabRef>(),
        big = new List<PrefabRef>(), wide = new List<PrefabRef>(), tall = new List<PrefabRef>(), veryTall = new List<PrefabRef>();
}

public class Level : ScriptableObject
{
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public List<Level> levels = new List<Level>();
    void Awake() => instance = this;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    void Awake() => instance = this;
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    /// <summary>0 solo, 1 multiplayer.</summary>
    public int gameMode;
    void Awake() => instance = this;
}

public class AudioScare : MonoBehaviour
{
    public static AudioScare instance;
    public AudioSource source;
    public AudioClip impactClip;
    void Awake() => instance = this;

    public void PlayImpact()
    {
        if (source == null || impactClip == null) return;
        source.clip = impactClip;
        source.Play();
    }
}

/// <summary>An explosion: on its first frame it hurts the local player and the enemies within reach, and pushes the player away.</summary>
public class ParticlePrefabExplosion : MonoBehaviour
{
    public float explosionSize = 1f, forceMultiplier = 1f;
    public int explosionDamage = 50, explosionDamageEnemy = 50;
    public bool onlyParticleEffect;
    public ParticleSystem particleFire, particleSmoke;
    public Light light;

    bool InReach(Vector3 point) => Vector3.Distance(point, transform.position) <= explosionSize * 3f;

    void Start()
    {
        if (onlyParticleEffect) return;
        var self = PlayerAvatar.instance;
        if (self != null && self.playerHealth != null && explosionDamage > 0 && InReach(self.transform.position))
            self.playerHealth.Hurt(explosionDamage, false, -1, false);
        foreach (var parent in EnemyDirector.instance != null ? EnemyDirector.instance.enemiesSpawned : new List<EnemyParent>())
        {
            var enemy = parent != null && parent.Spawned ? parent.Enemy : null;
            if (enemy != null && enemy.Health != null && explosionDamageEnemy > 0 && InReach(enemy.transform.position))
                enemy.Health.Hurt(explosionDamageEnemy, enemy.transform.position - transform.position);
        }
        var ctrl = PlayerController.instance;
        if (ctrl != null && ctrl.rb != null && InReach(ctrl.transform.position))
            ctrl.rb.AddForce(((ctrl.transform.position - transform.position).normalized + Vector3.up) * 5f * forceMultiplier, ForceMode.Impulse);
    }
}

/// <summary>Keeps the strongest zoom override until it ends.</summary>
public class CameraZoom : MonoBehaviour
{
    public static CameraZoom Instance;
    public float overrideZoom, overrideSpeedIn, overrideSpeedOut, overrideUntil;
    public GameObject overrideOwner;
    public int overridePriority;
    void Awake() => Instance = this;

    public void OverrideZoomSet(float zoom, float time, float speedIn, float speedOut, GameObject obj, int priority)
    {
        if (OverrideActive && priority < overridePriority) return;
        overrideZoom = zoom;
        overrideUntil = Time.time + time;
        overrideSpeedIn = speedIn;
        overrideSpeedOut = speedOut;
        overrideOwner = obj;
        overridePriority = priority;
    }

    public bool OverrideActive => Time.time < overrideUntil;
}

public static class SemiFunc
{
    /// <summary>How many shakes were asked for, the last strength and until when it shakes.</summary>
    public static int shakeCount;
    public static float shakeStrength, shakeUntil;

    public static void CameraShake(float strength, float time)
    {
        shakeCount++;
        shakeStrength = strength;
        shakeUntil = Mathf.Max(shakeUntil, Time.time + time);
    }
}

/// <summary>The in-game debug console: a few commands, some only for the host.</summary>
public class DebugCommandHandler : MonoBehaviour
{
    public static DebugCommandHandler instance;
    /// <summary>The lines echoed by Execute.</summary>
    public List<string> output = new List<string>();

    static readonly (string Name, bool HostOnly, Func<string[], bool> Run)[] commands =
    {
        ("heal", false, args => LocalHealth() is PlayerHealth h && Do(() => h.Heal(h.maxHealth, false))),
        ("hurt", false, args => LocalHealth() is PlayerHealth h && Do(() => h.Hurt(args.Length > 1 && int.TryParse(args[1], out var n) ? n : 10, false, -1, false))),
        ("unlock", true, args => RoundDirector.instance != null && Do(RoundDirector.instance.ExtractionPointsUnlock)),
        ("haul", true, args => RoundDirector.instance != null && args.Length > 1 && int.TryParse(args[1], out var n) && Do(() => RoundDirector.instance.currentHaul = n)),
    };
    void Awake() => instance = this;

    static bool IsHost => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    static bool Do(Action action) { action(); return true; }

    static PlayerHealth LocalHealth()
    {
        var avatar = PlayerAvatar.instance;
        return avatar != null && avatar.playerHealth != null ? avatar.playerHealth : null;
    }

    /// <summary>Runs one command line; false for an unknown command, bad arguments or a host-only command while not the host.</summary>
    public bool Execute(string command, bool echo)
    {
        var args = (command ?? "").Trim().TrimStart('/').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return false;
        var found = commands.FirstOrDefault(c => c.Name == args[0].ToLowerInvariant());
        bool ok = found.Name != null && (!found.HostOnly || IsHost) && found.Run(args);
        if (echo) output.Add((ok ? "> " : "refused: ") + command);
        return ok;
    }

    /// <summary>The command names starting with the text; allowedOnly leaves out those this client may not run.</summary>
    public List<string> GetSuggestions(string partial, bool allowedOnly)
    {
        var start = (partial ?? "").Trim().TrimStart('/').ToLowerInvariant();
        return commands.Where(c => c.Name.StartsWith(start, StringComparison.Ordinal) && (!allowedOnly || !c.HostOnly || IsHost))
            .Select(c => c.Name).OrderBy(n => n).ToList();
    }
}

public class NetworkManager : MonoBehaviour
{
    public static NetworkManager instance;
    public List<Player> kicked = new List<Player>();
    void Awake() => instance = this;

    /// <summary>The host removes another player: their avatar goes and they leave the room.</summary>
    public void KickPlayer(Player player)
    {
        if (player == null || player.IsLocal || (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)) return;
        kicked.Add(player);
        LevelBuilder.RemovePlayer(player.ActorNumber);
    }
}
