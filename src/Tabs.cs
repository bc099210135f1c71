/*
 * Opens and closes the plug-in's window with F1 and draws its three tabs. Tick runs each Update:
 * opening saves the cursor's lock state and visibility and notifies Rules, and closing restores
 * them. While the window is open the cursor stays unlocked and visible. Draw runs in OnGUI and
 * lays out a tab column on the left and the selected tab's content on the right.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace RepoMenu
{
    // The menu window. One key opens and closes it; its tabs hold the Rule Builder, the camera
    // view and the settings.
    internal static class Tabs
    {
        internal const Key MenuKey = Key.F1;
        internal static bool Open;
        private static int current;
        private static Rect window = new Rect(80f, 60f, 980f, 600f);
        private static CursorLockMode savedLock;
        private static bool savedVisible;
        private static readonly string[] Names = { "If / Then", "Camera", "Settings" };
        /// <summary>
        /// Parallel to Names: each entry is the icon index passed to Theme.TabIconSm for the tab at
        /// the same position.
        /// </summary>
        private static readonly int[] Icons = { 9, 14, 18 };   // fun, visuals, settings

        // Call from Update.
        internal static void Tick()
        {
            var keyboard = Keyboard.current;
            if (keyboard != null && keyboard[MenuKey].wasPressedThisFrame) Toggle();
            if (!Open) return;
            // Set on every frame while open, not only when opening, so the cursor stays free for
            // as long as the menu shows.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private static void Toggle()
        {
            Open = !Open;
            if (Open)
            {
                // Saved before the menu takes over the cursor, so closing can put back exactly
                // what was there.
                savedLock = Cursor.lockState;
                savedVisible = Cursor.visible;
                Rules.MenuOpened();
            }
            else
            {
                Cursor.lockState = savedLock;
                Cursor.visible = savedVisible;
            }
        }

        // Call from OnGUI.
        internal static void Draw()
        {
            if (!Open) return;
            if (Theme.Skin != null) GUI.skin = Theme.Skin;
            // The returned rect is stored so the window keeps its position and fitted size from
            // one frame to the next.
            window = GUILayout.Window(0x5E70, window, DrawWindow, "", Theme.Window);
        }

        private static void DrawWindow(int id)
        {
            // The circus frame is drawn only in the Repaint pass, not in Layout or input passes.
            if (Silly.On && Event.current.type == EventType.Repaint) Silly.DrawFrame(window.width, window.height);
            GUILayout.Label(new GUIContent("RepoMenu", Theme.Logo), Theme.TitleBar);
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(200f));
            for (int i = 0; i < Names.Length; i++)
                if (GUILayout.Button(new GUIContent(" " + Names[i], Theme.TabIconSm(Icons[i])), i == current ? Theme.TabItemActive : Theme.TabItem))
                    current = i;
            GUILayout.EndVertical();
            GUILayout.BeginVertical(Theme.Box);
            if (current == 0) Rules.DrawTab();
            else if (current == 1)
            {
                Section("Camera");
                CameraFx.DrawUi();
            }
            else
            {
                Section("Settings");
                // Theme.Switch returns the new state, so Silly.Toggle runs only on the frame the
                // switch is clicked.
                if (Theme.Switch(Silly.On, "Circus menu theme") != Silly.On) Silly.Toggle();
            }
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }

        internal static void Section(string title) => GUILayout.Label(title, Theme.Section);
    }
}
