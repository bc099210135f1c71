/*
 * Times a set of short disorienting effects for the local player: inverted controls, mouse drift,
 * camera shake and roll, a zoom-in, flashlight flicker or blackout, a voice pitch shift and a
 * synthesised heartbeat. Most effects only store a deadline against unscaled time. Harmony
 * postfixes on the input getters, the per-frame Tick and the camera pre-cull and post-render
 * callbacks check those deadlines and act on them. Init must run first so the patches, callbacks
 * and zoom owner object exist, and Tick must be called every frame. Shutdown zeroes every deadline
 * and puts the light and camera back.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RepoMenu
{
    // Gag mode effects. Each one is cheap to fire: most are a timestamp consulted per
    // frame, the rest are a single toggle.
    internal static class GagFx
    {
        /// <summary>
        /// Each is an unscaled-time deadline, and its effect is active while Time.unscaledTime is
        /// below it. Zero means off, and firing an effect again just moves its deadline.
        /// </summary>
        static float invertUntil, driftUntil, spinUntil, shakeUntil, flickerUntil, blackoutUntil, heartbeatUntil;
        /// <summary>
        /// Signed mouse X offset of plus or minus 0.35, picked once per LookDrift call and added
        /// every time the X getter runs until the drift ends.
        /// </summary>
        static float driftBias;

        // Saved flashlight state, and the light it was saved from
        static bool lightSaved, lightWasOn;
        /// <summary>
        /// Checked against the current spotlight, so a different light gets its own saved state
        /// instead of being given another light's.
        /// </summary>
        static Light savedLight;

        // ---------- Init / lifecycle ----------
        internal static void Init()
        {
            try
            {
                // Persistent hidden object used as the owner identity for the zoom override.
                zoomToken = new GameObject("RepoMenuGagFx");
                UnityEngine.Object.DontDestroyOnLoad(zoomToken);
                zoomToken.hideFlags = HideFlags.HideAndDontSave;

                // Tries the assembly-qualified name first and then a search by name. If neither
                // finds the type, no input effects are patched, but the camera callbacks are still
                // hooked.
                var input = Type.GetType("InputManager, Assembly-CSharp")
                            ?? AccessTools.TypeByName("InputManager");
                if (input != null)
                {
                    var h = new Harmony("repomenu.gagfx");
                    Patch(h, input, "GetMovementX", nameof(PostMoveX));
                    Patch(h, input, "GetMovementY", nameof(PostMoveY));
                    Patch(h, input, "GetMouseX", nameof(PostMouseX));
                    Patch(h, input, "GetMouseY", nameof(PostMouseY));
                }

                Camera.onPreCull += OnPreCull;
                Camera.onPostRender += OnPostRender;
            }
            catch (Exception ex)
            {
                Plugin.LogWarn("GagFx init: " + ex.Message);
            }
        }

        /// <summary>
        /// Does nothing if either method is missing, so one absent getter disables only the effect
        /// that depends on it.
        /// </summary>
        static void Patch(Harmony h, Type type, string target, string postfix)
        {
            var m = AccessTools.Method(type, target);
            var p = AccessTools.Method(typeof(GagFx), postfix);
            if (m != null && p != null)
                h.Patch(m, postfix: new HarmonyMethod(p));
        }

        internal static void Shutdown()
        {
            // Zeroing spinUntil before RevertRoll means OnPreCull will not roll the camera again
            // after shutdown.
            invertUntil = driftUntil = spinUntil = shakeUntil = 0f;
            flickerUntil = blackoutUntil = heartbeatUntil = 0f;
            RestoreLight();
            RevertRoll();
            try
            {
                Camera.onPreCull -= OnPreCull;
                Camera.onPostRender -= OnPostRender;
            }
            catch { }
            if (zoomToken != null)
            {
                UnityEngine.Object.Destroy(zoomToken);
                zoomToken = null;
            }
        }

        // ---------- Patches ----------
        static void PostMoveX(ref float __result) { if (Time.unscaledTime < invertUntil) __result = -__result; }
        static void PostMoveY(ref float __result) { if (Time.unscaledTime < invertUntil) __result = -__result; }
        /// <summary>
        /// Inversion is applied before drift, so the bias keeps its own sign even while the
        /// controls are inverted.
        /// </summary>
        static void PostMouseX(ref float __result)
        {
            float t = Time.unscaledTime;
            if (t < invertUntil) __result = -__result;
            if (t < driftUntil) __result += driftBias;
        }
        static void PostMouseY(ref float __result) { if (Time.unscaledTime < invertUntil) __result = -__result; }

        // ---------- Effects ----------
        internal static void CameraShake(float duration)
        {
            shakeUntil = Time.unscaledTime + duration;
            // Resetting the shake timer makes the next Tick shake at once instead of waiting out
            // an interval left over from an earlier run.
            nextShake = 0f;
        }

        internal static void CameraSpin(float duration)
        {
            spinUntil = Time.unscaledTime + duration;
            // The roll angle is measured from this moment, so every spin starts at 0 degrees.
            spinStart = Time.unscaledTime;
        }

        internal static void SlowZoom(float duration)
        {
            var cz = CameraZoom.Instance;
            if (cz == null || zoomToken == null) return;
            // The hidden token is passed as the override's owner. The method returns early if the
            // zoom instance or the token is missing, for example before Init has run.
            cz.OverrideZoomSet(35f, duration, 0.3f, 1.5f, zoomToken, 0);
        }

        internal static void LookDrift(float duration)
        {
            driftUntil = Time.unscaledTime + duration;
            // For example, a random value of 0.3 gives -0.35, which is a steady drift in one
            // direction for the whole duration.
            driftBias = (UnityEngine.Random.value < 0.5f ? -1f : 1f) * 0.35f;
        }

        internal static void InvertedControls(float duration) { invertUntil = Time.unscaledTime + duration; }
        internal static void FlashlightFlicker(float duration) { flickerUntil = Time.unscaledTime + duration; }
        internal static void FlashlightBlackout(float duration) { blackoutUntil = Time.unscaledTime + duration; }

        internal static void VoicePitch(bool high, float duration)
        {
            var pc = Game.Controller;
            if (pc == null) return;
            // Uses 1.9 for a high pitch and 0.55 for a low one, and does nothing if there is no
            // controller.
            pc.OverrideVoicePitch(high ? 1.9f : 0.55f, 0.4f, 0.4f, duration);
        }

        internal static void Heartbeat(float duration)
        {
            heartbeatUntil = Time.unscaledTime + duration;
            nextHeartbeat = 0f;
        }

        // ---------- Per-frame ----------
        static float nextShake, nextHeartbeat;
        static AudioClip heartbeatClip;

        internal static void Tick()
        {
            float t = Time.unscaledTime;

            // Fires a shake every 0.18 s while active, so a 1 s shake makes about six calls. Any
            // failure in the shake call is swallowed.
            if (t < shakeUntil && t >= nextShake)
            {
                nextShake = t + 0.18f;
                try { SemiFunc.CameraShake(1.2f, 0.35f); } catch { }
            }

            // Clears any roll left once the spin has ended. During a spin, OnPostRender already
            // reverts the roll every frame.
            if (t >= spinUntil) RevertRoll();

            bool blackout = t < blackoutUntil;
            bool flicker = t < flickerUntil;
            if (blackout || flicker)
            {
                var avatar = Game.LocalAvatar;
                var flash = avatar != null ? avatar.flashlightController : null;
                var light = flash != null ? flash.spotlight : null;
                if (light != null)
                {
                    // The original state is saved only once per light, at the start of a run.
                    // Otherwise flicker toggling would overwrite it.
                    if (!lightSaved || light != savedLight) { lightWasOn = light.enabled; savedLight = light; lightSaved = true; }
                    // Blackout overrides flicker. Flicker runs on a 0.22 s cycle with the light on
                    // for the first 0.11 s. For example, at t = 5.3 the remainder is 5.3 - 24×0.22
                    // = 0.02, so the light is on.
                    bool on = !blackout && flicker && Mathf.Repeat(t, 0.22f) < 0.11f;
                    light.enabled = on;
                }
            }
            else if (lightSaved) RestoreLight();

            // Beats fire every 0.85 s while active, starting on the first Tick after Heartbeat is
            // called.
            if (t < heartbeatUntil && t >= nextHeartbeat)
            {
                nextHeartbeat = t + 0.85f;
                PlayHeartbeat();
            }
        }

        static void RestoreLight()
        {
            if (!lightSaved) return;
            var avatar = Game.LocalAvatar;
            var flash = avatar != null ? avatar.flashlightController : null;
            var light = flash != null ? flash.spotlight : null;
            // Restores the light only if it is still the one that was saved. The saved flag is
            // cleared either way, so the next run saves a fresh state.
            if (light != null && light == savedLight) light.enabled = lightWasOn;
            lightSaved = false;
        }

        // Owner identity object for the zoom override.
        static GameObject zoomToken;

        // ---------- Camera roll ----------
        static float spinStart;
        static Transform rolledCam;
        static Quaternion rolledOriginal;

        static void RevertRoll()
        {
            if (rolledCam != null)
            {
                try { rolledCam.rotation = rolledOriginal; } catch { }
            }
            rolledCam = null;
        }

        // Rolls the main camera just before culling; OnPostRender puts it back.
        static void OnPreCull(Camera cam)
        {
            // Only the main camera is rolled, and every other camera renders untouched.
            if (cam == null || cam != Camera.main) return;
            float t = Time.unscaledTime;
            if (t >= spinUntil) return;
            // For example, 2.5 s after the start this gives 225 degrees.
            float angle = Mathf.Repeat(90f * (t - spinStart), 360f);   // a quarter turn per second
            rolledCam = cam.transform;
            // The unrolled rotation is kept so OnPostRender can put it back. The roll therefore
            // exists only during this camera's render.
            rolledOriginal = rolledCam.rotation;
            rolledCam.rotation = rolledOriginal * Quaternion.Euler(0f, 0f, angle);
        }

        static void OnPostRender(Camera cam)
        {
            // Reverts only when the rendering camera is the one that was rolled.
            if (rolledCam != null && cam != null && cam.transform == rolledCam)
                RevertRoll();
        }

        // ---------- Synthesised heartbeat ----------
        // A thump+thump pair: short decaying sines, normalised to a 0.9 peak.
        static AudioClip HeartbeatClip()
        {
            // The clip is built on the first call and reused afterwards.
            if (heartbeatClip != null) return heartbeatClip;

            const int rate = 44100;
            // 26460 samples is 0.6 s at 44100 Hz.
            var data = new float[26460];   // 0.6s: lub + dub

            for (int i = 0; i < data.Length; i++)
            {
                float t = i / (float)rate;
                // The first thump is a 55 Hz sine decaying at exp(-25t). The second starts 0.22 s
                // later at 48 Hz with 0.7 of the first one's amplitude.
                float v = Mathf.Sin(2f * Mathf.PI * 55f * t) * Mathf.Exp(-t * 25f);          // lub

                float t2 = t - 0.22f;
                if (t2 > 0f)
                    v += Mathf.Sin(2f * Mathf.PI * 48f * t2) * Mathf.Exp(-t2 * 28f) * 0.7f;   // dub

                data[i] = v;
            }

            float peak = 0f;
            foreach (var s in data) peak = Mathf.Max(peak, Mathf.Abs(s));
            // Scales the samples so the largest one reaches 0.9. The guard avoids dividing by zero
            // on a silent buffer.
            if (peak > 0f)
                for (int i = 0; i < data.Length; i++) data[i] = data[i] / peak * 0.9f;

            // Creates a mono, non-streamed clip at 44100 Hz.
            heartbeatClip = AudioClip.Create("repomenu_heart", data.Length, 1, rate, false);
            heartbeatClip.SetData(data, 0);
            return heartbeatClip;
        }

        static void PlayHeartbeat()
        {
            var clip = HeartbeatClip();
            if (clip == null) return;

            // Each beat gets its own hidden object and audio source, destroyed 0.2 s after the
            // clip ends, about 0.8 s in total. Beats that overlap therefore never cut each other
            // off.
            var go = new GameObject("repomenu_heart_sfx");
            go.hideFlags = HideFlags.HideAndDontSave;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            // A spatial blend of 0 plays the sound fully 2D, at the same volume wherever the
            // listener is.
            src.spatialBlend = 0f;
            src.volume = 0.7f;
            src.Play();
            UnityEngine.Object.Destroy(go, clip.length + 0.2f);
        }
    }
}
