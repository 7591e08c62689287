/*
 * Runs the mod end to end the way the loader would. Each test moves into a fresh temporary folder
 * and captures console output. It may write a preferences file, then starts the mod and loads a
 * level. It then builds NPCs, presses menu buttons or steps frames, and checks the captured log,
 * the saved config and the scene. Start returns the menu page, Place builds an outdated NPC, Press
 * triggers a button, Run advances time in 0.05-second frames, and Replacement fetches the one
 * AIBrain holder. Order matters: preferences must be written before Start reads them, and NPCs
 * must exist before Refresh is pressed.
 */
using System;
using System.IO;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using NPCReviver;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace NPCReviver.Tests;

/// <summary>
/// The mod as the loader joins it: started through the MelonLoader stand-in, used through its menu,
/// run frame by frame. The stand-ins' world is static, so the tests of this one class run in turn,
/// each in its own working folder and from a fresh level.
/// </summary>
public sealed class ModTests : IDisposable
{
    /// <summary>
    /// Default replacement barcode, which the mod writes over a blank saved value; tests also use
    /// it to take the pooled replacement back out of the crate list.
    /// </summary>
    private const string FordBarcode = "c1534c5a-3fd8-4d50-9eaf-0695466f7264";
    /// <summary>
    /// The path is relative, so it resolves inside the per-test temporary folder set by the
    /// constructor.
    /// </summary>
    private const string Cfg = "UserData/MelonPreferences.cfg";
    private readonly StringWriter _out = new();
    /// <summary>
    /// Saved before the constructor redirects the console, so Dispose can put the real writer back.
    /// </summary>
    private readonly TextWriter _console = Console.Out;

    public ModTests()
    {
        // A new working directory per test instance keeps one test's saved preferences out of the
        // next; the folder is left on disk afterwards.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("npcreviver").FullName);
        Console.SetOut(_out);
    }

    /// <summary>
    /// Only the console is restored; the static world is reset by the next test's Start loading a
    /// fresh level.
    /// </summary>
    public void Dispose() => Console.SetOut(_console);

    /// <summary>
    /// The whole text captured since construction, so Contains checks see every earlier line and
    /// Split counts every occurrence.
    /// </summary>
    private string Log => _out.ToString();

    /// <summary>
    /// Writes only the NPCReviver section; the start test shows the mod adds the missing keys with
    /// their defaults. It must run before Start, or the mod reads no file.
    /// </summary>
    private static void Prefs(string lines)
    {
        Directory.CreateDirectory("UserData");
        File.WriteAllText(Cfg, "[NPCReviver]\n" + lines + "\n");
    }

    /// <summary>The loader starts the mod, then a level with ground and the player's head loads.</summary>
    private static Page Start()
    {
        // The mod is started before the level loads, so the level load reaches a running mod.
        MelonHost.Start(typeof(Core).Assembly);
        Hooking.LoadLevel("Test");
        var ground = new GameObject("Ground");
        ground.transform.position = new Vector3(0, -0.5f, 0);
        // The box is centred at y -0.5 and 1 unit tall, so its top is y 0; grounded replacements
        // therefore end just above 0.
        ground.AddComponent<BoxCollider>().size = new Vector3(40, 1, 40);
        // The head at (0, 1.7, 6) sets which way a replacement turns. From (2, 0.5, 0) the flat
        // direction is (-2, 0, 6) normalised, which the by-names test checks.
        Player.Head = new GameObject("Head").transform;
        Player.Head.position = new Vector3(0, 1.7f, 6);
        return Page.Root.Find<Page>("Outdated NPC Fixer");
    }

    /// <summary>
    /// The tests pass true here for an outdated NPC and false elsewhere for a working one.
    /// </summary>
    private static GameObject Place(string[] bones, float x = 0, float y = 0)
    {
        var npc = NpcBody.Build("Old", bones, true);
        npc.transform.position = new Vector3(x, y, 0);
        return npc;
    }

    /// <summary>
    /// Find throws if no element has that exact label, so a renamed menu entry fails the test at
    /// this call.
    /// </summary>
    private static void Press(Page page, string name) => page.Find<FunctionElement>(name).Press();

    /// <summary>Starts, places an outdated NPC and presses Refresh: the page, the old NPC and its replacement.</summary>
    private static (Page page, GameObject old, GameObject ford) Revive(string[] bones, float x = 0, float y = 0)
    {
        var page = Start();
        var old = Place(bones, x, y);
        Press(page, "Refresh Broken NPCs");
        // A manual refresh swaps the NPC within the press, so the replacement can be fetched at
        // once.
        return (page, old, Replacement());
    }

    private static void Run(float seconds)
    {
        // Rounding avoids losing a frame to float error. For example, 0.3 / 0.05 can come out just
        // under 6, and plain truncation would run 5 frames instead of 6.
        for (int i = 0; i < (int)Math.Round(seconds / 0.05f); i++) MelonHost.Step(0.05f);
    }

    /// <summary>
    /// Single throws unless exactly one AIBrain exists, and working NPCs carry one too. So tests
    /// that also build working NPCs don't call this while those NPCs are present.
    /// </summary>
    private static GameObject Replacement() => Object.FindObjectsOfType<AIBrain>().Single().gameObject;

    private static Transform Bone(GameObject go, string name) => go.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

    /// <summary>
    /// The old model's skin is named "Old_body" and travels onto the replacement, which tells it
    /// apart from the replacement's own "Ford_body".
    /// </summary>
    private static SkinnedMeshRenderer NewSkin(GameObject ford) =>
        ford.GetComponentsInChildren<SkinnedMeshRenderer>(true).Single(s => s.name == "Old_body");

    /// <summary>
    /// Compares by distance with a 0.001 tolerance rather than exact equality, since the positions
    /// come from float maths.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual) =>
        Assert.True((expected - actual).magnitude < 1e-3f, $"expected {expected}, got {actual}");

    /// <summary>
    /// Checks the two things freezing changes: no rigidbody is kinematic and no collider is
    /// disabled.
    /// </summary>
    private static void AssertUnfrozen(GameObject npc)
    {
        Assert.All(npc.GetComponentsInChildren<Rigidbody>(true), rb => Assert.False(rb.isKinematic));
        Assert.All(npc.GetComponentsInChildren<Collider>(true), c => Assert.True(c.enabled));
    }

    // ------------------------------------------------------------------ start
    [Fact]
    public void Start_ReadsSavedSettings_AndReplacesABlankBarcode()
    {
        // A blank barcode plus two non-default values, to see that blanks are replaced while real
        // choices survive.
        Prefs("ReplacementNpcBarcode = \"\"\nAutoRefreshMode = false\nJiggleAmount = 0.7");
        var page = Start();

        Assert.Contains("[Outdated NPC Fixer] Outdated NPC Fixer loaded. Auto Refresh Mode: OFF", Log);
        var cfg = File.ReadAllText(Cfg);
        Assert.Contains($"ReplacementNpcBarcode = \"{FordBarcode}\"", cfg);
        Assert.Contains("AutoRefreshMode = false", cfg);
        Assert.Contains("JiggleAmount = 0.7", cfg);
        // This key was not in the written file, so its presence proves defaults are saved back.
        Assert.Contains("KeepOriginalWeight = true", cfg);
        Assert.Equal(11, page.Elements.Count);
    }

    // ----------------------------------------------------- refresh and detection
    [Fact]
    public void Refresh_ReportsNone_ThenRevivesAnOutdatedNpcWithoutWaiting()
    {
        var page = Start();
        Press(page, "Refresh Broken NPCs");
        // The first press happens with only ground and head in the level, so the no-candidates
        // popup is expected.
        Assert.Contains("[Popup] Information: Outdated NPC Fixer - No broken NPCs found.", Log);

        var old = Place(NpcBody.OldBones);
        Press(page, "Refresh Broken NPCs");
        Assert.Contains("Refreshing 1 NPC...", Log);
        Assert.Contains("[Popup] Success: Outdated NPC Fixer - NPC refreshed!", Log);
        // The old body is deactivated rather than destroyed, so activeSelf can still be read.
        Assert.False(old.activeSelf);
        Assert.True(Replacement().activeInHierarchy);
    }

    [Fact]
    public void AutoRefresh_WaitsForAYoungNpc_AndDoesNothingWhenToggledOff()
    {
        var page = Start();
        var old = Place(NpcBody.OldBones);
        // After 0.3 s auto refresh has not acted yet; by 0.8 s it has, so its wait lies between
        // the two.
        Run(0.3f);
        Assert.True(old.activeSelf);
        Run(0.5f);
        Assert.False(old.activeSelf);

        // Toggling saves to disk straight away; the config check below needs no other step.
        page.Find<BoolElement>("Auto Refresh Mode").Toggle();
        Assert.Contains("Auto Refresh OFF.", Log);
        Assert.Contains("AutoRefreshMode = false", File.ReadAllText(Cfg));
        var second = Place(NpcBody.OldBones, 3);
        // Two seconds is well past the earlier 0.8 s, so a second NPC still active shows that auto
        // refresh is really off.
        Run(2f);
        Assert.True(second.activeSelf);
    }

    [Fact]
    public void Detection_LeavesPropsWorkingNpcsAndThePlayersRigAlone()
    {
        var page = Start();
        // A pooled prop with a rigidbody and collider must not count as an NPC.
        var prop = new GameObject("Crate");
        prop.AddComponent<Rigidbody>();
        prop.AddComponent<BoxCollider>();
        prop.AddComponent<Poolee>();
        NpcBody.Build("Working", NpcBody.StockBones, false);
        var rig = new GameObject("PlayerRig");
        rig.AddComponent<RigManager>();
        // An outdated body parented under a RigManager is treated as the player's and is skipped.
        Place(NpcBody.OldBones).transform.SetParent(rig.transform, false);

        Press(page, "Refresh Broken NPCs");
        Assert.Contains("No broken NPCs found", Log);
        // No "Broken NPC found" line at all shows that none of the three was even considered.
        Assert.DoesNotContain("Broken NPC found", Log);
    }

    // ------------------------------------------------------------ revive and rigs
    [Fact]
    public void Revive_ByNames_GroundsTheReplacementFacingThePlayer_OnTheStockBones()
    {
        var (_, old, ford) = Revive(NpcBody.StockBones, 2, 0.5f);

        // The stock bone names match all but one of the replacement's 20 bones.
        Assert.Contains("Old: 19/20 bones match Ford by name", Log);
        // Placed at y 0.5, the replacement is dropped onto the ground top, ending at y 0.05.
        Near(new Vector3(2, 0.05f, 0), ford.transform.position);
        Near(new Vector3(-2, 0, 6).normalized, ford.transform.forward);
        // Index 8 of the skin's bone array is the left hand; the asserts here rely on that index
        // in both bone lists.
        Assert.Same(Bone(ford, "LeftHand"), NewSkin(ford).bones[8]);
        // The replacement's own body renderer is disabled, so only the old model is seen.
        Assert.False(ford.GetComponentsInChildren<SkinnedMeshRenderer>(true).Single(s => s.name == "Ford_body").enabled);
        Assert.False(old.activeSelf);
        // Weights are matched by rigidbody name.
        Assert.Equal(15f, Bone(ford, "Hips").GetComponent<Rigidbody>().mass);
    }

    [Fact]
    public void Revive_MatchesASkeletonByShape_OrByAStockStyleRigUnderTheModel()
    {
        var (page, _, ford) = Revive(NpcBody.OldBones);
        // With generic-shaped names, the bones are lined up by skeleton shape instead of by name.
        Assert.Contains("structure match: 19 body bones lined up", Log);
        var hand = NewSkin(ford).bones[8];
        // The old bones are copied with an NR_ prefix and hung under the matching new bones.
        Assert.Equal("NR_hand_l", hand.name);
        Assert.Same(Bone(ford, "LeftHand"), hand.parent);
        // Both rigs rest in the same pose, so the old hand sits on the new hand unturned.
        Near(Vector3.forward, hand.localRotation * Vector3.forward);
        Near(Vector3.up, hand.localRotation * Vector3.up);

        // The model's own bones carry other names and hang under bones named like the stock rig's.
        Object.Destroy(ford);
        // Rebuilt with stock names, so the only way to match it is through the parents of its skin
        // bones.
        var rigged = Place(NpcBody.StockBones);
        var skin = rigged.GetComponentInChildren<SkinnedMeshRenderer>(true);
        // Each skin bone gets a child "geoN", and the skin is repointed at those children. The
        // skin's own bone names then match nothing, but their parents carry stock names.
        var geo = skin.bones.Select((b, i) =>
        {
            var t = new GameObject("geo" + i).transform;
            t.SetParent(b, false);
            return t;
        }).ToArray();
        // Skin bones must be assigned as an Il2Cpp reference array, not a managed array.
        skin.bones = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Transform>(geo);
        Press(page, "Refresh Broken NPCs");
        Assert.Contains("using the Ford-style rig the model is attached to", Log);
        ford = Replacement();
        Assert.Same(Bone(ford, "LeftHand"), NewSkin(ford).bones[8].parent);
    }

    [Fact]
    public void Revive_UnmatchableRig_WarnsPutsTheReplacementBackAndUnfreezesTheOldNpc()
    {
        var page = Start();
        // Nineteen bones with generic names give the shape match nothing to anchor hands, feet or
        // head on.
        var old = Place(Enumerable.Range(0, 19).Select(i => "bone" + i).ToArray());
        Press(page, "Refresh Broken NPCs");

        Assert.Contains("Couldn't read the skeleton: old NPC is missing: left hand, right hand, left foot, right foot, head", Log);
        Assert.Contains("[Popup] Warning: Outdated NPC Fixer - This NPC's skeleton is too different to refresh.", Log);
        Assert.Empty(Object.FindObjectsOfType<AIBrain>());
        // After a failed match the replacement is returned to the pool. Taking it by the default
        // barcode lets the test confirm it was restored, with no added model left behind.
        var pooled = CrateList.Take(FordBarcode)!;
        Assert.All(pooled.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));
        Assert.DoesNotContain(pooled.GetComponentsInChildren<Transform>(true), t => t.name == "NPCReviver_Model");
        Assert.True(old.activeSelf);
        AssertUnfrozen(old);

        // A second press must not pick up the same NPC again: the split yields exactly one "Broken
        // NPC found".
        Press(page, "Refresh Broken NPCs");
        Assert.Single(Log.Split("Broken NPC found").Skip(1));
    }

    // ----------------------------------------------------------- what is carried over
    [Fact]
    public void Jiggle_RebuildsTheBoneOnAnAnchorThatFollows_WithShrunkLimits_AndTouchable()
    {
        var (_, _, ford) = Revive(NpcBody.OldBones);

        var joint = Object.FindObjectsOfType<ConfigurableJoint>().Single(j => j.name == "NR_jiggle_ponytail");
        Assert.Equal(16f, joint.highAngularXLimit.limit, 3);
        Assert.Equal(-16f, joint.lowAngularXLimit.limit, 3);
        Assert.Equal(50f / 0.4f + 0.6f * 60f * 0.3f, joint.angularXDrive.positionSpring, 2);
        // The jiggle bone is jointed to a kinematic anchor rather than to the head bone itself.
        var anchor = joint.connectedBody;
        Assert.Equal("NR_anchor_head", anchor.name);
        Assert.True(anchor.isKinematic);

        // After the replacement moves, one frame is enough for the anchor to catch up with the
        // head bone.
        ford.transform.position += new Vector3(1, 0, 0);
        MelonHost.Step(0.02f);
        Near(Bone(ford, "Head").position, anchor.transform.position);

        var touch = joint.GetComponent<SphereCollider>();
        // The touch sphere ignores every collider on the replacement, so the jiggle bone cannot
        // collide with its own body.
        Assert.All(ford.GetComponentsInChildren<Collider>(true), c => Assert.True(Physics.GetIgnoreCollision(touch, c)));
    }

    [Fact]
    public void Sounds_AreCopied_MissingOnesSilenced_AndTheLoopingPlayerPlays_OrFordsKeptWhenAsked()
    {
        var (page, old, ford) = Revive(NpcBody.OldBones);

        var oldSfx = old.GetComponent<BehaviourPowerLegs>()!.sfx!;
        var sfx = ford.GetComponent<BehaviourPowerLegs>()!.sfx!;
        // Clips are shared by reference, not duplicated.
        Assert.Same(oldSfx.attack, sfx.attack);
        Assert.Same(oldSfx.pain, sfx.pain);
        Assert.Equal(0.8f, sfx.volume);
        // Sounds the old NPC lacks are filled with a silent clip rather than left as the
        // replacement's own.
        Assert.Equal("NPCReviver_Silence", sfx.death!.name);
        Assert.Equal("NPCReviver_Silence", sfx.idle![0].name);
        var voice = ford.GetComponentsInChildren<AudioSource>(true).Single();
        Assert.Equal("NR_audio_voice", voice.name);
        Assert.Same(old.GetComponentInChildren<AudioSource>(true)!.clip, voice.clip);
        // The old NPC's single audio source becomes a looping voice source that is already
        // playing.
        Assert.True(voice.loop && voice.isPlaying);

        // The setting defaults to on, so this toggle turns it off; missing sounds then fall back
        // to the replacement's own clips.
        page.Find<BoolElement>("Only Original Sounds").Toggle();
        // Destroying the first replacement leaves Replacement below only one AIBrain to find.
        Object.Destroy(ford);
        Place(NpcBody.OldBones);
        Press(page, "Refresh Broken NPCs");
        Assert.Equal("Ford_death", Replacement().GetComponent<BehaviourPowerLegs>()!.sfx!.death!.name);
    }

    [Fact]
    public void Behaviour_NavSubtypeAndHealthSettingsAreCopied_AtFullHealth()
    {
        var legs = Revive(NpcBody.OldBones).ford.GetComponent<BehaviourPowerLegs>()!;

        Assert.Contains("Copied 12 behaviour/health settings from the old NPC.", Log);
        Assert.Equal(0.9f, legs.accuracy);
        Assert.Equal(5, legs.burstSize);
        Assert.Equal(0.8f, legs.combatProficiency);
        Assert.Equal(EngagedMode.Hold, legs.engagedMode);
        Assert.Equal(250f, legs.health!.maxHitPoints);
        // Current health is set to the copied maximum, so the NPC starts at full health.
        Assert.Equal(250f, legs.health.cur_hp);
        Assert.Equal(80f, legs.health.cur_leg_rt);
    }

    // ----------------------------------------------------------------- time-out
    [Fact]
    public void SpawnTimeout_UnknownBarcode_UnfreezesAfterEightSeconds_AndIsNotRetried()
    {
        Prefs("ReplacementNpcBarcode = \"no-such-crate\"");
        var page = Start();
        var old = Place(NpcBody.OldBones);
        Press(page, "Refresh Broken NPCs");
        Assert.Contains("[BoneLib] No crate with barcode no-such-crate: nothing spawned.", Log);
        // While waiting for a spawn, the old NPC stays frozen: every rigidbody is kinematic.
        Assert.All(old.GetComponentsInChildren<Rigidbody>(true), rb => Assert.True(rb.isKinematic));

        // The time-out falls between 7.9 s and 8.1 s; Run(7.9f) is 158 frames of 0.05 s.
        Run(7.9f);
        Assert.DoesNotContain("Timed out", Log);
        Run(0.2f);
        Assert.Contains("[Outdated NPC Fixer] [WARNING] Timed out waiting for the replacement NPC for Old", Log);
        Assert.Contains("[Popup] Error: Outdated NPC Fixer - Couldn't spawn the replacement NPC.", Log);
        AssertUnfrozen(old);
        // Two more seconds with no new "Broken NPC found" shows that a timed-out NPC is not queued
        // again.
        Run(2f);
        Assert.Single(Log.Split("Broken NPC found").Skip(1));
    }

    [Fact]
    public void SpawnSearch_TakesAWorkingNpcThatAppearsAtTheSpawnPoint_WhenNoCallbackComes()
    {
        Prefs("ReplacementNpcBarcode = \"no-such-crate\"");
        var page = Start();
        Place(NpcBody.OldBones);
        Press(page, "Refresh Broken NPCs");
        // With no spawn callback, a working NPC placed at the spawn point is taken as the
        // replacement.
        NpcBody.Build("Standby", NpcBody.StockBones, false).transform.position = new Vector3(0, 0.05f, 0);

        Run(0.2f);
        Assert.Contains("Replacement NPC found via search: Standby", Log);
        Assert.Contains("NPC refreshed!", Log);

        // Two outdated NPCs side by side: the one working NPC that appears goes to one of them,
        // and the other waits for a body of its own.
        var pair = new[] { Place(NpcBody.OldBones, 4), Place(NpcBody.OldBones, 5.5f) };
        Press(page, "Refresh Broken NPCs");
        var between = NpcBody.Build("Between", NpcBody.StockBones, false);
        // Placed halfway between the two old NPCs, so it is equally near both; only one of them
        // may claim it.
        between.transform.position = new Vector3(4.75f, 0.05f, 0);
        Run(0.2f);
        Assert.Single(pair, old => old.activeSelf);
        var late = NpcBody.Build("Late", NpcBody.StockBones, false);
        // A second working NPC at the remaining old NPC's spot lets that one finish.
        late.transform.position = pair.Single(old => old.activeSelf).transform.position;
        Run(0.1f);
        Assert.All(pair, old => Assert.False(old.activeSelf));
        // Each working body received exactly one added model, so none was claimed twice.
        Assert.All(new[] { between, late }, ford =>
            Assert.Single(ford.GetComponentsInChildren<Transform>(true), t => t.name == "NPCReviver_Model"));
    }

    // ------------------------------------------------------------------ clean-up
    [Fact]
    public void CleanUp_ADespawnedRevivedNpcGetsEverythingBack()
    {
        var (_, _, ford) = Revive(NpcBody.StockBones);
        var legs = ford.GetComponent<BehaviourPowerLegs>()!;
        var jiggle = Object.FindObjectsOfType<ConfigurableJoint>().Single(j => j.name == "NR_jiggle_ponytail").gameObject;

        // Despawning through the pool is what triggers the clean-up; one frame lets it run.
        ford.GetComponent<Poolee>()!.Despawn();
        MelonHost.Step(0.05f);
        Assert.All(ford.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));
        // The mass is back to 10, where the by-names revive had set 15 from the old NPC.
        Assert.Equal(10f, Bone(ford, "Hips").GetComponent<Rigidbody>().mass);
        Assert.Equal(0.5f, legs.accuracy);
        Assert.Equal(EngagedMode.Chase, legs.engagedMode);
        Assert.Equal(100f, legs.health!.maxHitPoints);
        Assert.Equal(50f, legs.health.cur_arm_lf);
        Assert.Equal("Ford_death", legs.sfx!.death!.name);
        // A destroyed Unity object compares equal to null, which is what this check relies on.
        Assert.True(jiggle == null);
        Assert.DoesNotContain(ford.GetComponentsInChildren<Transform>(true), t => t.name == "NPCReviver_Model");
    }

    [Fact]
    public void CleanUp_ANewLevelForgetsAPendingRevive()
    {
        Prefs("ReplacementNpcBarcode = \"no-such-crate\"");
        var page = Start();
        Place(NpcBody.OldBones);
        Press(page, "Refresh Broken NPCs");
        // Loading a level drops the pending revive. Nine seconds is past the 8 s time-out, yet
        // nothing times out.
        Hooking.LoadLevel("Next");
        Run(9f);
        Assert.DoesNotContain("Timed out", Log);
    }

    // ---------------------------------------------------------- report and menu
    [Fact]
    public void ScanReport_LogsPooledAndUnpooledRagdolls()
    {
        var page = Start();
        Place(NpcBody.OldBones);
        var loose = NpcBody.Build("Loose", NpcBody.StockBones, false);
        // With its Poolee removed, the working NPC shows up under the not-pooled heading.
        Object.Destroy(loose.GetComponent<Poolee>()!);

        Press(page, "Scan Report (console)");
        Assert.Contains("[Poolee] Old | bodies=12 joints=11 bones=20 brain=False puppet=False leftoverAI=True missingScripts=2 player=False => BROKEN", Log);
        Assert.Contains("[NOT pooled] Loose | bodies=11 joints=10 bones=19 brain=True puppet=True", Log);
        Assert.Contains("Logged 2 ragdoll-type objects", Log);
    }

    [Fact]
    public void Settings_AreSaved_JiggleAmountStaysInRange_AndNotificationsOffSilencesPopups()
    {
        var page = Start();
        var keys = new[]
        {
            ("Keep Jiggle Physics", "KeepJigglePhysics"), ("Touchable Jiggle", "JiggleTouchable"),
            ("Only Original Sounds", "OnlyOriginalSounds"), ("Copy Behaviour (health, speed, combat)", "CopyBehaviour"),
            ("Copy Sounds", "CopySounds"), ("Keep Original Weight", "KeepOriginalWeight"),
        };
        // Every listed setting defaults to on, so a single toggle each should save false.
        foreach (var (name, _) in keys) page.Find<BoolElement>(name).Toggle();
        var amount = page.Find<FloatElement>("Jiggle Amount");
        // Ten steps up overshoot the top, and the value clamps to 1.
        for (int i = 0; i < 10; i++) amount.Step(true);
        var cfg = File.ReadAllText(Cfg);
        foreach (var (_, key) in keys) Assert.Contains(key + " = false", cfg);
        // The trailing newline makes this an exact match, so a value such as 1.1 would not pass.
        Assert.Contains("JiggleAmount = 1\n", cfg);
        // Twelve steps down clamp at the lower bound 0.1.
        for (int i = 0; i < 12; i++) amount.Step(false);
        Assert.Contains("JiggleAmount = 0.1\n", File.ReadAllText(Cfg));

        page.Find<BoolElement>("Notifications").Toggle();
        Assert.Contains("Notifications = false", File.ReadAllText(Cfg));
        // With notifications off, a refresh that finds nothing writes no popup.
        Press(page, "Refresh Broken NPCs");
        Assert.DoesNotContain("[Popup]", Log);
    }
}
