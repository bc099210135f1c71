using BepInEx;

namespace RepoMenu
{
    // The class the mod loader creates: it starts every part and runs them each frame.
    [BepInPlugin("RepoMenu", "RepoMenu", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private static Plugin instance;
        /// <summary>True until the theme sheets are loaded, and again after the theme changes.</summary>
        private bool loadTheme = true;

        internal static void LogInfo(string msg) { if (instance != null) instance.Logger.LogInfo(msg); }
        internal static void LogWarn(string msg) { if (instance != null) instance.Logger.LogWarning(msg); }

        private void Awake()
        {
            instance = this;
            Silly.Init(Config);
            Rules.Init();
            CameraFx.Init();
            GagFx.Init();
            Features.Init();
        }

        private void Update()
        {
            if (Silly.ApplyPending()) loadTheme = true;
            Tabs.Tick();
            Commands.Tick();
            Rules.Tick();
            CameraFx.Tick();
            GagFx.Tick();
            Wanted.Tick();
        }

        private void OnGUI()
        {
            Theme.Init();
            if (loadTheme)
            {
                loadTheme = false;
                Silly.Load();
            }
            Tabs.Draw();
        }

        private void OnDestroy()
        {
            Rules.Shutdown();
            CameraFx.Shutdown();
            GagFx.Shutdown();
        }
    }
}
