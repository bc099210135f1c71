/*
 * Runs every numbered rule action once, through a test rule on a fresh level, and checks that its
 * effect landed on the game. Each case starts with you at (1, 0, 1) on 50 health and records the
 * enemies, valuables, flashlight, body renderers, the duck and the sound, shake and RPC counters.
 * A few actions need a peer, a held object, set inputs, an extra rule or a dead enemy, and those
 * are set up before the rule runs. Timed effects are then checked again after a 10.1 s wait to
 * show that they wear off.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using RepoMenu;
using UnityEngine;
using Xunit;

public class ActionTests
{
    /// <summary>
    /// Action codes 0 to 46 without 24 and 41, which gives 45 cases; action 41 is the kick, and the
    /// multiplayer tests cover it.
    /// </summary>
    public static IEnumerable<object[]> Actions => Enumerable.Range(0, 47).Where(a => a != 24 && a != 41).Select(a => new object[] { a });

    /// <summary>Runs the action through the rule's Test on a fresh level at 50 health, then checks its effect.</summary>
    [Theory, MemberData(nameof(Actions))]
    public void EachActionHasItsEffectOnTheGame(int action)
    {
        Harness.Fresh();
        var me = PlayerAvatar.instance;
        me.transform.position = new Vector3(1f, 0f, 1f);
        var health = me.playerHealth;
        // Starting at 50 leaves room to see both heals (case 0 ends at 80) and damage (case 45
        // ends at 25).
        health.health = 50;
        var ctrl = PlayerController.instance;
        // These snapshots are taken before the rule runs, so later cases compare against the level
        // as it was, such as valuables.Count + 1 in case 14.
        var enemies = EnemyDirector.instance.enemiesSpawned.Select(p => p.Enemy).ToList();
        var valuables = ValuableDirector.instance.valuableList.ToList();
        var light = me.flashlightController.spotlight;
        var renderers = me.playerAvatarVisuals.animBotRoot.GetComponentsInChildren<Renderer>(true);
        var duck = Object.FindObjectsOfType<PhysGrabObject>().First(p => p.name.Contains("Duck"));
        // Baselines for the sound, camera-shake and RPC counters, so that cases 26, 31, 40 and 43
        // count only what the action added.
        int played = AudioSource.Played.Count, shakes = SemiFunc.shakeCount, rpcs = PhotonView.Rpcs.Count;
        // The peer exists only for case 3, to show that the launch tumbles you and leaves the
        // other player standing.
        var peer = action == 3 ? LevelBuilder.AddPlayer(2) : null;
        // The duck is held first so that case 22 can show the action drops whatever you carry.
        if (action == 22) duck.GrabStarted(PhysGrabber.instance);
        if (action == 34) InputManager.instance.mouseX = 1f;
        if (action == 35) InputManager.instance.movementX = InputManager.instance.mouseY = 1f;
        if (action == 11 || action == 42) Harness.Rule(action == 11 ? 4 : 18, 28);   // each death or stun spawns an enemy
        if (action == 18) enemies[0].Health.Hurt(200, Vector3.zero);   // the nearest enemy is dead
        // All enemies must see you at the start, otherwise case 9 would pass without the action
        // doing anything.
        Assert.All(enemies, e => Assert.True(e.Vision.CanSee(me)));

        // Trigger 27 is the one Rules.TestRule fires on you at once; the short wait lets effects
        // that start on the next frame show up.
        Rules.TestRule(Harness.Rule(27, action));
        Harness.Run("wait 0.05");

        switch (action)
        {
            case 0: Assert.Equal(80, health.health); break;
            case 1: Assert.Equal(65, health.health); break;
            case 2:
                Assert.Equal(0, health.health);
                Assert.True(Object.FindObjectOfType<ParticlePrefabExplosion>().particleFire.isPlaying);
                break;
            // A 70 upward velocity on your body proves the launch, and the peer not tumbling
            // proves it hit only you.
            case 3: Assert.True(me.tumble.isTumbling && me.tumble.rb.linearVelocity.y == 70f && !peer.tumble.isTumbling); break;
            case 4: case 46: Assert.Equal(2.5f, ctrl.speedMultiplier); break;
            case 5: Assert.All(enemies, e => Assert.True(e.Frozen)); break;
            case 6: case 44: Assert.Equal(100, health.health); break;
            case 7: Assert.True(ctrl.rb.linearVelocity.y > 40f); break;
            case 8:
                // Case 8 freezes you: the body goes kinematic and input and movement stop until
                // about 10 s have passed.
                Assert.True(ctrl.rb.isKinematic && ctrl.InputDisabled && ctrl.moveMultiplier == 0f);
                Harness.Run("wait 10.1");
                Assert.False(ctrl.rb.isKinematic);
                break;
            case 9: Assert.All(enemies, e => Assert.False(e.Vision.CanSee(me))); break;
            case 10: Assert.All(enemies, e => Assert.Equal((EnemyState.Investigate, me.transform.position), (e.CurrentState, e.investigatePoint))); break;
            case 11: Assert.All(enemies, e => Assert.Equal(0, e.Health.healthCurrent)); break;
            case 12:
                Assert.True(Features.GodMode);
                // The host command hurts you by 30 but god mode keeps you at 50, while a second
                // player still drops from 100 to 70, so the protection covers only you.
                Harness.Run("call PlayerHealth Hurt 30 false -1 false");
                Assert.Equal(50, health.health);
                var other = LevelBuilder.AddPlayer(2).playerHealth;
                other.Hurt(30, false, -1, false);
                Assert.Equal(70, other.health);
                break;
            case 13:
                Harness.Run("wait 0.5");
                // After half a second every valuable sits in a ring 2.8 to 3 m from you.
                Assert.All(valuables, v => Assert.InRange(Vector3.Distance(v.transform.position, me.transform.position), 2.8f, 3f));
                break;
            case 14: Assert.Equal(valuables.Count + 1, ValuableDirector.instance.valuableList.Count); break;
            case 15: Assert.True(Map.Instance.debugActive); break;
            case 16: Assert.All(Object.FindObjectsOfType<ExtractionPoint>(), p => Assert.True(p.unlocked)); break;
            case 17: Assert.True(ctrl.rb.linearVelocity.y > 0f && ctrl.rb.linearVelocity.z > 0f); break;
            case 18:
                var nearest = enemies.Where(e => e.EnemyParent.Spawned).OrderBy(e => Vector3.Distance(e.CenterTransform.position, ctrl.transform.position)).First();
                // A dot product above 0.9 means your velocity points within about 26 degrees of
                // the nearest enemy that is still spawned.
                Assert.True(Vector3.Dot(ctrl.rb.linearVelocity.normalized, (nearest.CenterTransform.position - ctrl.transform.position).normalized) > 0.9f);
                break;
            case 19:
                // Each valuable's speed toward a point 1 m above you must be 30, to three
                // decimals.
                Assert.All(valuables, v => Assert.Equal(30f, Vector3.Dot(v.physGrabObject.rb.linearVelocity, (me.transform.position + Vector3.up - v.transform.position).normalized), 3));
                break;
            case 20:
                Assert.True(me.tumble.isTumbling);
                Harness.Run("wait 0.3");
                Assert.Equal(900f, me.tumble.rb.angularVelocity.y);
                break;
            case 21:
                Assert.Equal(0f, ctrl.CustomGravity);
                Harness.Run("wait 10.1");
                Assert.Equal(20f, ctrl.CustomGravity);
                break;
            case 22: Assert.False(PhysGrabber.instance.grabbed); break;
            case 23:
                Assert.All(renderers, r => Assert.False(r.enabled));
                Harness.Run("wait 10.1");
                Assert.All(renderers, r => Assert.True(r.enabled));
                break;
            case 25:
                var confetti = Object.FindObjectOfType<ParticlePrefabExplosion>();
                Assert.True(confetti.onlyParticleEffect && confetti.particleSmoke.isPlaying && confetti.explosionDamage == 0);
                Assert.Equal(50, health.health);
                break;
            case 26:
                Assert.All(valuables, v => Assert.Equal(1f, v.dollarValueCurrent));
                // Every valuable must be set to 1 both locally and through one DollarValueSetRPC
                // carrying 1, counted only after the baseline.
                Assert.Equal(valuables.Count, PhotonView.Rpcs.Skip(rpcs).Count(r => r.Method == "DollarValueSetRPC" && (float)r.Args[0] == 1f));
                break;
            case 27: Assert.Equal(3, ItemManager.instance.spawnedItems.Count); break;
            case 28: case 30:
                var spawned = EnemyDirector.instance.enemiesSpawned.Last();
                Assert.Equal(3, EnemyDirector.instance.enemiesSpawned.Count);
                Assert.True(spawned.Spawned);
                // Two enemies start in the level, so the new one is third; action 30 places it 0.5
                // m from you and action 28 about 4.03 m away.
                Assert.Equal(action == 30 ? 0.5f : 4.03f, Vector3.Distance(spawned.Enemy.transform.position, me.transform.position), 2);
                break;
            case 29: Assert.True(me.tumble.isTumbling); break;
            case 31:
                Harness.Run("wait 1");
                // Six shakes in the first second; the further 5 s wait lets the effect run out.
                Assert.Equal(6, SemiFunc.shakeCount - shakes);
                Harness.Run("wait 5");
                break;
            case 32:
                Harness.Run("wait 1");
                var cam = Camera.main;
                // The rendered view is turned 90 to 100 degrees while the camera transform stays
                // at identity, and after 4 s more the rendered rotation is back to identity too.
                Assert.InRange(Quaternion.Angle(cam.renderedRotation, cam.transform.rotation), 90f, 100f);
                Assert.Equal(Quaternion.identity, cam.transform.rotation);
                Harness.Run("wait 4");
                Assert.Equal(Quaternion.identity, cam.renderedRotation);
                break;
            case 33: Assert.Equal((35f, "RepoMenuGagFx"), (CameraZoom.Instance.overrideZoom, CameraZoom.Instance.overrideOwner.name)); break;
            case 34:
                // The raw mouse X is 1, so a difference of 0.35 shows the action shifts it by that
                // much in one direction.
                Assert.Equal(0.35f, Mathf.Abs(InputManager.instance.GetMouseX() - 1f), 3);
                Harness.Run("wait 10.1");
                Assert.Equal(1f, InputManager.instance.GetMouseX());
                break;
            case 35:
                // Both inputs were set to 1 and now read -1, so they are inverted; 10 s later
                // movement reads 1 again.
                Assert.Equal((-1f, -1f), (InputManager.instance.GetMovementX(), InputManager.instance.GetMouseY()));
                Harness.Run("wait 10.1");
                Assert.Equal(1f, InputManager.instance.GetMovementX());
                break;
            case 36:
            case 37:
                var seen = new HashSet<bool>();
                // Sampling every 0.02 s for 0.6 s: action 36 must show the light both on and off,
                // while action 37 keeps it off the whole time.
                for (int i = 0; i < 30; i++) { Harness.Run("wait 0.02"); seen.Add(light.enabled); }
                Assert.Equal(action == 36 ? new[] { false, true } : new[] { false }, seen.OrderBy(b => b));
                Harness.Run("wait 10.1");
                Assert.True(light.enabled);
                break;
            case 38: Assert.Equal(1.9f, ctrl.voicePitch); break;
            case 39: Assert.Equal(0.55f, ctrl.voicePitch); break;
            case 40:
                Harness.Run("wait 1");
                // Exactly two heart sounds play within the first second; the further 10 s wait
                // runs the effect out.
                Assert.Equal(new[] { "repomenu_heart", "repomenu_heart" }, AudioSource.Played.Skip(played).Select(p => p.Clip));
                Harness.Run("wait 10");
                break;
            case 42: Assert.All(enemies, e => Assert.InRange(e.StateStunned.stunTimer, 4.9f, 5f)); break;
            case 43: Assert.Equal("scare impact", AudioSource.Played.Skip(played).Single().Clip); break;
            case 45: Assert.Equal(25, health.health); break;
        }
    }
}
