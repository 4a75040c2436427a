/*
 * Hides blood in the loaded scene and, in the complete mode, also hides every decal and impact
 * visual. Begin snapshots every MonoBehaviour and Renderer, plus rig behaviours from FusionBridge,
 * into two deduplicated queues. Tick works through both queues one fixed batch per call and calls
 * Finish once both cursors reach the end. Behaviours are matched by type name (visual damage
 * controllers and decal projectors), renderers by blood-like names or materials, and matches are
 * disabled rather than destroyed. All state is static and shared, so a second Begin is refused
 * while a pass runs, and Cancel or Finish empties the queues and sets.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MelonLoader;
using UnityEngine;
using Il2CppArr = Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace BloodCleaner
{
    /// <summary>
    /// Keeps object discovery on the game thread, but spreads cleanup across
    /// frames so a long-lived map with many decals cannot freeze the client.
    /// </summary>
    internal static class DecalCleaner
    {
        /// <summary>
        /// Batch sizes per Tick. With 600 queued behaviours the component cursor goes 0, 250, 500,
        /// 600, so that queue empties on the third call; 1000 renderers at 400 per call also take
        /// three calls.
        /// </summary>
        private const int ComponentsPerFrame = 250;
        private const int RenderersPerFrame = 400;
        private const BindingFlags InstanceMembers =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Matching is by case-insensitive substring anywhere in a name, so "BloodPool_01" matches
        /// through "blood" and "Bleeding" matches through "bleed".
        /// </summary>
        private static readonly string[] BloodMarkers =
        {
            "blood", "gore", "splat", "splatter", "wound", "bleed"
        };

        /// <summary>
        /// Each work queue is paired with a set of instance IDs. The set stops an object from being
        /// queued twice when both the scene scan and the Fusion rig scan find it, because the rig
        /// scan writes into ComponentWork and SeenComponents directly.
        /// </summary>
        private static readonly List<MonoBehaviour> ComponentWork = new List<MonoBehaviour>(1024);
        private static readonly HashSet<int> SeenComponents = new HashSet<int>();
        private static readonly List<Renderer> RendererWork = new List<Renderer>(1024);
        private static readonly HashSet<int> SeenRenderers = new HashSet<int>();
        /// <summary>
        /// Instance IDs of renderers already handled in this pass, so a renderer hidden through its
        /// projector is not hidden and counted again if the renderer queue reaches it later.
        /// </summary>
        private static readonly HashSet<int> HiddenRenderers = new HashSet<int>();

        /// <summary>
        /// Next index to process in each queue; these only move forward while a pass runs.
        /// </summary>
        private static int _componentCursor;
        private static int _rendererCursor;
        /// <summary>
        /// Per-pass counters, reset in Begin and reported by Finish.
        /// </summary>
        private static int _projectorsFound;
        private static int _projectorsHidden;
        private static int _damageControllersReset;
        private static int _impactManagersCleared;
        private static int _impactManagerFailures;
        private static int _bloodRenderersHidden;
        private static int _alreadyHidden;
        /// <summary>
        /// Set by Begin: true hides every decal projector and resets damage controllers, while
        /// false limits projectors to those that pass the blood heuristic.
        /// </summary>
        private static bool _includeAllDecals;
        /// <summary>
        /// True from a successful Begin until Finish or Cancel; Tick does nothing while it is
        /// false.
        /// </summary>
        private static bool _running;

        public static void Begin(bool includeAllDecals)
        {
            // A second Begin during a pass is refused so the running queues and counters are not
            // overwritten.
            if (_running)
            {
                MelonLogger.Warning("[BloodCleaner] A cleanup pass is already running.");
                return;
            }

            // Clears leftovers from any cancelled pass before new work is queued.
            Cancel();
            _includeAllDecals = includeAllDecals;
            _projectorsFound = 0;
            _projectorsHidden = 0;
            _damageControllersReset = 0;
            _impactManagersCleared = 0;
            _impactManagerFailures = 0;
            _bloodRenderersHidden = 0;
            _alreadyHidden = 0;

            try
            {
                // Queue every behaviour in the scene, including inactive ones.
                Il2CppArr.Il2CppArrayBase<MonoBehaviour> behaviours =
                    UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(true);
                for (int i = 0; i < behaviours.Length; i++)
                    AddUnique(behaviours[i]);

                // Some blood is drawn by plain renderers rather than
                // DecalProjector behaviours. Sweep every renderer once.
                Il2CppArr.Il2CppArrayBase<Renderer> renderers = UnityEngine.Object.FindObjectsOfType<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                    AddUnique(renderers[i]);

                // Shares the seen set, so rig behaviours already found by the scene-wide search
                // are skipped; the return value is the number of rigs reached.
                int fusionPlayers = FusionBridge.AppendNetworkPlayerComponents(ComponentWork, SeenComponents);

                _componentCursor = 0;
                _rendererCursor = 0;
                _running = true;
                MelonLogger.Msg($"[BloodCleaner] Scan started: {ComponentWork.Count} behaviours and {RendererWork.Count} renderers queued; {(includeAllDecals ? "complete decal cleanup" : "named blood only")}. Fusion rigs included: {fusionPlayers}.");
                // With nothing queued the pass ends here, logging the empty result and its
                // warning.
                if (ComponentWork.Count == 0 && RendererWork.Count == 0)
                    Finish();
            }
            catch (Exception exception)
            {
                // A failed scan leaves no partial queue behind, and _running stays false.
                Cancel();
                MelonLogger.Error("[BloodCleaner] Could not scan the loaded scene: " + exception);
            }
        }

        public static void Tick()
        {
            if (!_running) return;

            try
            {
                ProcessComponents();
                ProcessRenderers();
                // Both batches run on every call, and the pass ends only when both queues are
                // exhausted, since they empty at different rates.
                if (_componentCursor >= ComponentWork.Count && _rendererCursor >= RendererWork.Count)
                    Finish();
            }
            catch (Exception exception)
            {
                MelonLogger.Warning($"[BloodCleaner] Cleanup batch failed: {exception.Message}");
                // An unexpected failure ends the whole pass but still logs the counts gathered so
                // far.
                Finish();
            }
        }

        /// <summary>
        /// Drops queued work without logging; it runs before a new pass, on scene load and on
        /// shutdown. Counters are left for Begin to reset.
        /// </summary>
        public static void Cancel()
        {
            _running = false;
            _componentCursor = 0;
            _rendererCursor = 0;
            ComponentWork.Clear();
            SeenComponents.Clear();
            RendererWork.Clear();
            SeenRenderers.Clear();
            HiddenRenderers.Clear();
        }

        private static void ProcessComponents()
        {
            // End of this batch, clamped to the queue length so the last batch can be shorter.
            int end = Math.Min(_componentCursor + ComponentsPerFrame, ComponentWork.Count);
            for (; _componentCursor < end; _componentCursor++)
            {
                MonoBehaviour behaviour = ComponentWork[_componentCursor];
                // Unity's overloaded null check also catches objects destroyed after they were
                // queued.
                if (behaviour == null) continue;
                try
                {
                    Type type = behaviour.GetType();
                    if (type == null) continue;

                    // Damage controllers are handled only in the complete mode, and they never
                    // fall through to the projector check, even when the named mode skips them.
                    if (type.Name.IndexOf("VisualDamageController", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (_includeAllDecals) ClearVisualDamage(behaviour, type);
                        continue;
                    }

                    // Match projectors by their type name, not by object name.
                    if (type.Name.IndexOf("DecalProjector", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    // In the named mode a projector must pass the blood heuristic first; in the
                    // complete mode every projector counts.
                    if (!_includeAllDecals && !LooksLikeBlood(behaviour, type)) continue;

                    _projectorsFound++;
                    if (HideProjector(behaviour)) _projectorsHidden++;
                }
                catch
                {
                    // Unity may reject members while a level is unloading.
                }
            }
        }

        private static void ProcessRenderers()
        {
            int end = Math.Min(_rendererCursor + RenderersPerFrame, RendererWork.Count);
            for (; _rendererCursor < end; _rendererCursor++)
            {
                Renderer renderer = RendererWork[_rendererCursor];
                // The blood check sits outside the try because LooksLikeBlood catches its own
                // failures and returns false.
                if (renderer == null || !LooksLikeBlood(renderer)) continue;
                try
                {
                    HideBloodRenderer(renderer);
                }
                catch
                {
                    // Same unloading-object rule as above.
                }
            }
        }

        /// <summary>
        /// Clears a damage controller in two independent steps, each found by reflection: a
        /// parameterless ResetHits on the controller, and a parameterless ClearImpacts on the
        /// object in its impactManager member. A missing step counts as a failure only when
        /// ResetHits also did not run, but any exception in the second step always counts. For
        /// example, a controller with ResetHits and no impact manager adds one reset and no
        /// failure.
        /// </summary>
        private static void ClearVisualDamage(MonoBehaviour behaviour, Type type)
        {
            bool resetHits = false;
            try
            {
                MethodInfo? resetMethod = type.GetMethod(
                    "ResetHits", InstanceMembers, null, Type.EmptyTypes, null);
                if (resetMethod != null)
                {
                    resetMethod.Invoke(behaviour, null);
                    resetHits = true;
                }
            }
            catch
            {
            }

            try
            {
                // Also clear the impacts held by the controller's impact manager.
                object? impactManager = ReadMember(behaviour, "impactManager");
                if (impactManager != null)
                {
                    MethodInfo? clearImpacts = impactManager.GetType().GetMethod(
                        "ClearImpacts", InstanceMembers, null, Type.EmptyTypes, null);
                    if (clearImpacts != null)
                    {
                        clearImpacts.Invoke(impactManager, null);
                        _impactManagersCleared++;
                    }
                    else if (!resetHits)
                        _impactManagerFailures++;
                }
                else if (!resetHits)
                    _impactManagerFailures++;
            }
            catch
            {
                _impactManagerFailures++;
            }

            // The controller counts as reset only if ResetHits was invoked without throwing.
            if (resetHits) _damageControllersReset++;
        }

        /// <summary>
        /// Disables the projector's renderer when one is found, otherwise the projector component.
        /// It reports true whether it hid something now or found it already hidden.
        /// </summary>
        private static bool HideProjector(MonoBehaviour behaviour)
        {
            // Hide the projector's renderer rather than the component itself.
            Renderer? renderer = FindProjectorRenderer(behaviour);
            if (renderer != null)
            {
                if (!renderer.enabled)
                {
                    _alreadyHidden++;
                    return true;
                }

                renderer.enabled = false;
                // Recording the ID stops the renderer pass from hiding and counting this renderer
                // a second time; the ID lookup is guarded because the object may be unloading.
                try { HiddenRenderers.Add(renderer.GetInstanceID()); }
                catch { }
                // Renderers hidden through a projector are reported in the blood-renderer total,
                // not separately.
                _bloodRenderersHidden++;
                return true;
            }

            // Without a renderer, disable the projector component instead.
            if (!behaviour.enabled)
            {
                _alreadyHidden++;
                return true;
            }

            behaviour.enabled = false;
            return true;
        }

        private static void HideBloodRenderer(Renderer renderer)
        {
            int id = renderer.GetInstanceID();
            // The ID is added before the enabled check, so an already-disabled renderer is also
            // counted only once per pass.
            if (HiddenRenderers.Contains(id)) return;

            HiddenRenderers.Add(id);
            if (!renderer.enabled)
            {
                _alreadyHidden++;
                return;
            }

            renderer.enabled = false;
            _bloodRenderersHidden++;
        }

        /// <summary>
        /// Checks the cheapest signals first: object and type names, then the names of the object's
        /// transform and up to two ancestors (three transforms in all), then material or atlas
        /// members read by reflection, and last the material of the projector's renderer. The first
        /// match returns true.
        /// </summary>
        private static bool LooksLikeBlood(MonoBehaviour behaviour, Type type)
        {
            if (HasBloodMarker(behaviour.name) || HasBloodMarker(type.Name)) return true;

            try
            {
                Transform transform = behaviour.transform;
                for (int depth = 0; transform != null && depth < 3; transform = transform.parent, depth++)
                {
                    if (HasBloodMarker(transform.name)) return true;
                }
            }
            catch
            {
                // Missing/destroyed Unity objects are simply not treated as blood.
            }

            // Check the projector's material and atlas members for blood names.
            if (MemberHasBloodMarker(behaviour, "decalMaterial") ||
                MemberHasBloodMarker(behaviour, "atlasData") ||
                MemberHasBloodMarker(behaviour, "atlasSelection") ||
                MemberHasBloodMarker(behaviour, "material"))
                return true;

            // Last because it may fall back to a search of child renderers.
            Renderer renderer = FindProjectorRenderer(behaviour);
            return renderer != null && MaterialHasBloodMarker(renderer);
        }

        /// <summary>
        /// Stricter than the projector check: an ancestor name needs a blood marker plus either a
        /// decal marker or "blood" itself. So a parent named "GoreRoot" does not match, but
        /// "WoundDecals" or "BloodFX" does. Only two ancestors are checked.
        /// </summary>
        private static bool LooksLikeBlood(Renderer renderer)
        {
            try
            {
                if (HasBloodMarker(renderer.name) || HasBloodMarker(renderer.gameObject.name))
                    return true;

                Transform? parent = renderer.transform.parent;
                for (int depth = 0; parent != null && depth < 2; parent = parent.parent, depth++)
                {
                    string name = parent.name;
                    if (HasBloodMarker(name) &&
                        (HasDecalMarker(name) || name.IndexOf("blood", StringComparison.OrdinalIgnoreCase) >= 0))
                        return true;
                }

                // Skinned meshes must not receive the looser material-based
                // match used for other renderers.
                if (renderer.GetType().Name.IndexOf("SkinnedMeshRenderer", StringComparison.OrdinalIgnoreCase) >= 0)
                    return false;

                // Any other renderer whose shared material name holds a blood marker is treated as
                // blood.
                return MaterialHasBloodMarker(renderer);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads sharedMaterial rather than material, which would create a per-renderer material
        /// instance.
        /// </summary>
        private static bool MaterialHasBloodMarker(Renderer renderer)
        {
            try
            {
                Material? material = renderer.sharedMaterial;
                return material != null && HasBloodMarker(material.name);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A Unity object is tested by its name first, then any value by its ToString text, so a
        /// plain string or enum member is matched by its own text.
        /// </summary>
        private static bool MemberHasBloodMarker(object? instance, string memberName)
        {
            object? value = ReadMember(instance, memberName);
            if (value == null) return false;
            if (value is UnityEngine.Object unityObject && HasBloodMarker(unityObject.name))
                return true;
            return HasBloodMarker(value.ToString());
        }

        /// <summary>
        /// Reads a named instance member, public or not, trying a non-indexed property before a
        /// field. A missing member, or a getter that throws, yields null.
        /// </summary>
        private static object? ReadMember(object? instance, string memberName)
        {
            if (instance == null) return null;
            try
            {
                Type type = instance.GetType();
                PropertyInfo? property = type.GetProperty(memberName, InstanceMembers);
                if (property != null && property.GetIndexParameters().Length == 0)
                    return property.GetValue(instance, null);

                FieldInfo? field = type.GetField(memberName, InstanceMembers);
                return field?.GetValue(instance);
            }
            catch
            {
                return null;
            }
        }

        private static Renderer? FindProjectorRenderer(MonoBehaviour behaviour)
        {
            try
            {
                // A projector's own meshRenderer member wins. Otherwise the first non-null
                // renderer on the object or its children, inactive ones included, is used.
                Renderer? reflected = ReadMember(behaviour, "meshRenderer") as Renderer;
                if (reflected != null) return reflected;
            }
            catch
            {
                // Fall through to a child search.
            }

            try
            {
                Il2CppArr.Il2CppArrayBase<Renderer> renderers = behaviour.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    if (renderers[i] != null) return renderers[i];
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Used only for ancestor names in the renderer heuristic; null or empty never matches.
        /// </summary>
        private static bool HasDecalMarker(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            return value.IndexOf("decal", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("splat", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool HasBloodMarker(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            for (int i = 0; i < BloodMarkers.Length; i++)
            {
                if (value.IndexOf(BloodMarkers[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Queues a behaviour once per pass, keyed by instance ID; destroyed or unreadable objects
        /// are skipped silently.
        /// </summary>
        private static void AddUnique(MonoBehaviour behaviour)
        {
            if (behaviour == null) return;
            try
            {
                int id = behaviour.GetInstanceID();
                if (SeenComponents.Add(id)) ComponentWork.Add(behaviour);
            }
            catch
            {
            }
        }

        private static void AddUnique(Renderer renderer)
        {
            if (renderer == null) return;
            try
            {
                int id = renderer.GetInstanceID();
                if (SeenRenderers.Add(id)) RendererWork.Add(renderer);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs the pass totals and warns when every success counter, including already hidden, is
        /// zero. It then resets the same state Cancel does.
        /// </summary>
        private static void Finish()
        {
            string scope = _includeAllDecals ? "complete decal and impact cleanup" : "named blood cleanup";
            MelonLogger.Msg($"[BloodCleaner] Finished {scope}: {_projectorsHidden}/{_projectorsFound} decal projector(s) hidden; {_damageControllersReset} visual damage controller(s) reset; {_impactManagersCleared} impact manager(s) cleared; {_bloodRenderersHidden} blood renderer(s) hidden; {_alreadyHidden} already hidden; {_impactManagerFailures} impact reset call(s) failed.");
            if (_projectorsHidden == 0 && _damageControllersReset == 0 &&
                _impactManagersCleared == 0 && _bloodRenderersHidden == 0 && _alreadyHidden == 0)
                MelonLogger.Warning("[BloodCleaner] No supported decal or blood renderer was found in the loaded scene.");

            _running = false;
            _componentCursor = 0;
            _rendererCursor = 0;
            ComponentWork.Clear();
            SeenComponents.Clear();
            RendererWork.Clear();
            SeenRenderers.Clear();
            HiddenRenderers.Clear();
        }
    }
}
