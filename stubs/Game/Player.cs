// Stand-in for the game's own classes: the player's avatar, health, visuals, flashlight,
// controller, tumble, grabber and input. Plain small classes with just what the plug-in uses.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    /// <summary>The local player's avatar.</summary>
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public FlashlightController flashlightController;
    public PlayerTumble tumble;
    public bool deadSet, isTumbling, isSliding, isGrounded = true, outroStarted;

    void Awake() { photonView = GetComponent<PhotonView>(); if (photonView == null || photonView.IsMine) instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)] public void PlayerDeathRPC() => deadSet = true;
    [MethodImpl(MethodImplOptions.NoInlining)] public void ReviveRPC() => deadSet = false;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OutroStartRPC() => outroStarted = true;
    [MethodImpl(MethodImplOptions.NoInlining)] public void LandRPC() => isGrounded = true;
    [MethodImpl(MethodImplOptions.NoInlining)] public void JumpRPC() => isGrounded = false;
    [MethodImpl(MethodImplOptions.NoInlining)] public void TumbleStart() => isTumbling = true;
    /// <summary>The local player starts a crouch-slide; SlideRPC is another client's slide.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void Slide() => isSliding = true;
    [MethodImpl(MethodImplOptions.NoInlining)] public void SlideRPC() => isSliding = true;
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100, maxHealth = 100;
    public PlayerAvatar playerAvatar;
    /// <summary>How many heals showed their effect.</summary>
    public int healEffects;

    /// <summary>A saving grace leaves a healthy player at 1 instead of 0; shake shakes the local camera.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool shake = false)
    {
        if (damage <= 0) return;
        int before = health;
        health = Mathf.Max(0, health - damage);
        if (savingGrace && health == 0 && before > 1) health = 1;
        if (shake && playerAvatar != null && playerAvatar == PlayerAvatar.instance) SemiFunc.CameraShake(damage / 25f, 0.3f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Heal(int healAmount, bool effect)
    {
        if (healAmount <= 0) return;
        health = Mathf.Min(maxHealth, health + healAmount);
        if (effect) healEffects++;
    }
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public Transform animBotRoot;
    /// <summary>Unscaled time until which the own body is drawn.</summary>
    public float showSelfUntil;

    public void ShowSelfOverride(float time) => showSelfUntil = Time.unscaledTime + time;
    public bool ShowingSelf => Time.unscaledTime < showSelfUntil;
}

public class FlashlightController : MonoBehaviour
{
    public Light spotlight;
}

/// <summary>The local player's movement; each override keeps its value and the time it ends.</summary>
public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public Rigidbody rb;
    public float CustomGravity = 20f;
    public float antiGravityUntil, kinematicUntil, inputDisabledUntil;
    /// <summary>A negative cap leaves the overridden speed uncapped.</summary>
    public float speedMultiplier = 1f, speedCap = -1f, speedUntil;
    public float moveMultiplier = 1f, moveMultUntil;
    public Vector3 moveForce;
    public float moveForceUntil;
    public float voicePitch = 1f, voicePitchIn, voicePitchOut, voicePitchUntil;

    void Awake() { instance = this; if (rb == null) rb = GetComponent<Rigidbody>(); }

    public bool InputDisabled => Time.time < inputDisabledUntil;
    public void InputDisable(float time) => inputDisabledUntil = Time.time + time;
    public void OverrideSpeed(float multiplier, float time, float cap) { speedMultiplier = multiplier; speedUntil = Time.time + time; speedCap = cap; }
    public void MoveMult(float multiplier, float time) { moveMultiplier = multiplier; moveMultUntil = Time.time + time; }

    public void OverrideVoicePitch(float pitch, float timeIn, float timeOut, float time)
    {
        voicePitch = pitch;
        voicePitchIn = timeIn;
        voicePitchOut = timeOut;
        voicePitchUntil = Time.time + time;
    }

    public void AntiGravity(float time) { antiGravityUntil = Time.time + time; if (rb != null) rb.useGravity = false; }
    public void Kinematic(float time) { kinematicUntil = Time.time + time; if (rb != null) rb.isKinematic = true; }

    /// <summary>Pushes the body at once and records the push until it ends.</summary>
    public void MoveForce(Vector3 direction, float amount, float time)
    {
        moveForce = direction.normalized * amount;
        moveForceUntil = Time.time + time;
        if (rb != null) rb.AddForce(moveForce, ForceMode.Impulse);
    }

    void Update()
    {
        if (rb == null) return;
        if (kinematicUntil > 0f && Time.time >= kinematicUntil) { rb.isKinematic = false; kinematicUntil = 0f; }
        if (antiGravityUntil > 0f && Time.time >= antiGravityUntil) { rb.useGravity = true; antiGravityUntil = 0f; }
    }
}

public class PlayerTumble : MonoBehaviour
{
    public Rigidbody rb;
    public PlayerAvatar playerAvatar;
    public bool isTumbling, playerInput;

    /// <summary>Starting a tumble tells the avatar (TumbleStart); stopping ends it on both.</summary>
    public void TumbleRequest(bool isTumbling, bool playerInput)
    {
        this.playerInput = playerInput;
        bool started = isTumbling && !this.isTumbling;
        this.isTumbling = isTumbling;
        if (playerAvatar == null) return;
        if (started) playerAvatar.TumbleStart();
        else if (!isTumbling) playerAvatar.isTumbling = false;
    }

    public void TumbleTorque(Vector3 torque) { if (rb != null) rb.AddTorque(torque, ForceMode.Impulse); }
    public void TumbleForce(Vector3 force) { if (rb != null) rb.AddForce(force, ForceMode.Impulse); }
}

/// <summary>Sits on the avatar's object, next to its PhotonView.</summary>
public class PhysGrabber : MonoBehaviour
{
    /// <summary>The local player's grabber.</summary>
    public static PhysGrabber instance;
    public PlayerAvatar playerAvatar;
    public bool grabbed;
    public PhysGrabObject grabbedObject;
    public float grabDisabledUntil;

    void Awake() { var view = GetComponent<PhotonView>(); if (view == null || view.IsMine) instance = this; }

    /// <summary>Lets go of the held object (-1: whatever is held) and cannot grab for a while.</summary>
    public void ReleaseObject(int photonViewID, float disableTimer)
    {
        var held = grabbedObject;
        var view = held != null ? held.GetComponent<PhotonView>() : null;
        if (photonViewID >= 0 && (view == null || view.ViewID != photonViewID)) return;
        if (held != null) held.GrabEnded(this);
        grabbed = false;
        grabbedObject = null;
        grabDisabledUntil = Time.time + disableTimer;
    }
}

/// <summary>The raw input values; the host sets the fields.</summary>
public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    public float movementX, movementY, mouseX, mouseY;

    void Awake() => instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetMovementX() => movementX;
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetMovementY() => movementY;
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetMouseX() => mouseX;
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetMouseY() => mouseY;
}
