/*
 * Shifts the main camera back for a third-person view and can override its field of view, only
 * while each frame renders: OnPreCull saves the camera's position and FOV and then changes them,
 * and OnPostRender puts them back. The UI switches only queue requests, and Tick applies them once
 * per frame after first undoing any shift still left applied. While third person is on, Tick
 * renews the avatar's self-visibility override every half second, each time for two seconds. Init
 * hooks both camera callbacks and Shutdown turns everything off, restores the camera and unhooks
 * them.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace RepoMenu
{
    // Third-person and custom FOV view through an OnPreCull camera shift, with
    // the avatar's self-visibility override refreshed to keep the own body
    // visible. The camera is restored after rendering.
    internal static class CameraFx
    {
        internal static bool ThirdPerson;
        internal static bool FovOn;
        internal static float Distance = 3f;
        internal static float Fov = 75f;
        /// <summary>
        /// Null means no request; a value is a toggle that the next Tick picks up.
        /// </summary>
        static bool? pendingThird;
        static bool? pendingFovOn;
        static bool pendingReset;
        /// <summary>
        /// Unscaled time of the next self-visibility refresh; zero makes the next third-person Tick
        /// refresh at once.
        /// </summary>
        static float nextShowSelf;
        static Camera saved;
        static Vector3 savedPos;
        static float savedFov;
        /// <summary>
        /// True from OnPreCull until Restore, meaning saved, savedPos and savedFov still have to be
        /// written back.
        /// </summary>
        static bool applied;
        internal static void Init()
        {
            try
            {
                Camera.onPreCull += OnPreCull;
                Camera.onPostRender += OnPostRender;
            }
            catch (Exception e) { Plugin.LogWarn("CameraFx init: " + e.Message); }
        }
        internal static void Shutdown()
        {
            ThirdPerson = false;
            FovOn = false;
            Restore();
            EndShowSelf();
            try
            {
                Camera.onPreCull -= OnPreCull;
                Camera.onPostRender -= OnPostRender;
            }
            catch { }
        }
        internal static void Tick()
        {
            // A shift left in place, such as when the camera culled but OnPostRender never ran for
            // it, is undone before any setting changes.
            if (applied) Restore();
            if (pendingReset)
            {
                pendingReset = false;
                pendingThird = null;
                pendingFovOn = null;
                ThirdPerson = false;
                FovOn = false;
                Fov = 75f;
                Distance = 3f;
                Restore();
                EndShowSelf();
            }
            // Drops a request that matches the current state, so selecting the active mode again
            // neither ends nor restarts the override.
            if (pendingThird != null && pendingThird.Value == ThirdPerson) pendingThird = null;
            if (pendingThird != null)
            {
                bool want = pendingThird.Value;
                pendingThird = null;
                // Turning third person off sends a zero-second override so the own body is hidden
                // again.
                if (ThirdPerson && !want)
                {
                    EndShowSelf();
                }
                ThirdPerson = want;
                nextShowSelf = 0f;
            }
            if (pendingFovOn != null)
            {
                FovOn = pendingFovOn.Value;
                pendingFovOn = null;
            }
            if (ThirdPerson && Time.unscaledTime >= nextShowSelf)
            {
                // Renewed every 0.5 s with a 2 s duration, so each override outlasts the gap
                // before the next one.
                nextShowSelf = Time.unscaledTime + 0.5f;
                ShowSelf(2f);
            }
        }
        static void ShowSelf(float seconds)
        {
            try
            {
                PlayerAvatar avatar = Game.LocalAvatar;
                if (avatar == null) return;
                object visuals = Game.Get(avatar, "playerAvatarVisuals");
                if (visuals != null) Game.Call(visuals, "ShowSelfOverride", seconds);
            }
            catch { }
        }
        static void EndShowSelf()
        {
            ShowSelf(0f);
        }
        // UI actions only record the request, the camera work runs in Tick even
        // with the menu closed.
        internal static void SetThirdPerson(bool on)
        {
            pendingThird = on;
        }
        /// <summary>
        /// Prefers the game director's camera and falls back to Camera.main when it is missing or
        /// the lookup throws.
        /// </summary>
        static Camera MainCam()
        {
            try
            {
                GameDirector gd = Game.Director;
                Camera game = gd != null ? gd.MainCamera : null;
                if (game != null) return game;
            }
            catch { }
            return Camera.main;
        }
        static void OnPreCull(Camera cam)
        {
            if (!ThirdPerson && !FovOn) return;
            // Every camera raises onPreCull, so every camera except the main one is left
            // untouched.
            if (cam == null || cam != MainCam()) return;
            saved = cam;
            savedPos = cam.transform.position;
            savedFov = cam.fieldOfView;
            applied = true;
            if (ThirdPerson)
            {
                Transform t = cam.transform;
                Vector3 origin = t.position;
                // Mostly backward with a small upward tilt: for a level forward view the direction
                // is about (-1, 0.12) before normalising, roughly 7 degrees above horizontal.
                Vector3 back = (-t.forward + Vector3.up * 0.12f).normalized;
                float dist = Mathf.Clamp(Distance, 0.5f, 12f);
                // A sphere sweep of radius 0.15 over all layers, ignoring triggers, pulls the
                // camera in front of walls: with Distance 3 and a hit at 2.0 the camera sits at
                // 1.9, and never nearer than 0.3.
                if (Physics.SphereCast(origin, 0.15f, back, out RaycastHit hit, dist, ~0, QueryTriggerInteraction.Ignore))
                    dist = Mathf.Max(0.3f, hit.distance - 0.1f);
                t.position = origin + back * dist;
            }
            // Clamped to 1 to 179 degrees, whatever value was written to Fov.
            if (FovOn) cam.fieldOfView = Mathf.Clamp(Fov, 1f, 179f);
        }
        static void OnPostRender(Camera cam)
        {
            if (applied && cam == saved) Restore();
        }
        /// <summary>
        /// Can be called repeatedly: with nothing saved it only clears the flags.
        /// </summary>
        static void Restore()
        {
            if (saved != null)
            {
                try
                {
                    saved.transform.position = savedPos;
                    saved.fieldOfView = savedFov;
                }
                catch { }
            }
            saved = null;
            applied = false;
        }
        internal static void DrawUi()
        {
            bool third = Theme.Switch(ThirdPerson, "Third-person camera (shows your body)");
            // The switch shows the current state and only queues the change; ThirdPerson itself
            // flips in Tick.
            if (third != ThirdPerson) pendingThird = third;
            if (ThirdPerson)
            {
                Distance = Theme.Slider("Distance", Distance, 0.8f, 10f, "0.0", 0.1f, 90f);
            }

            bool fovOn = Theme.Switch(FovOn, "Custom FOV");
            if (fovOn != FovOn) pendingFovOn = fovOn;
            if (FovOn)
            {
                Fov = Theme.Slider("FOV", Fov, 5f, 170f, "0", 1f, 90f);
                // Quick presets: tiny, normal, wide, fisheye
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Tiny 10")) Fov = 10f;
                if (GUILayout.Button("Normal 75")) Fov = 75f;
                if (GUILayout.Button("Wide 120")) Fov = 120f;
                if (GUILayout.Button("Fisheye 170")) Fov = 170f;
                GUILayout.EndHorizontal();
            }

            // Handled on the next Tick, which drops pending toggles, turns both modes off and
            // restores FOV 75 and distance 3.
            if (GUILayout.Button("Reset view")) pendingReset = true;
            GUILayout.Label("Reset view turns both off and puts the camera back instantly.", Theme.Small);
        }
    }
}
