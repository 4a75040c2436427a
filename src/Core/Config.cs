/*
 * Registers a MelonLoader preferences category that holds one boolean, the auto-clean switch, and
 * saves it to disk. Init must run before anything reads AutoCleanOnLevelLoad. The entry defaults
 * to false, and LoadFromFile then replaces that with any saved value.
 */
using MelonLoader;

namespace BloodCleaner
{
    internal static class Config
    {
        private static MelonPreferences_Category _category;
        public static MelonPreferences_Entry<bool> AutoCleanOnLevelLoad;

        public static void Init()
        {
            _category = MelonPreferences.CreateCategory("BloodCleaner", "Blood Cleaner");
            AutoCleanOnLevelLoad = _category.CreateEntry(
                "AutoCleanOnLevelLoad",
                false,
                "Auto-clean on map load",
                "Clear decals, pose-space hit marks, and named blood splatters five seconds after loading a map.");
            _category.LoadFromFile(false);
        }

        public static void Save()
        {
            try
            {
                // The null-conditional call turns Save into a no-op when Init has not run.
                _category?.SaveToFile(false);
            }
            catch
            {
                // Preferences are convenience state and should not affect cleanup.
            }
        }
    }
}
