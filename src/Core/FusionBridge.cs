/*
 * Adds the behaviours of remote player rigs to the cleanup queue when the LabFusion assembly is
 * loaded. It reaches the player list only through reflection, so the mod runs with or without that
 * assembly. It finds the assembly by name, then the NetworkPlayer type, its static Players field
 * and the RigRefs.RigManager property chain, and takes every behaviour under each rig's root
 * transform. Any stage that fails stops the lookup, records a status sentence and returns zero,
 * and GetStatus hands the latest sentence to the menu.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using MelonLoader;
using UnityEngine;
using Il2CppArr = Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace BloodCleaner
{
    internal static class FusionBridge
    {
        private const BindingFlags PublicStatic = BindingFlags.Public | BindingFlags.Static;
        private const BindingFlags PublicInstance = BindingFlags.Public | BindingFlags.Instance;
        /// <summary>
        /// Overwritten on each AppendNetworkPlayerComponents call; this text remains until the
        /// first cleanup pass.
        /// </summary>
        private static string _status = "Fusion has not been checked yet.";

        /// <summary>
        /// Appends the behaviours of network player rigs when LabFusion exposes
        /// its public NetworkPlayer API. If the API is absent, the scene-wide
        /// cleanup still covers the local scene.
        /// </summary>
        public static int AppendNetworkPlayerComponents(List<MonoBehaviour> destination, HashSet<int> seen)
        {
            int players = 0;
            try
            {
                Assembly? fusion = null;
                // Compares exact simple assembly names and stops at the first match.
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assembly != null && assembly.GetName().Name == "LabFusion")
                    {
                        fusion = assembly;
                        break;
                    }
                }

                if (fusion == null)
                {
                    _status = "LabFusion not detected; the normal scene-wide cleanup is available.";
                    return 0;
                }

                Type? networkPlayerType = fusion.GetType("LabFusion.Entities.NetworkPlayer", false);
                if (networkPlayerType == null)
                {
                    _status = "LabFusion detected, but its NetworkPlayer type was not found. The scene-wide cleanup is still active.";
                    return 0;
                }

                FieldInfo? playersField = networkPlayerType.GetField("Players", PublicStatic);
                PropertyInfo? rigRefsProperty = networkPlayerType.GetProperty("RigRefs", PublicInstance);
                PropertyInfo? rigManagerProperty = rigRefsProperty?.PropertyType.GetProperty("RigManager", PublicInstance);
                // All three members are required, because without any one of them the rig root
                // cannot be reached; the cleanup then relies on the scene scan alone.
                if (playersField == null || rigRefsProperty == null || rigManagerProperty == null)
                {
                    _status = "LabFusion detected, but its player API differs. The scene-wide cleanup is still active.";
                    return 0;
                }

                IEnumerable? collection = playersField.GetValue(null) as IEnumerable;
                if (collection == null)
                {
                    _status = "LabFusion detected, but its player list is unavailable. The scene-wide cleanup is still active.";
                    return 0;
                }

                // Enumerated without a generic type, so any enumerable player collection works.
                foreach (object? player in collection)
                {
                    if (player == null) continue;
                    try
                    {
                        object? rigRefs = rigRefsProperty.GetValue(player, null);
                        if (rigRefs == null) continue;

                        Component? rigManager = rigManagerProperty.GetValue(rigRefs, null) as Component;
                        if (rigManager == null || rigManager.transform == null) continue;

                        // The root transform covers the whole rig hierarchy, not only the
                        // RigManager's own subtree.
                        Transform root = rigManager.transform.root;
                        if (root == null) continue;
                        // A rig is counted once its root is found, before its behaviours are read,
                        // so a rig that throws during the child search still counts.
                        players++;

                        Il2CppArr.Il2CppArrayBase<MonoBehaviour> behaviours = root.GetComponentsInChildren<MonoBehaviour>(true);
                        for (int i = 0; i < behaviours.Length; i++)
                            AddUnique(behaviours[i], destination, seen);
                    }
                    catch
                    {
                        // Skip one unreadable rig without disabling the rest.
                    }
                }

                _status = $"LabFusion detected; included {players} network player rig(s) in the cleanup pass. Cleanup remains local to this client.";
            }
            catch (Exception exception)
            {
                _status = $"LabFusion bridge unavailable ({exception.GetType().Name}); the scene-wide cleanup is still active.";
                MelonLogger.Warning($"[BloodCleaner] Fusion bridge fallback: {exception.Message}");
            }

            // Zero on every early fallback path; after an outer exception it is however many rigs
            // were counted before the failure.
            return players;
        }

        private static void AddUnique(MonoBehaviour behaviour, List<MonoBehaviour> destination, HashSet<int> seen)
        {
            if (behaviour == null) return;
            try
            {
                int id = behaviour.GetInstanceID();
                // Writes into the caller's list and set, so deduplication is shared with the
                // scene-wide scan.
                if (seen.Add(id)) destination.Add(behaviour);
            }
            catch
            {
            }
        }

        public static string GetStatus() => _status;
    }
}
