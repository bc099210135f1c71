// Stand-in for the game's own classes: enemies, their states, health, vision, spawning and the
// director that keeps them. Plain small classes with just what the plug-in uses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum EnemyState { Idle, Investigate, ChaseBegin, Stunned }

public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public EnemyHealth Health;
    public EnemyStateStunned StateStunned;
    public EnemyVision Vision;
    public EnemyRigidbody enemyRigidbody;
    public Transform CenterTransform;
    public EnemyState CurrentState = EnemyState.Idle;
    public float frozenUntil, investigateRadius;
    public Vector3 investigatePoint;

    public void Freeze(float time) => frozenUntil = Time.time + time;
    public bool Frozen => Time.time < frozenUntil;

    /// <summary>Moves the enemy, its centre and its grab body to the position.</summary>
    public void EnemyTeleported(Vector3 teleportPosition)
    {
        transform.position = teleportPosition;
        if (CenterTransform != null) CenterTransform.position = teleportPosition + Vector3.up;
        if (enemyRigidbody != null) enemyRigidbody.transform.position = teleportPosition + Vector3.up;
    }
}

public class EnemyVision : MonoBehaviour
{
    public Enemy enemy;
    public float range = 20f, disabledUntil;

    public void DisableVision(float time) => disabledUntil = Mathf.Max(disabledUntil, Time.time + time);
    public bool CanSee(PlayerAvatar player) => Time.time >= disabledUntil && player != null && !player.deadSet
        && Vector3.Distance(transform.position, player.transform.position) <= range;
}

public class EnemyHealth : MonoBehaviour
{
    public Enemy enemy;
    public int health = 100, healthCurrent;
    public bool dead, impulseApplied;

    void Awake() => healthCurrent = health;

    public void Hurt(int damage, Vector3 hurtDirection)
    {
        if (dead || damage <= 0) return;
        healthCurrent = Mathf.Max(0, healthCurrent - damage);
        if (healthCurrent == 0) DeathRPC();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeathRPC()
    {
        dead = true;
        if (enemy != null && enemy.EnemyParent != null) enemy.EnemyParent.Spawned = false;
        DeathImpulseRPC();
    }

    /// <summary>Throws the dead body upward.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeathImpulseRPC()
    {
        impulseApplied = true;
        var body = enemy != null && enemy.enemyRigidbody != null ? enemy.enemyRigidbody.GetComponent<Rigidbody>() : null;
        if (body != null) body.AddForce(Vector3.up * 5f, ForceMode.Impulse);
    }
}

/// <summary>The root of an enemy; once set up it spawns by itself.</summary>
public class EnemyParent : MonoBehaviour
{
    public Enemy Enemy;
    public bool Spawned, SetupDone, firstSpawnPointUsed;
    public int spawnCount;

    void Awake() { if (EnemyDirector.instance != null && !EnemyDirector.instance.enemiesSpawned.Contains(this)) EnemyDirector.instance.enemiesSpawned.Add(this); }

    void Update() { if (SetupDone && spawnCount == 0) SpawnRPC(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnRPC()
    {
        Spawned = true;
        spawnCount++;
        if (Enemy != null) Enemy.gameObject.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnRPC()
    {
        Spawned = false;
        if (Enemy != null) Enemy.gameObject.SetActive(false);
    }
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>(), enemiesDifficulty2 = new List<EnemySetup>(), enemiesDifficulty3 = new List<EnemySetup>();
    void Awake() => instance = this;

    /// <summary>Sends every spawned enemy that is not stunned to look at the point.</summary>
    public void SetInvestigate(Vector3 position, float radius, bool pathfindOnly)
    {
        foreach (var parent in enemiesSpawned)
        {
            var enemy = parent != null && parent.Spawned ? parent.Enemy : null;
            if (enemy == null) continue;
            enemy.investigatePoint = position;
            enemy.investigateRadius = radius;
            if (enemy.CurrentState != EnemyState.Stunned) enemy.CurrentState = EnemyState.Investigate;
        }
    }
}

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}

/// <summary>Keeps the longer of the stuns; the enemy goes back to Idle when it wears off.</summary>
public class EnemyStateStunned : MonoBehaviour
{
    public Enemy Enemy;
    public float stunTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(float time)
    {
        if (time <= 0f) return;
        stunTimer = Mathf.Max(stunTimer, time);
        if (Enemy != null) Enemy.CurrentState = EnemyState.Stunned;
    }

    void Update()
    {
        if (stunTimer <= 0f) return;
        stunTimer = Mathf.Max(0f, stunTimer - Time.deltaTime);
        if (stunTimer == 0f && Enemy != null && Enemy.CurrentState == EnemyState.Stunned) Enemy.CurrentState = EnemyState.Idle;
    }
}

/// <summary>Follows the enemy's state; until it starts, it targets the nearest player the enemy sees.</summary>
public class EnemyStateChaseBegin : MonoBehaviour
{
    public Enemy Enemy;
    public bool Active;
    public PlayerAvatar TargetPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (Enemy == null) return;
        bool inState = Enemy.CurrentState == EnemyState.ChaseBegin;
        if (!inState) TargetPlayer = NearestSeen();
        Active = inState;
    }

    PlayerAvatar NearestSeen()
    {
        PlayerAvatar best = null;
        if (GameDirector.instance == null || Enemy.Vision == null) return null;
        foreach (var p in GameDirector.instance.PlayerList)
            if (Enemy.Vision.CanSee(p) && (best == null || Distance(p) < Distance(best))) best = p;
        return best;
    }

    float Distance(PlayerAvatar p) => Vector3.Distance(p.transform.position, Enemy.transform.position);
}

/// <summary>Marks the body an enemy is grabbed by (it carries a PhysGrabObject).</summary>
public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
}

public class HurtCollider : MonoBehaviour
{
    public PlayerAvatar playerCausingHurt;
    public int enemyDamage = 10;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EnemyHurt(Enemy _enemy)
    {
        if (_enemy == null || _enemy.Health == null || enemyDamage <= 0) return false;
        _enemy.Health.Hurt(enemyDamage, transform.forward);
        return true;
    }
}
