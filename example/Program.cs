// The host's part: plays MelonLoader and BONELAB for the mod. It loads the mod, loads a small
// map with a Fusion session, runs frames, presses the BoneMenu elements named on the command
// line and prints which of the map's objects are still shown.
using System.Reflection;
using Bonelab;
using BoneLib.BoneMenu;
using LabFusion.Entities;
using MelonLoader;
using UnityEngine;

// Start runs the mod's initialize hook before building the map, so its BoneMenu page exists before
// any element is pressed below.
MelonMod mod = ExampleHost.Start();
// At 1/60 s per update, 5.5 s is about 330 updates, past the five seconds the tests show an
// auto-clean waits after a map load.
ExampleHost.RunFrames(mod, 5.5f);
foreach (string elementName in args)
{
    if (!ExampleHost.Press(elementName))
        Console.WriteLine($"No element \"{elementName}\". The page holds: " +
            string.Join(", ", ExampleHost.Page.Elements.Select(element => $"\"{element.Name}\"")));
    // About 60 more updates after each press, since the tests show a large pass spreads over more
    // than one update.
    ExampleHost.RunFrames(mod, 1f);
}
mod.OnDeinitializeMelon();

foreach (Component part in ExampleHost.Parts)
{
    string state = ExampleHost.IsShown(part) ? "shown" : "hidden";
    if (part is VisualDamageController controller)
        state += $" (hits {controller.hits}, impacts {controller.impactManager!.impacts.Count})";
    Console.WriteLine($"{part.name}: {state}");
}

public static class ExampleHost
{
    private static readonly List<GameObject> Objects = new List<GameObject>();

    /// <summary>What each map object shows: a renderer, or a behaviour where it has none.</summary>
    public static readonly List<Component> Parts = new List<Component>();

    /// <summary>
    /// Last picks the newest page of that name when several Start calls have each added one; with
    /// none, Last throws InvalidOperationException.
    /// </summary>
    public static Page Page => Page.Root.Elements.OfType<Page>().Last(page => page.Name == "Blood Cleaner");

    /// <summary>Loads the mod class that the assembly's MelonInfo names, as MelonLoader does, then the map.</summary>
    public static MelonMod Start()
    {
        // Without a MelonInfo attribute on the assembly, GetCustomAttribute returns null and the
        // next line throws NullReferenceException.
        MelonInfoAttribute info = Assembly.Load("BloodCleaner").GetCustomAttribute<MelonInfoAttribute>()!;
        var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
        mod.OnInitializeMelon();
        LoadScene(mod);
        return mod;
    }

    public static void LoadScene(MelonMod mod)
    {
        // Emptying the previous map first lets the tests call LoadScene again and get the same
        // objects, not a second copy.
        Unload();
        Projector("BloodSplatter_01", "DecalMat");
        Projector("Decal_02", "Mat_BloodDrip");
        Projector("BulletHole_03", "Impact_Concrete");
        // With no renderer the projector itself goes into Parts, so IsShown reads its
        // Behaviour.enabled.
        Projector("ImpactDecal_NoRenderer", "Impact_Metal", withRenderer: false);
        // Non-zero hits and two impacts show whether a pass reset the controller: the tests expect
        // 3 and 2 after the named pass, 0 and empty after the complete one.
        var controller = Spawn("Enemy_Torso").AddComponent<VisualDamageController>();
        controller.hits = 3;
        controller.impactManager!.impacts.AddRange(new[] { "chest", "arm" });
        Parts.Add(controller);
        Mesh<MeshRenderer>("Floor_Puddle", "BloodPool");
        Mesh<SkinnedMeshRenderer>("Ford_Body", "Skin_Blood");
        Mesh<MeshRenderer>("Quad", "Concrete", Spawn("BloodDecals").transform);
        Mesh<MeshRenderer>("Wall", "Concrete");

        // A Fusion session with one remote player, whose rig carries a blood decal.
        var rig = Spawn("[RigManager (Remote)]").AddComponent<RigManager>();
        // Parenting the decal to the rig puts it among the rig's GetComponentsInChildren results.
        Projector("Rig_BloodSplat", "DecalMat", parent: rig.transform);
        // Clearing first keeps the session at one player however often the map is loaded.
        NetworkPlayer.Players.Clear();
        NetworkPlayer.Players.Add(new NetworkPlayer { RigRefs = new RigRefs { RigManager = rig } });

        mod.OnSceneWasLoaded(1, "ExampleMap");
    }

    public static void Unload()
    {
        foreach (GameObject gameObject in Objects)
            UnityEngine.Object.Destroy(gameObject);
        Objects.Clear();
        Parts.Clear();
    }

    public static GameObject Spawn(string name, Transform? parent = null)
    {
        var gameObject = new GameObject(name);
        gameObject.transform.parent = parent;
        Objects.Add(gameObject);
        return gameObject;
    }

    public static void RunFrames(MelonMod mod, float seconds)
    {
        Time.deltaTime = 1f / 60f;
        // Time accumulates in float steps of 1/60, so 1 s gives about 60 OnUpdate calls; rounding
        // can add one.
        for (float time = 0f; time < seconds; time += Time.deltaTime)
            mod.OnUpdate();
    }

    public static bool Press(string elementName)
    {
        // Takes the first element with exactly that name; null when none, which makes the method
        // return false.
        Element? element = Page.Elements.Find(candidate => candidate.Name == elementName);
        element?.Press();
        return element != null;
    }

    public static bool IsShown(Component part) =>
        part is Renderer renderer ? renderer.enabled : ((Behaviour)part).enabled;

    private static void Projector(string name, string material, bool withRenderer = true, Transform? parent = null)
    {
        var projector = Spawn(name, parent).AddComponent<DecalProjector>();
        projector.decalMaterial = new Material { name = material };
        if (withRenderer) projector.meshRenderer = projector.gameObject.AddComponent<MeshRenderer>();
        Parts.Add(projector.meshRenderer ?? (Component)projector);
    }

    private static void Mesh<T>(string name, string material, Transform? parent = null) where T : Renderer, new()
    {
        var renderer = Spawn(name, parent).AddComponent<T>();
        renderer.sharedMaterial = new Material { name = material };
        Parts.Add(renderer);
    }
}
