/*
 * Wires the mod into MelonLoader's lifecycle. Initialization sets up preferences and then the
 * menu, and each frame advances any running cleanup pass. A scene load cancels old work and, if
 * auto-clean is on, starts a complete cleanup after a five-second countdown.
 */
using System;
using MelonLoader;

[assembly: MelonInfo(typeof(BloodCleaner.Main), "BloodCleaner", "1.0.0")]

namespace BloodCleaner
{
    public class Main : MelonMod
    {
        private bool _autoCleanPending;
        private float _autoCleanTimer;

        public override void OnInitializeMelon()
        {
            try
            {
                // Config.Init must come first because the menu reads the auto-clean entry when it
                // is built.
                Config.Init();
                BloodCleanerMenu.Build();
                MelonLogger.Msg("[BloodCleaner] Loaded. Open BoneMenu > Blood Cleaner.");
            }
            catch (Exception exception)
            {
                MelonLogger.Error("[BloodCleaner] Initialization failed: " + exception);
            }
        }

        public override void OnUpdate()
        {
            try
            {
                DecalCleaner.Tick();

                // Begin runs after this frame's Tick, so an auto-started pass processes its first
                // batch on the next frame.
                if (!_autoCleanPending) return;
                // Counts down by Unity's frame delta; at 60 frames per second the 5-second timer
                // reaches zero after about 300 frames.
                _autoCleanTimer -= UnityEngine.Time.deltaTime;
                if (_autoCleanTimer <= 0f)
                {
                    _autoCleanPending = false;
                    DecalCleaner.Begin(includeAllDecals: true);
                }
            }
            catch (Exception exception)
            {
                MelonLogger.Warning("[BloodCleaner] Update failed: " + exception.Message);
            }
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            // Work queued for the old level must not run after a map change.
            DecalCleaner.Cancel();
            // The null check covers a failed initialization in which the entry was never created.
            _autoCleanPending = Config.AutoCleanOnLevelLoad != null && Config.AutoCleanOnLevelLoad.Value;
            _autoCleanTimer = 5f;
            if (_autoCleanPending)
                MelonLogger.Msg("[BloodCleaner] Auto-clean queued for the newly loaded map.");
        }

        public override void OnDeinitializeMelon()
        {
            _autoCleanPending = false;
            DecalCleaner.Cancel();
        }
    }
}
