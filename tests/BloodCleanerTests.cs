/*
 * Drives the Blood Cleaner mod through ExampleHost against the stub engine and checks its console
 * log, which map parts stay shown, and the preferences file. xUnit builds a new instance per test,
 * and the constructor routes console output into that instance's StringWriter, empties the
 * BoneMenu root and deletes the saved preferences, so each test starts with default settings and
 * one menu page. Press and RunFrames advance the mod by simulated frames; helpers list shown part
 * names or replace the map with bare projectors so a pass spans several updates.
 */
using System.Text.RegularExpressions;
using Bonelab;
using BoneLib.BoneMenu;
using LabFusion.Entities;
using MelonLoader;
using UnityEngine;
using Xunit;

// The mod, the engine stand-in and the menu keep static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class BloodCleanerTests
{
    private readonly StringWriter _log = new StringWriter();

    public BloodCleanerTests()
    {
        // The stub MelonLogger writes through Console, so every log line of this test lands in
        // _log.
        Console.SetOut(_log);
        Page.Root.Elements.Clear();
        // File.Delete throws DirectoryNotFoundException when the folder is missing, but not for a
        // missing file, so the folder is made first.
        Directory.CreateDirectory(Path.GetDirectoryName(MelonPreferences.FilePath)!);
        File.Delete(MelonPreferences.FilePath);
    }

    private string Log => _log.ToString();

    private static void Press(MelonMod mod, string elementName)
    {
        Assert.True(ExampleHost.Press(elementName));
        ExampleHost.RunFrames(mod, 1f);
    }

    private static string[] Shown() =>
        ExampleHost.Parts.Where(ExampleHost.IsShown).Select(part => part.name).ToArray();

    private static void SpawnBloodProjectors(int count)
    {
        ExampleHost.Unload();
        for (int i = 0; i < count; i++)
            ExampleHost.Spawn("Blood_" + i).AddComponent<DecalProjector>();
    }

    [Fact]
    public void LoadAddsTheBoneMenuPageAndReadsTheSavedSetting()
    {
        // A saved BloodCleaner table with the key set to true must make the third element, the
        // auto-clean switch, start on.
        File.WriteAllText(MelonPreferences.FilePath, "[BloodCleaner]\nAutoCleanOnLevelLoad = true\n");

        ExampleHost.Start();

        Page page = Assert.Single(Page.Root.Elements.OfType<Page>());
        Assert.Equal("Blood Cleaner", page.Name);
        Assert.Equal(new[] { "Clear blood + impact decals", "Clear named blood only", "Auto-clean after map load", "Fusion status" },
            page.Elements.Select(element => element.Name));
        Assert.True(((BoolElement)page.Elements[2]).Value);
        Assert.Contains("[BloodCleaner] Loaded. Open BoneMenu > Blood Cleaner.", Log);
    }

    [Fact]
    public void CompleteCleanupHidesEveryDecalAndResetsDamage()
    {
        MelonMod mod = ExampleHost.Start();

        Press(mod, "Clear blood + impact decals");

        Assert.Contains("Finished complete decal and impact cleanup: 5/5 decal projector(s) hidden; 1 visual damage controller(s) reset; " +
            "1 impact manager(s) cleared; 6 blood renderer(s) hidden; 0 already hidden; 0 impact reset call(s) failed.", Log);
        // Left shown: the damage controller, which is reset rather than hidden, the skinned body
        // and the concrete wall.
        Assert.Equal(new[] { "Enemy_Torso", "Ford_Body", "Wall" }, Shown());
        VisualDamageController controller = ExampleHost.Parts.OfType<VisualDamageController>().Single();
        Assert.Equal(0, controller.hits);
        Assert.Empty(controller.impactManager!.impacts);
    }

    [Fact]
    public void NamedCleanupHidesOnlyBloodAndLeavesDamage()
    {
        MelonMod mod = ExampleHost.Start();

        Press(mod, "Clear named blood only");

        Assert.Contains("Finished named blood cleanup: 3/3 decal projector(s) hidden; 0 visual damage controller(s) reset; " +
            "0 impact manager(s) cleared; 5 blood renderer(s) hidden; 0 already hidden; 0 impact reset call(s) failed.", Log);
        // The skinned mesh is left although its material is named like blood.
        Assert.Equal(new[] { "BulletHole_03", "ImpactDecal_NoRenderer", "Enemy_Torso", "Ford_Body", "Wall" }, Shown());
        VisualDamageController controller = ExampleHost.Parts.OfType<VisualDamageController>().Single();
        Assert.Equal(3, controller.hits);
        Assert.Equal(2, controller.impactManager!.impacts.Count);
    }

    [Fact]
    public void LargePassRunsOverSeveralFramesAndASecondPressOnlyWarns()
    {
        MelonMod mod = ExampleHost.Start();
        // 300 bare projectors replace the map, enough that one update does not finish the pass.
        SpawnBloodProjectors(300);

        ExampleHost.Press("Clear blood + impact decals");
        mod.OnUpdate();
        Assert.DoesNotContain("Finished", Log);

        // Pressed again while the pass runs: only a warning, and one more update then finishes the
        // first pass.
        ExampleHost.Press("Clear blood + impact decals");
        Assert.Contains("[Warning] [BloodCleaner] A cleanup pass is already running.", Log);
        mod.OnUpdate();

        Assert.Single(Regex.Matches(Log, "Scan started"));
        Assert.Contains("300/300 decal projector(s) hidden", Log);
    }

    /// <summary>
    /// Has no hits, ResetHits or impact manager; the test expects it counted as one failed impact
    /// reset.
    /// </summary>
    private class BrokenVisualDamageController : MonoBehaviour
    {
    }

    [Fact]
    public void EmptyMapWarnsAndAnUnresettableControllerCountsAFailure()
    {
        MelonMod mod = ExampleHost.Start();
        // Empties the map after the mod is set up, so the named pass finds no decal or renderer.
        ExampleHost.Unload();

        Press(mod, "Clear named blood only");
        Assert.Contains("[Warning] [BloodCleaner] No supported decal or blood renderer was found in the loaded scene.", Log);

        ExampleHost.Spawn("Enemy").AddComponent<BrokenVisualDamageController>();
        Press(mod, "Clear blood + impact decals");
        Assert.Contains("0 visual damage controller(s) reset; 0 impact manager(s) cleared; 0 blood renderer(s) hidden; " +
            "0 already hidden; 1 impact reset call(s) failed.", Log);
    }

    [Fact]
    public void AutoCleanIsSavedAndCleansTheNextMapAfterFiveSeconds()
    {
        MelonMod mod = ExampleHost.Start();

        // The switch starts off because the constructor deleted the file, so this press turns it
        // on and must save at once.
        ExampleHost.Press("Auto-clean after map load");
        Assert.Contains("AutoCleanOnLevelLoad = true", File.ReadAllText(MelonPreferences.FilePath));

        ExampleHost.LoadScene(mod);
        Assert.Contains("Auto-clean queued for the newly loaded map.", Log);
        // 4.9 s of frames stay short of the five-second delay; the next 0.2 s cross it.
        ExampleHost.RunFrames(mod, 4.9f);
        Assert.DoesNotContain("Scan started", Log);
        ExampleHost.RunFrames(mod, 0.2f);
        Assert.Contains("Finished complete decal and impact cleanup: 5/5", Log);
    }

    [Fact]
    public void MapLoadCancelsTheOldPassAndQueuesNothingWhenAutoCleanIsOff()
    {
        MelonMod mod = ExampleHost.Start();
        SpawnBloodProjectors(300);
        ExampleHost.Press("Clear blood + impact decals");
        mod.OnUpdate();

        // Loading a map while the pass runs must stop it, and with auto-clean off nothing new
        // starts within six seconds.
        ExampleHost.LoadScene(mod);
        ExampleHost.RunFrames(mod, 6f);

        Assert.DoesNotContain("Finished", Log);
        Assert.Single(Regex.Matches(Log, "Scan started"));
    }

    [Fact]
    public void CleanupIncludesFusionRigsAndStatusCountsThem()
    {
        MelonMod mod = ExampleHost.Start();

        Press(mod, "Clear named blood only");
        Assert.Contains("Fusion rigs included: 1.", Log);
        Assert.DoesNotContain("Rig_BloodSplat", Shown());

        Press(mod, "Fusion status");
        Assert.Contains("[BloodCleaner] LabFusion detected; included 1 network player rig(s)", Log);
    }

    [Fact]
    public void FusionPlayerWithoutRigIsSkipped()
    {
        MelonMod mod = ExampleHost.Start();
        // A player with no RigRefs placed first must be skipped, leaving the count at the one real
        // rig.
        NetworkPlayer.Players.Insert(0, new NetworkPlayer());

        Press(mod, "Clear blood + impact decals");

        Assert.Contains("Fusion rigs included: 1.", Log);
    }
}
