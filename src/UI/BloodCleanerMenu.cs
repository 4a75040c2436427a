/*
 * Builds a root BoneMenu page with two cleanup actions, an auto-clean toggle and a Fusion status
 * logger. Build must run after Config.Init, since the toggle's initial state is read from the
 * preference at build time. Toggling writes the preference and saves it at once.
 */
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;
using Page = BoneLib.BoneMenu.Page;

namespace BloodCleaner
{
    internal static class BloodCleanerMenu
    {
        private static readonly Color C_RED = new Color(1f, 0.36f, 0.34f);
        private static readonly Color C_ORANGE = new Color(1f, 0.65f, 0.28f);
        private static readonly Color C_CYAN = new Color(0.45f, 0.90f, 1.00f);
        private static readonly Color C_WHITE = Color.white;

        public static void Build()
        {
            var page = Page.Root.CreatePage("Blood Cleaner", C_RED, 0, true);

            // Both actions call Begin, which refuses to start while a pass is already running.
            page.CreateFunction("Clear blood + impact decals", C_RED, () => DecalCleaner.Begin(includeAllDecals: true));
            page.CreateFunction("Clear named blood only", C_ORANGE, () => DecalCleaner.Begin(includeAllDecals: false));
            page.CreateBool("Auto-clean after map load", C_CYAN, Config.AutoCleanOnLevelLoad.Value, value =>
            {
                Config.AutoCleanOnLevelLoad.Value = value;
                Config.Save();
            });
            page.CreateFunction("Fusion status", C_WHITE, () => MelonLogger.Msg($"[BloodCleaner] {FusionBridge.GetStatus()}"));
        }
    }
}
