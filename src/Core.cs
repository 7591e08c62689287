/*
 * A MelonLoader mod that looks for pooled objects that are still built like NPCs but no longer
 * work as NPCs. Such an object has a rigged skin, ragdoll bodies and joints, but lacks an AI brain
 * or puppet master and carries leftover behaviour scripts or missing scripts. For each one it
 * freezes the old body, spawns a working NPC by barcode near the old hips, and moves the old
 * skins, loose meshes, jiggle parts, sounds and settings onto the new rig. A periodic scan in
 * OnUpdate, or a menu button, queues each broken object in _pending by instance id until the spawn
 * callback or a search of new Poolees hands over the body. Every change made to the replacement is
 * recorded in a Revived record, so Restore can undo it when that body dies, is deactivated, or the
 * transplant fails.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;
using Object = UnityEngine.Object;

[assembly: MelonInfo(typeof(NPCReviver.Core), "Outdated NPC Fixer", "1.0.0", "NPCReviver")]

namespace NPCReviver;

/// <summary>
/// MelonLoader creates one instance of this mod. The preference entries are static so the nested
/// Retarget class can read the jiggle settings straight from Core while it builds bones.
/// </summary>
public class Core : MelonMod
{
    // ---------------------------------------------------------------- settings
    private static MelonPreferences_Category? _prefs;
    /// <summary>
    /// Every preference entry stays null until OnInitializeMelon creates it. Code below
    /// dereferences them with '!', so none of those paths may run before initialization.
    /// </summary>
    private static MelonPreferences_Entry<bool>? _autoMode;
    private static MelonPreferences_Entry<bool>? _keepWeight;
    private static MelonPreferences_Entry<bool>? _keepJiggle;
    private static MelonPreferences_Entry<float>? _jiggleAmount;
    private static MelonPreferences_Entry<bool>? _jiggleTouch;
    private static MelonPreferences_Entry<bool>? _copySounds;
    private static MelonPreferences_Entry<bool>? _onlyOriginalSounds;
    private static MelonPreferences_Entry<bool>? _copyBehaviour;
    private static MelonPreferences_Entry<bool>? _notifications;
    private static MelonPreferences_Entry<string>? _replacementBarcode;

    /// <summary>
    /// Seconds between two automatic scans. With 0.5, a broken NPC is picked up at most half a
    /// second after it becomes old enough.
    /// </summary>
    private const float ScanInterval = 0.5f;
    /// <summary>
    /// An object must have been active for at least this many seconds before an automatic scan
    /// inspects it. Manual scans ignore this wait.
    /// </summary>
    private const float MinAgeBeforeFix = 0.4f;
    /// <summary>
    /// How long, in seconds, a spawn request may stay in _pending before OnUpdate gives up and
    /// unfreezes the old body.
    /// </summary>
    private const float SpawnTimeout = 8f;
    /// <summary>
    /// The share of old mesh bones whose normalized names must exist on the new rig for a plain
    /// name mapping. For example, 30 of 52 bones is about 0.58, which passes; 20 of 52 is about
    /// 0.38, which falls through to the other strategies.
    /// </summary>
    private const float MinBoneMatch = 0.5f;

    /// <summary>SLZ "Ford" - a modern, fully rigged NPC.</summary>
    private const string FordBarcode = "c1534c5a-3fd8-4d50-9eaf-0695466f7264";

    /// <summary>An earlier default that is not a valid barcode; replaced on load when found.</summary>
    private const string OldWrongBarcode = "SLZ.BONELAB.Content.Spawnable.NPCFord";

    // ----------------------------------------------------------------- state
    private readonly List<Revived> _revived = new();
    /// <summary>
    /// Instance ids of the replacement bodies held in _revived. Scan and FindSpawnedReplacement
    /// check this set so that a replacement is never mistaken for a broken NPC or handed to a
    /// second request.
    /// </summary>
    private readonly HashSet<int> _revivedIds = new();
    /// <summary>
    /// Keyed by the broken NPC's instance id. An entry lives from StartRevive until a body arrives,
    /// the spawn fails, or SpawnTimeout passes.
    /// </summary>
    private readonly Dictionary<int, Pending> _pending = new();
    /// <summary>
    /// Time.time at which each active Poolee was first seen. Scan drops entries for objects that
    /// are no longer active, so a reused pooled object starts its wait again.
    /// </summary>
    private readonly Dictionary<int, float> _firstSeen = new();
    /// <summary>
    /// Ids that were inspected and judged not broken, or whose revive failed or timed out. Scan
    /// removes ids that are no longer active, so a pooled object gets inspected again the next time
    /// it is spawned.
    /// </summary>
    private readonly HashSet<int> _skip = new();
    /// <summary>
    /// Time.time at or after which the next automatic scan may run.
    /// </summary>
    private float _nextScan;
    /// <summary>
    /// Set on the first exception from Scan, so a scan that keeps throwing logs once rather than
    /// every half second.
    /// </summary>
    private bool _loggedScanError;

    // ------------------------------------------------------------------ init
    public override void OnInitializeMelon()
    {
        // All entries below live in this category and are written to the MelonPreferences file
        // with SaveToFile.
        _prefs = MelonPreferences.CreateCategory("NPCReviver");
        _autoMode = _prefs.CreateEntry("AutoRefreshMode", true, "Auto Refresh Mode", null);
        _keepWeight = _prefs.CreateEntry("KeepOriginalWeight", true, "Keep Original Weight", null);
        _keepJiggle = _prefs.CreateEntry("KeepJigglePhysics", true, "Keep Jiggle Physics (hair, clothes, gear...)", null);
        _copySounds = _prefs.CreateEntry("CopySounds", true, "Copy the old NPC's voice/sounds", null);
        _onlyOriginalSounds = _prefs.CreateEntry("OnlyOriginalSounds", true, "Silence Ford sounds the old NPC didn't have", null);
        _copyBehaviour = _prefs.CreateEntry("CopyBehaviour", true, "Copy the old NPC's health/speed/combat settings", null);
        // Default 0.4. The menu clamps the value to 0.1..1, and BuildJiggle clamps it again when
        // it reads it, so a hand-edited value outside that range is still held to 0.1..1.
        _jiggleAmount = _prefs.CreateEntry("JiggleAmount", 0.4f, "Jiggle amount (0.1 = barely moves, 1 = original)", null);
        _jiggleTouch = _prefs.CreateEntry("JiggleTouchable", true, "Jiggle parts can be touched/pushed", null);
        _notifications = _prefs.CreateEntry("Notifications", true, "Notifications", null);
        _replacementBarcode = _prefs.CreateEntry("ReplacementNpcBarcode", FordBarcode,
            "Barcode of the working NPC used as the new body (default = Ford)", null);

        // A stored barcode that is blank, or equal to the earlier invalid default, is replaced
        // with the working default. The file is saved at once so the repaired value persists.
        if (string.IsNullOrWhiteSpace(_replacementBarcode.Value) ||
            _replacementBarcode.Value == OldWrongBarcode)
        {
            _replacementBarcode.Value = FordBarcode;
            _prefs.SaveToFile(false);
        }

        // Each toggle on this page writes its entry and saves the file. Settings are read when the
        // next transplant happens, so changing them does not alter NPCs that were already revived.
        var page = Page.Root.CreatePage("Outdated NPC Fixer", new Color(0.45f, 1f, 0.6f));
        page.CreateFunction("Refresh Broken NPCs", Color.green, () =>
        {
            // A manual scan skips the MinAgeBeforeFix wait. The count it reports is the number of
            // spawn requests started, not the number of finished revives.
            var found = SafeScan(true);
            if (found == 0)
                Notify("No broken NPCs found. Try Scan Report and check the console.", NotificationType.Information);
            else
                Notify($"Refreshing {found} NPC{(found == 1 ? "" : "s")}...", NotificationType.Information);
        });
        // OnUpdate reads _autoMode on every frame, so flipping this toggle starts or stops the
        // periodic scan right away.
        page.CreateBool("Auto Refresh Mode", Color.yellow, _autoMode.Value, v =>
        {
            _autoMode.Value = v;
            _prefs.SaveToFile(false);
            Notify(v ? "Auto Refresh ON: broken NPCs get fixed when they spawn." : "Auto Refresh OFF.", NotificationType.Information);
        });
        page.CreateBool("Keep Jiggle Physics", Color.cyan, _keepJiggle.Value, v => { _keepJiggle.Value = v; _prefs.SaveToFile(false); });
        // The float starts at the saved value and is stepped by 0.1 between 0.1 and 1. The clamp
        // in the callback enforces the same range before the value is saved.
        page.CreateFloat("Jiggle Amount", Color.cyan, _jiggleAmount.Value, 0.1f, 0.1f, 1f, v =>
        {
            _jiggleAmount.Value = Mathf.Clamp(v, 0.1f, 1f);
            _prefs.SaveToFile(false);
        });
        page.CreateBool("Touchable Jiggle", Color.cyan, _jiggleTouch.Value, v => { _jiggleTouch.Value = v; _prefs.SaveToFile(false); });
        page.CreateBool("Only Original Sounds", Color.cyan, _onlyOriginalSounds.Value, v => { _onlyOriginalSounds.Value = v; _prefs.SaveToFile(false); });
        page.CreateBool("Copy Behaviour (health, speed, combat)", Color.cyan, _copyBehaviour.Value, v => { _copyBehaviour.Value = v; _prefs.SaveToFile(false); });
        page.CreateBool("Copy Sounds", Color.cyan, _copySounds.Value, v => { _copySounds.Value = v; _prefs.SaveToFile(false); });
        page.CreateBool("Keep Original Weight", Color.cyan, _keepWeight.Value, v => { _keepWeight.Value = v; _prefs.SaveToFile(false); });
        // Only logs what Inspect sees for every ragdoll-like object. It neither changes nor
        // revives anything, which makes it useful for checking why an NPC is or isn't flagged.
        page.CreateFunction("Scan Report (console)", new Color(1f, 0.6f, 0.2f), () =>
        {
            var n = ScanReport();
            Notify($"Logged {n} ragdoll-type objects to the MelonLoader console.", NotificationType.Information);
        });
        page.CreateBool("Notifications", Color.white, _notifications.Value, v => { _notifications.Value = v; _prefs.SaveToFile(false); });

        // New map loaded -> drop our references so nothing references dead objects.
        Hooking.OnLevelLoaded += _ => ClearAll();

        // LoggerInstance prefixes messages with this mod's name. Static helpers below use
        // MelonLogger with a manual prefix instead.
        LoggerInstance.Msg("Outdated NPC Fixer loaded. Auto Refresh Mode: " + (_autoMode.Value ? "ON" : "OFF"));
    }

    // Kinematic anchor bodies follow the new-rig bones they stand in for,
    // in step with the physics update.
    public override void OnFixedUpdate()
    {
        // AnchorBodies and AnchorFollow are parallel lists, so index j of one belongs to index j
        // of the other. MovePosition and MoveRotation move a kinematic body through the physics
        // step, which lets the jiggle joints attached to it be pulled along smoothly instead of
        // teleported.
        for (int i = 0; i < _revived.Count; i++)
        {
            var r = _revived[i];
            for (int j = 0; j < r.AnchorBodies.Count; j++)
            {
                var body = r.AnchorBodies[j];
                var follow = r.AnchorFollow[j];
                // Destroyed Unity objects compare equal to null, so anchors or followed bones that
                // are already gone are skipped rather than throwing.
                if (body == null || follow == null) continue;
                body.MovePosition(follow.position);
                body.MoveRotation(follow.rotation);
            }
        }
    }

    /// <summary>
    /// Each frame runs in this order: clean up finished revives, look for spawned replacements,
    /// time out stale requests, then maybe scan. Searching before the timeout check means a body
    /// that turns up in the same frame the deadline passes is still used.
    /// </summary>
    public override void OnUpdate()
    {
        // Clean up revived NPCs that died / despawned.
        for (int i = _revived.Count - 1; i >= 0; i--)
        {
            var r = _revived[i];
            // Unity's null check is true once the replacement GameObject has been destroyed.
            if (r.Npc == null)
            {
                // A destroyed NPC takes its children along, but the loose jiggle bones and
                // anchors are destroyed here.
                Restore(r);
                // The id is dropped from both collections, so the set and the list stay in step.
                _revivedIds.Remove(r.Id);
                _revived.RemoveAt(i);
            }
            else if (!r.Npc.activeInHierarchy)
            {
                // A deactivated replacement has typically gone back to its pool and may be reused.
                // Restoring re-enables its own renderers and puts back its masses and settings
                // before it could spawn again.
                Restore(r);
                _revivedIds.Remove(r.Id);
                _revived.RemoveAt(i);
            }
        }

        // Look for the replacement body that was asked to spawn.
        if (_pending.Count > 0)
        {
            // The Poolee list is fetched lazily, at most once per frame, and only when some
            // request is old enough to search. This keeps the scene-wide FindObjectsOfType off
            // frames where it isn't needed.
            Poolee[]? poolees = null;
            List<KeyValuePair<int, GameObject>>? found = null;
            foreach (var kv in _pending)
            {
                // A request younger than 0.1 s is skipped for this frame.
                if (Time.time - kv.Value.Started < 0.1f) continue; // give the spawn a frame to finish
                poolees ??= Object.FindObjectsOfType<Poolee>();
                GameObject? fresh = null;
                try { fresh = FindSpawnedReplacement(kv.Value, poolees); }
                catch (Exception ex) { LoggerInstance.Warning("Replacement search failed: " + ex.Message); }
                // Matches are collected first and handled after the loop, because
                // OnReplacementSpawned removes entries from _pending and the dictionary cannot
                // change while it is being enumerated.
                if (fresh != null)
                    (found ??= new()).Add(new(kv.Key, fresh));
            }
            if (found != null)
                foreach (var kv in found)
                {
                    // "search" only labels the log line, to tell this path apart from the spawn
                    // callback.
                    try { OnReplacementSpawned(kv.Value, kv.Key, "search"); }
                    catch (Exception ex) { LoggerInstance.Error("Revive failed: " + ex); }
                }
        }

        // Replacement never showed up: give up on this NPC and unfreeze the old one.
        if (_pending.Count > 0)
        {
            // Expired ids are collected first and removed afterwards, for the same enumeration
            // reason as above.
            List<int>? timedOut = null;
            foreach (var kv in _pending)
                if (Time.time - kv.Value.Started > SpawnTimeout)
                    (timedOut ??= new()).Add(kv.Key);
            if (timedOut != null)
            {
                foreach (var id in timedOut)
                {
                    LoggerInstance.Warning("Timed out waiting for the replacement NPC for " +
                                           (_pending[id].Broken != null ? _pending[id].Broken.name : "?"));
                    // Restores the broken NPC's colliders and kinematic flags. Adding the id to
                    // _skip stops the auto scan from retrying it until it leaves the active set.
                    Unfreeze(_pending[id]);
                    _pending.Remove(id);
                    _skip.Add(id);
                }
                // One notification per frame, however many requests timed out together.
                Notify("Couldn't spawn the replacement NPC. Check the barcode in MelonPreferences.", NotificationType.Error);
            }
        }

        // _autoMode is assumed to be created by OnInitializeMelon before the first update.
        if (_autoMode!.Value && Time.time >= _nextScan)
        {
            _nextScan = Time.time + ScanInterval;
            SafeScan(false);
        }
    }

    /// <summary>
    /// Drops every reference without calling Restore or Unfreeze. It runs on level load, when the
    /// objects it tracked belong to the old scene. _nextScan and _loggedScanError keep their
    /// values.
    /// </summary>
    private void ClearAll()
    {
        _revived.Clear();
        _revivedIds.Clear();
        _pending.Clear();
        _firstSeen.Clear();
        _skip.Clear();
    }

    /// <summary>
    /// Any exception from Scan becomes a return of 0, so the menu button reports "none found"
    /// instead of failing.
    /// </summary>
    private int SafeScan(bool manual)
    {
        try { return Scan(manual); }
        catch (Exception ex)
        {
            if (!_loggedScanError)
            {
                _loggedScanError = true;
                LoggerInstance.Error("Scan failed: " + ex);
            }
            return 0;
        }
    }

    /// <summary>Finds broken NPCs and starts reviving them. Returns how many were started.</summary>
    private int Scan(bool manual)
    {
        // A full scene search on every scan. Only Poolee objects are considered, so an NPC that
        // isn't pooled is never revived; it only shows up in ScanReport.
        var poolees = Object.FindObjectsOfType<Poolee>();
        var activeNow = new HashSet<int>();
        int started = 0;

        foreach (var poolee in poolees)
        {
            if (poolee == null) continue;
            var go = poolee.gameObject;
            if (go == null || !go.activeInHierarchy) continue;

            // Instance ids stay fixed for an object's lifetime, and a pooled object keeps its id
            // across reuse. That is why _skip and _firstSeen are pruned by the active set below.
            int id = go.GetInstanceID();
            activeNow.Add(id);

            // Objects already rejected, waiting for a body, or already serving as a replacement
            // are not looked at again.
            if (_skip.Contains(id) || _pending.ContainsKey(id) || _revivedIds.Contains(id)) continue;

            // The first time an id is seen, the current time is stored. An automatic scan then
            // waits MinAgeBeforeFix from that moment before inspecting it.
            if (!_firstSeen.TryGetValue(id, out float seen))
            {
                seen = Time.time;
                _firstSeen[id] = seen;
            }
            // Give freshly spawned objects a moment before inspecting them.
            if (!manual && Time.time - seen < MinAgeBeforeFix) continue;

            bool broken;
            // An inspection that throws counts as not broken, which puts the id into _skip below.
            try { broken = IsBrokenNpc(go); }
            catch (Exception ex) { broken = false; LoggerInstance.Warning("Couldn't inspect " + go.name + ": " + ex.Message); }
            // Objects that look fine are skipped until they leave the active set, so a healthy NPC
            // is inspected once per spawn instead of every half second.
            if (!broken) { _skip.Add(id); continue; }

            // Only a spawn request that was actually issued counts towards the returned total.
            if (StartRevive(go, id)) started++;
        }

        // Ids whose objects are gone or inactive are removed from _skip. A pooled object that
        // later respawns as something else is then inspected fresh.
        _skip.RemoveWhere(id => !activeNow.Contains(id));

        // Ids are gathered into a list first, because entries cannot be removed from _firstSeen
        // while it is being enumerated.
        var gone = new List<int>();
        foreach (var kv in _firstSeen)
            if (!activeNow.Contains(kv.Key)) gone.Add(kv.Key);
        foreach (var id in gone) _firstSeen.Remove(id);

        return started;
    }

    // ------------------------------------------------------- broken detection
    // Props also carry a Poolee. A broken NPC still has a rigged body, ragdoll
    // bodies and joints, but lacks its AI brain or puppet master and shows
    // leftover behaviour scripts or missing scripts.

    /// <summary>Components that mark a player rig.</summary>
    private static readonly HashSet<string> PlayerParts = new() { "RigManager", "PhysicsRig" };

    /// <summary>
    /// Base type names of NPC behaviour scripts. Inspect matches them anywhere in a component's
    /// base-type chain, so a subclass of any of these also sets Leftover.
    /// </summary>
    private static readonly HashSet<string> LeftoverNpcParts = new()
        { "BehaviourBaseNav", "BehaviourGrabbableBaseNav", "BehaviourPowerLegs", "BehaviourCrabby", "BehaviourOmniwheel", "BehaviourBase" };

    /// <summary>
    /// Per-object tallies filled in by Inspect. Broken turns them into the yes/no decision used by
    /// Scan, and ToString is what ScanReport logs.
    /// </summary>
    private class ScanInfo
    {
        public bool Player, Brain, Puppet, Leftover, Body;
        public int Bodies, Joints, Missing, Bones;

        /// <summary>
        /// Example: 14 bodies, 13 joints, a 60-bone skin, puppet master present, no AIBrain, and
        /// one leftover script. That gives Broken = true. The same object with both a brain and a
        /// puppet master is "ok", as is anything under a player rig, whatever its counts.
        /// </summary>
        public bool Broken => !Player && Body && Bodies >= 6 && Joints >= 4 && (!Brain || !Puppet) && (Leftover || Missing >= 2);

        public override string ToString() =>
            $"bodies={Bodies} joints={Joints} bones={Bones} brain={Brain} puppet={Puppet} leftoverAI={Leftover} missingScripts={Missing} player={Player} => {(Broken ? "BROKEN" : "ok")}";
    }

    /// <summary>
    /// Used only by Scan. FindSpawnedReplacement and ScanReport call Inspect directly because they
    /// need the individual flags.
    /// </summary>
    private static bool IsBrokenNpc(GameObject go) => Inspect(go).Broken;

    /// <summary>
    /// Includes inactive children (the 'true' argument), so disabled parts still count towards
    /// bodies, joints and scripts.
    /// </summary>
    private static ScanInfo Inspect(GameObject go)
    {
        // Player also becomes true below if any component on the object or its children derives
        // from a player rig type.
        var s = new ScanInfo { Player = IsUnderPlayerRig(go.transform) };
        foreach (var comp in go.GetComponentsInChildren<Component>(true))
        {
            // Unity returns null entries for components whose script could not be loaded, so each
            // null is counted as a missing script.
            if (comp == null) { s.Missing++; continue; }
            // GetIl2CppType returns the native runtime type, so game types are seen by their real
            // names even when the managed proxy is only a base class.
            var type = comp.GetIl2CppType();
            var n = type.Name;
            if (n == "Rigidbody") { s.Bodies++; continue; }
            if (n == "ConfigurableJoint" || n == "CharacterJoint") { s.Joints++; continue; }
            // A component whose type resolves only to the bare MonoBehaviour base also counts as a
            // missing script.
            if (n == "MonoBehaviour") { s.Missing++; continue; }
            // Walk up to 12 base types looking for NPC and player components.
            for (int depth = 0; type != null && depth < 12; type = type.BaseType, depth++)
            {
                // Each name up the base-type chain is checked. A brain or puppet master found on a
                // base type counts the same as one found on the type itself.
                var bn = type.Name;
                if (bn == "AIBrain") s.Brain = true;
                else if (bn == "PuppetMaster") s.Puppet = true;
                else if (PlayerParts.Contains(bn)) s.Player = true;
                else if (LeftoverNpcParts.Contains(bn)) s.Leftover = true;
            }
        }
        // Bones is the largest bone count of any skin that has a mesh. For example, skins with 3,
        // 62 and 8 bones give Bones = 62, which meets the 10-bone threshold below.
        foreach (var skin in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (skin == null || skin.sharedMesh == null || skin.bones == null) continue;
            if (skin.bones.Length > s.Bones) s.Bones = skin.bones.Length;
        }
        // A rigged body skin has at least 10 bones.
        s.Body = s.Bones >= 10;
        // The result is rebuilt on every call; nothing is cached between scans.
        return s;
    }

    /// <summary>Logs every active ragdoll-type object.</summary>
    private int ScanReport()
    {
        // Counts the logged objects. Objects that are filtered out are not counted.
        int n = 0;
        var seen = new HashSet<int>();
        LoggerInstance.Msg("===== Outdated NPC Fixer scan report =====");
        try
        {
            // Pooled objects are logged when they have at least 3 rigidbodies or a rigged skin.
            // This is looser than Broken, so near-misses also show up in the report.
            foreach (var p in Object.FindObjectsOfType<Poolee>())
            {
                if (p == null || !p.gameObject.activeInHierarchy) continue;
                var go = p.gameObject;
                seen.Add(go.GetInstanceID());
                var info = Inspect(go);
                if (info.Bodies >= 3 || info.Body) { LoggerInstance.Msg($"[Poolee] {go.name} | {info}"); n++; }
            }
            // Rigged bodies that are not pooled at all.
            foreach (var skin in Object.FindObjectsOfType<SkinnedMeshRenderer>())
            {
                // The second pass covers rigged skins (10 or more bones) that sit outside any
                // Poolee, grouped by the transform root of the skin.
                if (skin == null || skin.bones == null || skin.bones.Length < 10) continue;
                // A skin under a Poolee is skipped even when that Poolee was inactive and
                // therefore not logged in the first pass.
                if (skin.GetComponentInParent<Poolee>() != null) continue; // already reported above
                var root = skin.transform.root.gameObject;
                // HashSet.Add returns false for a root that was already logged, so each root
                // appears once even when it holds several skins.
                if (!seen.Add(root.GetInstanceID())) continue;
                var info = Inspect(root);
                if (info.Player) continue;
                LoggerInstance.Msg($"[NOT pooled] {root.name} | {info}");
                n++;
            }
        }
        catch (Exception ex) { LoggerInstance.Error("Scan report failed: " + ex); }
        LoggerInstance.Msg($"===== end of report ({n} objects) =====");
        return n;
    }

    /// <summary>
    /// Starts at the parent, so only ancestors are checked here. Components on the object itself
    /// and its children are covered by Inspect's base-type walk.
    /// </summary>
    private static bool IsUnderPlayerRig(Transform t)
    {
        for (var p = t.parent; p != null; p = p.parent)
            foreach (var c in p.GetComponents<Component>())
                if (c != null && c.GetIl2CppType().Name == "RigManager")
                    return true;
        return false;
    }

    // ------------------------------------------------- spawning the new body
    private class Pending
    {
        /// <summary>
        /// The broken NPC. It is kept so the search can exclude it and the transplant can copy from
        /// it.
        /// </summary>
        public GameObject? Broken;
        /// <summary>
        /// Time.time of the spawn request. Both the 0.1 s search delay and SpawnTimeout are
        /// measured from this.
        /// </summary>
        public float Started;
        /// <summary>
        /// The ground point the replacement was asked to spawn at. FindSpawnedReplacement measures
        /// candidate distances from here.
        /// </summary>
        public Vector3 SpawnPos;
        // Poolees already active before the spawn request, so the new one can be told apart.
        public HashSet<int> ActiveBefore = new();
        /// <summary>
        /// Bodies/WasKinematic and Colliders/ColliderWasEnabled are pairs of parallel lists;
        /// Unfreeze reads index i of each pair together.
        /// </summary>
        public readonly List<Rigidbody> Bodies = new();
        public readonly List<bool> WasKinematic = new();
        public readonly List<Collider> Colliders = new();
        public readonly List<bool> ColliderWasEnabled = new();
    }

    /// <summary>
    /// Returns true once a spawn has been requested. It returns false, after undoing the freeze,
    /// when SpawnCrate throws.
    /// </summary>
    private bool StartRevive(GameObject broken, int id)
    {
        // The spawn point is the ground under the old hips. The old NPC's own colliders are
        // ignored, so the ray doesn't land on its body.
        var pos = FindGround(FindHips(broken).position, broken.transform);
        // The new body faces the player's head on the horizontal plane, or the old NPC's forward
        // when no head is available.
        var rot = FacePlayer(pos, broken.transform);

        var pending = new Pending { Broken = broken, Started = Time.time, SpawnPos = pos };
        // A snapshot of every Poolee active before the request. This lets the search tell the new
        // body apart from NPCs that were already there.
        foreach (var p in Object.FindObjectsOfType<Poolee>())
            if (p != null && p.gameObject.activeInHierarchy)
                pending.ActiveBefore.Add(p.gameObject.GetInstanceID());

        LoggerInstance.Msg($"Broken NPC found: {broken.name} -> spawning {_replacementBarcode!.Value} at {pos}");

        // Freeze the broken NPC while the replacement spawns.
        foreach (var rb in broken.GetComponentsInChildren<Rigidbody>(true))
        {
            // The original kinematic state of every body, inactive ones included, is stored first
            // so Unfreeze can put it back exactly.
            pending.Bodies.Add(rb);
            pending.WasKinematic.Add(rb.isKinematic);
            rb.isKinematic = true;
        }
        foreach (var col in broken.GetComponentsInChildren<Collider>(true))
        {
            // Collider enabled states are recorded the same way before they are switched off.
            pending.Colliders.Add(col);
            pending.ColliderWasEnabled.Add(col.enabled);
            col.enabled = false;
        }
        // Registered before SpawnCrate is called, so a callback that runs during or after the call
        // can already find the request.
        _pending[id] = pending;

        try
        {
            // The callback and the polling in OnUpdate can both deliver a body. Whichever reaches
            // OnReplacementSpawned first removes the _pending entry; the later one is ignored or
            // despawned.
            HelperMethods.SpawnCrate(_replacementBarcode.Value, pos, rot, Vector3.one, true,
                (Action<GameObject>)(fresh =>
                {
                    try { OnReplacementSpawned(fresh, id, "callback"); }
                    catch (Exception ex) { MelonLogger.Error("[Outdated NPC Fixer] spawn callback failed: " + ex); }
                }));
            return true;
        }
        catch (Exception ex)
        {
            // If the request itself throws, the old NPC is unfrozen and put on _skip, so the auto
            // scan doesn't retry it every half second.
            LoggerInstance.Error("Failed to spawn replacement NPC: " + ex);
            Unfreeze(pending);
            _pending.Remove(id);
            _skip.Add(id);
            return false;
        }
    }

    /// <summary>The replacement is the closest matching active NPC that was not active before the spawn request.</summary>
    private GameObject? FindSpawnedReplacement(Pending pending, Poolee[] poolees)
    {
        // Null when no candidate qualifies. OnUpdate then tries again on the next frame until the
        // timeout.
        GameObject? best = null;
        // Squared distance: 2.5 m becomes 6.25. Each accepted candidate tightens the bound to its
        // own distance, so the closest one wins.
        float bestDist = 2.5f * 2.5f; // must appear near the spawn point
        foreach (var p in poolees)
        {
            if (p == null) continue;
            var go = p.gameObject;
            // The broken NPC itself is skipped, since it sits at the spawn point too.
            if (go == null || !go.activeInHierarchy || go == pending.Broken) continue;
            int id = go.GetInstanceID();
            // Bodies that existed before the request, or already serve another revive, can never
            // be chosen.
            if (pending.ActiveBefore.Contains(id) || _revivedIds.Contains(id)) continue;

            // Example: a candidate 1.2 m from SpawnPos has d = 1.44, which is below 6.25. It is
            // taken, and later candidates must then be closer than 1.2 m.
            float d = (go.transform.position - pending.SpawnPos).sqrMagnitude;
            if (d > bestDist) continue;

            var info = Inspect(go);
            // Only a working NPC by Inspect's rules qualifies: it has both a brain and a puppet
            // master and is not part of a player rig.
            if (info.Brain && info.Puppet && !info.Player) { best = go; bestDist = d; }
        }
        return best;
    }

    /// <summary>
    /// Shared by the spawn callback and the search. A body that is already a replacement, or has
    /// gone inactive, is ignored, so the second delivery of the same body does nothing.
    /// </summary>
    private void OnReplacementSpawned(GameObject? fresh, int brokenId, string how)
    {
        // A body already given to another request (revived, or sent back to the pool) is not
        // taken again.
        if (fresh != null && (_revivedIds.Contains(fresh.GetInstanceID()) || !fresh.activeInHierarchy)) return;
        // A missing entry means the other path already handled this request or it timed out. The
        // unclaimed body is returned to its pool.
        if (!_pending.TryGetValue(brokenId, out var pending))
        {
            // A body that arrives after its request timed out goes back to the pool.
            Despawn(fresh);
            return;
        }
        // The request is removed before any work is done, so the other path cannot claim it while
        // the transplant runs.
        _pending.Remove(brokenId);
        LoggerInstance.Msg("Replacement NPC found via " + how + ": " + (fresh != null ? fresh.name : "null"));

        var broken = pending.Broken;
        // A null body from the callback counts as a failed spawn: the old NPC is unfrozen and
        // skipped.
        if (fresh == null)
        {
            Unfreeze(pending);
            _skip.Add(brokenId);
            return;
        }
        // If the old NPC vanished while waiting, there is nothing to copy, so the new body is sent
        // back to the pool.
        if (broken == null || !broken.activeInHierarchy)
        {
            Despawn(fresh);
            return;
        }

        // Every change made to the replacement from here on is recorded in this record, so Restore
        // can undo it.
        var rev = new Revived { Npc = fresh, Id = fresh.GetInstanceID() };
        bool ok;
        // Any exception during the transplant is treated like a mismatch, and the cleanup below
        // runs.
        try { ok = Transplant(broken, fresh, rev); }
        catch (Exception ex)
        {
            LoggerInstance.Error("Transplant failed: " + ex);
            ok = false;
        }
        // The old NPC is unfrozen in both outcomes. On success it is despawned right after, so it
        // goes back to the pool with its original kinematic and collider states.
        Unfreeze(pending);

        // Restore destroys any helpers already created and re-enables the replacement's renderers
        // before that body is despawned.
        if (!ok)
        {
            Restore(rev);
            Despawn(fresh);
            _skip.Add(brokenId);
            Notify("This NPC's skeleton is too different to refresh.", NotificationType.Warning);
            return;
        }

        // Sounds and behaviour are optional extras. Their errors only log a warning and do not
        // undo a transplant that has already succeeded.
        if (_copySounds!.Value)
        {
            try
            {
                int n = CopySounds(broken, fresh, rev, out var report);
                // CopySounds returns -1 when either NPC lacks a BehaviourBaseNav or its sfx
                // component.
                LoggerInstance.Msg(n < 0 ? "No sound data found on the old NPC (keeping Ford's voice)." : $"Copied {n} sound settings. {report}");
            }
            catch (Exception ex) { LoggerInstance.Warning("Copying sounds failed: " + ex.Message); }
        }
        if (_copyBehaviour!.Value)
        {
            try
            {
                int n = CopyBehaviour(broken, fresh, rev);
                LoggerInstance.Msg(n < 0 ? "No behaviour settings found on the old NPC." : $"Copied {n} behaviour/health settings from the old NPC.");
            }
            catch (Exception ex) { LoggerInstance.Warning("Copying behaviour failed: " + ex.Message); }
        }

        // Only now does the replacement count as revived, so OnUpdate starts watching it and
        // OnFixedUpdate starts driving its anchors.
        _revived.Add(rev);
        _revivedIds.Add(rev.Id);
        _firstSeen.Remove(brokenId);
        // The old NPC is returned to its pool. Its instance id is already gone from _pending and
        // _firstSeen.
        Despawn(broken);
        Notify("NPC refreshed!", NotificationType.Success);
    }

    // -------------------------------------------------- transplanting the body
    /// <summary>Puts the broken NPC's look onto the replacement's rig. Returns false when the rigs can't be matched.</summary>
    private bool Transplant(GameObject broken, GameObject fresh, Revived rev)
    {
        // Ford's body skin is the one with the most bones.
        SkinnedMeshRenderer? body = null;
        // On a tie in bone count the first skin found is kept.
        foreach (var skin in fresh.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (skin == null || skin.bones == null) continue;
            if (body == null || skin.bones.Length > body.bones.Length) body = skin;
        }
        if (body == null)
        {
            MelonLogger.Warning("[Outdated NPC Fixer] Replacement NPC has no body mesh.");
            return false;
        }
        // The root bone of the replacement's body skin, or the skin's own transform. Target falls
        // back to this for any old bone that has no better place.
        var freshHips = body.rootBone != null ? body.rootBone : body.transform;

        var oldSkins = new List<SkinnedMeshRenderer>();
        var meshBones = new Dictionary<int, Transform>();
        // Only active, enabled skins with a mesh are copied (the 'false' argument excludes
        // inactive children). Their bones are collected by instance id, so a bone shared by
        // several skins is stored once.
        foreach (var skin in broken.GetComponentsInChildren<SkinnedMeshRenderer>(false))
        {
            if (skin == null || !skin.enabled || skin.sharedMesh == null) continue;
            oldSkins.Add(skin);
            if (skin.bones == null) continue;
            foreach (var bone in skin.bones)
                if (bone != null) meshBones[bone.GetInstanceID()] = bone;
        }
        // Nothing visible to move means the transplant cannot work, and the caller despawns the
        // replacement.
        if (oldSkins.Count == 0 || meshBones.Count == 0)
        {
            MelonLogger.Warning($"[Outdated NPC Fixer] Broken NPC has no visible skinned mesh to copy ({oldSkins.Count} meshes, {meshBones.Count} bones).");
            return false;
        }
        // Skins are sorted by bone count, largest first. The body skin is therefore rebuilt first
        // and creates the helper bones that smaller skins then reuse.
        oldSkins.Sort((x, y) => (y.bones != null ? y.bones.Length : 0).CompareTo(x.bones != null ? x.bones.Length : 0));

        // The Retarget object holds the old-to-new bone map and records everything it creates into
        // rev.
        var retarget = new Retarget(broken.transform, fresh.transform, freshHips, rev);

        // Maps a normalized name to a replacement bone. The first bone with a given name wins, and
        // skin bones take precedence over the other transforms under the hips.
        var fordByName = new Dictionary<string, Transform>();
        foreach (var bone in body.bones)
        {
            if (bone == null) continue;
            var key = Norm(bone.name);
            if (key.Length > 0 && !fordByName.ContainsKey(key)) fordByName[key] = bone;
        }
        // Transforms under the hips that are not skin bones can still receive old bones.
        foreach (var bone in freshHips.GetComponentsInChildren<Transform>(true))
        {
            var key = Norm(bone.name);
            if (key.Length > 0 && !fordByName.ContainsKey(key)) fordByName[key] = bone;
        }

        // nameMatches counts old mesh bones whose normalized name exists on the new rig.
        int nameMatches = 0;
        foreach (var kv in meshBones)
            if (fordByName.ContainsKey(Norm(kv.Value.name))) nameMatches++;
        MelonLogger.Msg($"[Outdated NPC Fixer] {broken.name}: {nameMatches}/{meshBones.Count} bones match Ford by name");

        // Bones of the old hierarchy named like Ford's, and how many mesh bones hang below one.
        var rigBones = new Dictionary<int, Transform>();
        // Any old transform, not only mesh bones, that is named like a replacement bone. Some
        // models hang their meshes off a rig that shares the replacement's bone names.
        foreach (var bone in broken.GetComponentsInChildren<Transform>(true))
            if (bone != broken.transform && fordByName.TryGetValue(Norm(bone.name), out var ford))
                rigBones[bone.GetInstanceID()] = ford;
        // Counts mesh bones that sit at or below one of those same-named bones. This tells whether
        // the model actually follows that rig.
        int attached = 0;
        foreach (var kv in meshBones)
            for (var p = kv.Value; p != null && p != broken.transform; p = p.parent)
                if (rigBones.ContainsKey(p.GetInstanceID())) { attached++; break; }
        MelonLogger.Msg($"[Outdated NPC Fixer] Ford-style rig bones found: {rigBones.Count}, mesh bones attached to them: {attached}/{meshBones.Count}");

        // Three strategies are tried in turn. Example: 40 of 52 names match (0.77), so mesh bones
        // go straight onto the same-named replacement bones. Identity means Target returns the
        // replacement bone itself, with no helper in between.
        if ((float)nameMatches / meshBones.Count >= MinBoneMatch)
        {
            foreach (var kv in meshBones)
                if (fordByName.TryGetValue(Norm(kv.Value.name), out var ford))
                    retarget.Map[kv.Key] = new MapEntry { Ford = ford, Identity = true };
        }
        else if (rigBones.Count >= 10 && (float)attached / meshBones.Count >= 0.8f)
        {
            // The second strategy is used when at least 10 same-named rig bones carry at least 80%
            // of the mesh bones (for example 45 of 52). Those rig bones map by identity, and the
            // mesh bones below them are placed by Target as offsets under their mapped parent.
            foreach (var kv in rigBones)
                retarget.Map[kv.Key] = new MapEntry { Ford = kv.Value, Identity = true };
            MelonLogger.Msg("[Outdated NPC Fixer] using the Ford-style rig the model is attached to");
        }
        else
        {
            // The fallback works from shape rather than names. Both skeletons are built from their
            // skins' bind poses, the old one from all old skins and the new one from the body skin
            // only.
            var oldSkel = Skeleton.Build(broken.transform, oldSkins);
            var fordSkel = Skeleton.Build(fresh.transform, new List<SkinnedMeshRenderer> { body });
            var oldError = oldSkel.FindAnchors();
            var fordError = fordSkel.FindAnchors();
            MelonLogger.Msg("[Outdated NPC Fixer] old rig: " + oldSkel.Describe());
            MelonLogger.Msg("[Outdated NPC Fixer] Ford rig: " + fordSkel.Describe());
            // Both rigs need hands, feet and a head before limbs can be lined up; FindAnchors
            // reports which are missing.
            if (oldError != null || fordError != null)
            {
                MelonLogger.Warning("[Outdated NPC Fixer] Couldn't read the skeleton: " +
                                    (oldError != null ? "old NPC " + oldError : "") +
                                    (fordError != null ? " Ford " + fordError : ""));
                return false;
            }
            // Fewer than 8 paired bones counts as too different, and the caller shows the skeleton
            // warning.
            int lined = retarget.MapByStructure(oldSkel, fordSkel);
            MelonLogger.Msg($"[Outdated NPC Fixer] structure match: {lined} body bones lined up");
            if (lined < 8) return false;
        }
        // Reached by the name strategies too, for example when every same-named bone was excluded.
        if (retarget.Map.Count == 0) return false;

        // FindJiggle runs after the map is filled, because a jiggle bone must hang below a mapped
        // bone and must have no mapped bone below it.
        if (_keepJiggle!.Value)
        {
            int jiggle = retarget.FindJiggle(meshBones);
            MelonLogger.Msg($"[Outdated NPC Fixer] jiggle bones found: {jiggle}");
        }

        // Hide Ford's own look.
        foreach (var rend in fresh.GetComponentsInChildren<Renderer>(true))
        {
            if (rend == null) continue;
            // Each renderer of the replacement, inactive ones included, is switched off and its
            // previous state is stored, so Restore brings back exactly what was shown before.
            rev.HiddenRenderers.Add(rend);
            rev.HiddenWasEnabled.Add(rend.enabled);
            rend.enabled = false;
        }

        // A container under the new root for the rebuilt skins. It is listed in Added so Restore
        // destroys it together with everything inside.
        var model = new GameObject("NPCReviver_Model");
        model.transform.SetParent(fresh.transform, false);
        rev.Added.Add(model);

        // Each old skin rides on the new rig's bones.
        foreach (var oldRend in oldSkins)
        {
            // A skinned mesh with no bones cannot be retargeted bone by bone, so it is attached
            // whole under its parent's target and keeps its blend shapes.
            var bones = oldRend.bones;
            if (bones == null || bones.Length == 0)
            {
                retarget.AttachRigidCopy(oldRend.transform, oldRend.sharedMesh, oldRend.sharedMaterials, true, oldRend);
                continue;
            }
            // The new bone array has the same length and order as the old one, because the mesh's
            // bind poses and weights refer to bones by index. Null slots point at the hips.
            var arr = new Il2CppReferenceArray<Transform>(bones.Length);
            for (int i = 0; i < bones.Length; i++)
                arr[i] = bones[i] == null ? freshHips : retarget.Target(bones[i]);
            var go = new GameObject(oldRend.name);
            go.transform.SetParent(model.transform, false);
            var sr = go.AddComponent<SkinnedMeshRenderer>();
            // The mesh and materials are the old ones, assigned by reference through the shared
            // properties.
            sr.sharedMesh = oldRend.sharedMesh;
            sr.sharedMaterials = oldRend.sharedMaterials;
            sr.bones = arr;
            sr.rootBone = oldRend.rootBone != null ? retarget.Target(oldRend.rootBone) : freshHips;
            // The skin's bounds are recalculated every frame from the new bones, so culling
            // follows the moved rig.
            sr.updateWhenOffscreen = true;
            sr.shadowCastingMode = oldRend.shadowCastingMode;
            sr.receiveShadows = oldRend.receiveShadows;
            CopyBlendShapes(oldRend, sr);
        }

        // Rigid meshes of the old NPC (hats, gear and the like) are re-parented under the target
        // of their parent bone. AttachRigidCopy skips any that hang under no mapped bone.
        foreach (var mr in broken.GetComponentsInChildren<MeshRenderer>(false))
        {
            if (mr == null || !mr.enabled) continue;
            var filter = mr.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null) continue;
            retarget.AttachRigidCopy(mr.transform, filter.sharedMesh, mr.sharedMaterials, false, null);
        }

        // Every audio source with a clip, inactive ones included, is recreated under the matching
        // new bone, or under the new root when it hangs below no mapped bone.
        if (_copySounds!.Value)
        {
            int players = 0;
            foreach (var src in broken.GetComponentsInChildren<AudioSource>(true))
                if (src != null && src.clip != null && retarget.CopyAudioSource(src, fresh.transform))
                    players++;
            if (players > 0)
                MelonLogger.Msg($"[Outdated NPC Fixer] copied {players} extra sound players");
        }

        MelonLogger.Msg($"[Outdated NPC Fixer] model moved onto Ford ({retarget.HelperCount} helper bones, {retarget.JiggleBuilt} jiggle bodies)");

        // Rigidbodies are paired by normalized name. Example: old "Pelvis" weighs 12 and new
        // "pelvis" weighs 8, so the new one becomes 12 and 8 is saved for Restore.
        if (_keepWeight!.Value)
        {
            var fordBodies = new Dictionary<string, Rigidbody>();
            foreach (var rb in fresh.GetComponentsInChildren<Rigidbody>(true))
            {
                var key = Norm(rb.name);
                if (key.Length > 0 && !fordBodies.ContainsKey(key)) fordBodies[key] = rb;
            }
            foreach (var rb in broken.GetComponentsInChildren<Rigidbody>(true))
            {
                // Old bodies with zero or negative mass are skipped, as are names the new rig
                // doesn't have.
                if (!fordBodies.TryGetValue(Norm(rb.name), out var target) || rb.mass <= 0f) continue;
                rev.ChangedBodies.Add(target);
                rev.OriginalMasses.Add(target.mass);
                target.mass = rb.mass;
            }
        }
        return true;
    }

    /// <summary>
    /// The undo record for one revive. Each list pair is parallel by index, and Restore walks them
    /// to put the replacement back as the pool had it.
    /// </summary>
    private class Revived
    {
        /// <summary>
        /// The replacement body. OnUpdate watches it for destruction or deactivation.
        /// </summary>
        public GameObject? Npc;
        /// <summary>
        /// The replacement's instance id, mirrored in _revivedIds.
        /// </summary>
        public int Id;
        public readonly List<GameObject> Added = new();                   // helpers/meshes we created (destroyed on restore)
        public readonly List<Renderer> HiddenRenderers = new();           // replacement renderers we turned off
        public readonly List<bool> HiddenWasEnabled = new();
        public readonly List<Rigidbody> ChangedBodies = new();            // replacement rigidbodies we re-weighted
        public readonly List<float> OriginalMasses = new();
        public readonly List<Rigidbody> AnchorBodies = new();             // kinematic boxes that follow Ford
        public readonly List<Transform> AnchorFollow = new();
        // Behaviour settings copied onto the replacement (saved values are restored on cleanup).
        public readonly List<object> BakTargets = new();
        /// <summary>
        /// BakTargets, BakProps and BakValues are parallel lists filled by SetWithBackup. Restore
        /// replays them in reverse, so when one property was set twice, the value from before the
        /// first change is the one that ends up restored.
        /// </summary>
        public readonly List<PropertyInfo> BakProps = new();
        public readonly List<object?> BakValues = new();
        public SubBehaviourSfx? SfxTarget;                                // sound component whose properties are restored
        public readonly List<PropertyInfo> SfxProps = new();              // sound properties to restore
        public readonly List<object?> SfxOriginal = new();                // their original values
    }

    /// <summary>
    /// The original value is read before the new one is written. If GetValue or SetValue throws,
    /// nothing is recorded, and the caller's catch handles it.
    /// </summary>
    private static void SetWithBackup(Revived rev, object? target, PropertyInfo p, object? value)
    {
        var orig = p.GetValue(target);
        p.SetValue(target, value);
        rev.BakTargets.Add(target);
        rev.BakProps.Add(p);
        rev.BakValues.Add(orig);
    }

    /// <summary>
    /// Created once and shared by every revived NPC for the rest of the session.
    /// </summary>
    private static AudioClip? _silence;

    /// <summary>Tiny silent clip for SFX the old NPC doesn't have, so Ford's own voice never plays.</summary>
    private static AudioClip Silence()
    {
        if (_silence == null)
        {
            // 256 samples, one channel, at 44100 Hz (about 6 ms), not streamed. No sample data is
            // written to it. DontUnloadUnusedAsset keeps Unity from unloading it between uses.
            _silence = AudioClip.Create("NPCReviver_Silence", 256, 1, 44100, false);
            _silence.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }
        return _silence;
    }

    /// <summary>
    /// Copies the old NPC's voice/sound setup (SubBehaviourSfx) onto the replacement,
    /// so it sounds like the old character. Clips are referenced, never copied.
    /// </summary>
    private static int CopySounds(GameObject broken, GameObject fresh, Revived rev, out string report)
    {
        // report stays empty when -1 is returned.
        report = "";
        var oldBrain = broken.GetComponentInChildren<BehaviourBaseNav>(true);
        var newBrain = fresh.GetComponentInChildren<BehaviourBaseNav>(true);
        if (oldBrain == null || newBrain == null) return -1;
        // Both sides must have their sfx component. Otherwise there is nothing to copy from or
        // into.
        var src = oldBrain.sfx;
        var dst = newBrain.sfx;
        if (src == null || dst == null) return -1;

        bool onlyOriginal = _onlyOriginalSounds!.Value;
        var copied = new List<string>();
        var silenced = new List<string>();
        int n = 0;

        // Only properties declared on the SubBehaviourSfx proxy itself are considered, not those
        // inherited from its base classes.
        foreach (var p in typeof(SubBehaviourSfx).GetProperties(
                     BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
        {
            // Indexers, read-only or write-only properties, and names starting with an underscore
            // are skipped.
            if (!p.CanRead || !p.CanWrite || p.GetIndexParameters().Length > 0 || p.Name.StartsWith("_")) continue;
            var type = p.PropertyType;
            bool isClip = type == typeof(AudioClip);
            // Any generic type with a single AudioClip argument passes this test, but only an
            // Il2CppReferenceArray is recognised as holding clips in hasClip below.
            bool isClipArray = type.IsGenericType && type.GetGenericArguments().Length == 1 &&
                               type.GetGenericArguments()[0] == typeof(AudioClip);
            // Float properties are treated as settings (volumes, pitches, delays) and copied as
            // they are.
            bool isSetting = type == typeof(float);
            if (!isClip && !isClipArray && !isSetting) continue;

            object? value = null;
            // A property that throws on read leaves value null. It then counts as a missing sound
            // and may be silenced.
            try { value = p.GetValue(src); } catch { }

            // A boxed float is never null, so a float setting that reads without error is always
            // copied. A clip must pass Unity's null check, and a clip array must hold at least one
            // entry.
            bool hasClip = isSetting ? value != null
                         : isClip ? value != null && (AudioClip)value! != null
                         : value is Il2CppReferenceArray<AudioClip> arr && arr.Length > 0;

            // Each property has its own try, so one failing setter doesn't stop the rest from
            // being copied.
            try
            {
                if (hasClip)
                {
                    SetWithBackup(rev, dst, p, value);
                    n++;
                    if (!isSetting) copied.Add(p.Name);
                }
                else if (onlyOriginal && !isSetting)
                {
                    // The old NPC never used this sound - silence Ford's line so it
                    // doesn't talk with someone else's voice.
                    object? silent = isClip ? Silence() : new Il2CppReferenceArray<AudioClip>(new[] { Silence() });
                    // Arrays get a one-element array holding the shared silent clip, so code that
                    // picks a random entry still finds a clip to play.
                    SetWithBackup(rev, dst, p, silent);
                    silenced.Add(p.Name);
                }
            }
            catch { }
        }

        // Example report: "original sounds: a, b | silenced Ford's: c". Float settings are counted
        // but never named.
        report = $"original sounds: {(copied.Count > 0 ? string.Join(", ", copied) : "none")}" +
                 (silenced.Count > 0 ? $" | silenced Ford's: {string.Join(", ", silenced)}" : "");
        // n counts copied values, float settings included. Silenced slots are not counted.
        return n;
    }

    /// <summary>
    /// Copies plain value-type settings (health, speed, combat tuning) from the
    /// old behaviour component onto the matching one on the replacement.
    /// </summary>
    private static int CopyNamed(object src, object dst, Type type, string[] names, Revived rev)
    {
        // Names the type doesn't have, non-value types, and read-only properties are skipped
        // silently. This is why one name list can be used on types that only share some of these
        // settings.
        int n = 0;
        foreach (var name in names)
        {
            var p = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (p == null || !p.CanRead || !p.CanWrite || !p.PropertyType.IsValueType) continue;
            try
            {
                var value = p.GetValue(src);
                // Equal boxed values are skipped, so unchanged settings are neither written nor
                // counted.
                if (Equals(value, p.GetValue(dst))) continue;
                SetWithBackup(rev, dst, p, value);
                n++;
            }
            catch { }
        }
        return n;
    }

    /// <summary>Wraps an object in the managed proxy of its real runtime type.</summary>
    private static object? AsRealType(Il2CppSystem.Object obj, out Type? typeOut)
    {
        // Looks up the native full name as "Il2Cpp" + name, then as the bare name, in every loaded
        // assembly. For example "Ns.T" is tried as "Il2CppNs.T" first. The pointer constructor
        // wraps the same native object, so reflection can see the derived type's own properties.
        typeOut = null;
        var full = obj.GetIl2CppType().FullName;
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            var t = asm.GetType("Il2Cpp" + full, false) ?? asm.GetType(full, false);
            // Only interop proxy types can be built from a native pointer. Any other match is
            // passed over.
            if (t == null || !typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase).IsAssignableFrom(t)) continue;
            try
            {
                typeOut = t;
                return Activator.CreateInstance(t, new object[] { obj.Pointer });
            }
            catch { }
        }
        // Null when no assembly has a proxy for the type, or every constructor attempt threw.
        return null;
    }

    // Behaviour settings copied by name; only public value-type properties are used.
    private static readonly string[] NavSettings = {
        "accuracy", "activeRange", "agroedAngSpeed", "agroedSpeed", "breakAgroHomeDistance",
        "breakAgroTargetDistance", "burstSize", "clipSize", "desiredGunDistance",
        "enableThrowAttack", "freezeWhileResting", "gunCooldown", "gunRange",
        "investigateRange", "reloadTime", "restingRange", "roamAngSpeed",
        "roamFrequency", "roamRange", "roamSpeed", "roamWaitDuration", "roamWanders",
        "throwCooldown", "throwMaxRange", "throwMinRange", "throwVelocity",
        "throwAttackUsesGravity", "isSoundAggroWhenInSecondaryZone",
        "baseColor", "agroColor", "emissColor",
    };
    /// <summary>
    /// Used only when both NPCs share the same concrete behaviour type, and applied to that derived
    /// proxy type. Names it doesn't have are skipped.
    /// </summary>
    private static readonly string[] LegsSettings = {
        "breakEngagedHomeDistance", "breakEngagedTargetDistance", "combatProficiency",
        "crumbleDeath", "desiredDistance", "desiredMeleeDistance", "engagedSpeed",
        "followPlayer", "getUpWhileResting", "jumpCooldown", "meleeCooldown",
        "meleeRange", "mirrorSkill", "restingActivateRange", "throwGap",
        "throwSpeed", "engagedMode",
    };
    /// <summary>
    /// Applied to the two SubBehaviourHealth components reached through each nav's health property.
    /// </summary>
    private static readonly string[] HealthSettings = {
        "aggression", "bluntMult", "irritability", "isOrganic", "maxAppendageHp",
        "maxHitPoints", "maxStunSeconds", "minHeadImpact", "minLimbImpact",
        "minSpineImpact", "pierceMult", "placability", "stabMult", "stunRecovery",
        "vengefulness",
    };

    /// <summary>
    /// Returns -1 when either body has no BehaviourBaseNav. Otherwise it returns the number of
    /// settings copied, not counting the health refills below.
    /// </summary>
    private static int CopyBehaviour(GameObject broken, GameObject fresh, Revived rev)
    {
        var oldNav = broken.GetComponentInChildren<BehaviourBaseNav>(true);
        var newNav = fresh.GetComponentInChildren<BehaviourBaseNav>(true);
        if (oldNav == null || newNav == null) return -1;

        // These settings are declared on the nav base type, so they are copied for any two
        // behaviours.
        int n = CopyNamed(oldNav, newNav, typeof(BehaviourBaseNav), NavSettings, rev);

        // When both use the same behaviour type, also copy that type's own settings.
        if (oldNav.GetIl2CppType().FullName == newNav.GetIl2CppType().FullName)
        {
            // Both are rewrapped as their real types. The type check after this guards against the
            // two lookups resolving to different proxies.
            var src = AsRealType(oldNav, out var srcType);
            var dst = AsRealType(newNav, out var dstType);
            if (src != null && dst != null && srcType == dstType)
                n += CopyNamed(src, dst, srcType!, LegsSettings, rev);
        }

        // Health settings are copied only when both navs have a health component.
        var oldH = oldNav.health;
        var newH = newNav.health;
        if (oldH != null && newH != null)
        {
            n += CopyNamed(oldH, newH, typeof(SubBehaviourHealth), HealthSettings, rev);
            // Start the new body at full health.
            try
            {
                // cur_hp is set to the new maxHitPoints, which by now holds the copied value.
                // Example: old max 300 means the new body starts with 300. The matching type check
                // keeps SetValue from being given a boxed value of another type.
                var cur = typeof(SubBehaviourHealth).GetProperty("cur_hp");
                var max = typeof(SubBehaviourHealth).GetProperty("maxHitPoints");
                if (cur != null && max != null && cur.PropertyType == max.PropertyType)
                    SetWithBackup(rev, newH, cur, max.GetValue(newH));
                // Each limb's current HP is filled to maxAppendageHp in the same way. Limbs the
                // type lacks are skipped.
                var hpMax = typeof(SubBehaviourHealth).GetProperty("maxAppendageHp");
                foreach (var cn in new[] { "cur_arm_lf", "cur_arm_rt", "cur_leg_lf", "cur_leg_rt" })
                {
                    var p = typeof(SubBehaviourHealth).GetProperty(cn);
                    if (p != null && hpMax != null && p.PropertyType == hpMax.PropertyType)
                        SetWithBackup(rev, newH, p, hpMax.GetValue(newH));
                }
            }
            catch { }
        }
        // Refills go through SetWithBackup, so Restore also reverts them.
        return n;
    }

    /// <summary>Copies blend shape weights from one skinned mesh onto another.</summary>
    private static void CopyBlendShapes(SkinnedMeshRenderer from, SkinnedMeshRenderer to)
    {
        // Weights are copied by index, so the target must use a mesh with the same blend shapes.
        // Both callers give it the same shared mesh.
        if (from.sharedMesh == null) return;
        int count = from.sharedMesh.blendShapeCount;
        for (int i = 0; i < count; i++)
            to.SetBlendShapeWeight(i, from.GetBlendShapeWeight(i));
    }

    // ----------------------------------------------------------------- cleanup
    private static void Restore(Revived r)
    {
        // Renderers are set back to their recorded state rather than simply enabled, so ones that
        // were off before stay off.
        for (int i = 0; i < r.HiddenRenderers.Count; i++)
            if (r.HiddenRenderers[i] != null)
                r.HiddenRenderers[i].enabled = r.HiddenWasEnabled[i];
        // Masses are restored for the bodies that still exist.
        for (int i = 0; i < r.ChangedBodies.Count; i++)
            if (r.ChangedBodies[i] != null)
                r.ChangedBodies[i].mass = r.OriginalMasses[i];
        // The Sfx lists are replayed only when SfxTarget was set.
        if (r.SfxTarget != null)
            for (int i = 0; i < r.SfxProps.Count; i++)
            {
                try { r.SfxProps[i].SetValue(r.SfxTarget, r.SfxOriginal[i]); } catch { }
            }
        // Walked backwards so the oldest saved value of a property is written last.
        for (int i = r.BakProps.Count - 1; i >= 0; i--)
        {
            try { r.BakProps[i].SetValue(r.BakTargets[i], r.BakValues[i]); } catch { }
        }
        // All lists are cleared, so a second Restore on the same record finds nothing and changes
        // nothing.
        r.BakTargets.Clear();
        r.BakProps.Clear();
        r.BakValues.Clear();
        r.SfxTarget = null;
        // Clearing the anchor lists stops OnFixedUpdate from moving them. The anchor objects
        // themselves are in Added and are destroyed below.
        r.AnchorBodies.Clear();
        r.AnchorFollow.Clear();
        r.SfxProps.Clear();
        r.SfxOriginal.Clear();
        // Destroys the model container, helper bones, jiggle bones, anchors and audio objects that
        // were created. Destroyed or missing entries are skipped.
        foreach (var go in r.Added)
            if (go != null) Object.Destroy(go);
        r.HiddenRenderers.Clear();
        r.HiddenWasEnabled.Clear();
        r.ChangedBodies.Clear();
        r.OriginalMasses.Clear();
        r.Added.Clear();
    }

    private static void Unfreeze(Pending p)
    {
        // Colliders are re-enabled first, and the bodies after them.
        for (int i = 0; i < p.Colliders.Count; i++)
            if (p.Colliders[i] != null)
                p.Colliders[i].enabled = p.ColliderWasEnabled[i];
        for (int i = 0; i < p.Bodies.Count; i++)
        {
            var rb = p.Bodies[i];
            if (rb == null) continue;
            rb.isKinematic = p.WasKinematic[i];
            // Bodies that are non-kinematic again are woken, so they respond to physics at once
            // instead of staying asleep in the frozen pose.
            if (!rb.isKinematic) rb.WakeUp();
        }
    }

    private static void Despawn(GameObject? go)
    {
        // A null or destroyed object is ignored.
        if (go == null) return;
        try
        {
            var poolee = go.GetComponent<Poolee>();
            // Returning the object to its pool is tried first.
            if (poolee != null) poolee.Despawn();
        }
        catch (Exception ex) { MelonLogger.Warning("[Outdated NPC Fixer] Despawn failed: " + ex.Message); }
        // If it is still active afterwards, for example because it has no Poolee or the despawn
        // threw, it is switched off directly.
        if (go != null && go.activeSelf) go.SetActive(false);
    }

    // ----------------------------------------------------------------- helpers
    /// <summary>The root bone of the biggest skin, else the heaviest rigidbody, else the object itself.</summary>
    private static Transform FindHips(GameObject go)
    {
        // The skin with the most bones is taken as the body skin, as in Transplant.
        SkinnedMeshRenderer? body = null;
        foreach (var skin in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (skin == null || skin.bones == null) continue;
            if (body == null || skin.bones.Length > body.bones.Length) body = skin;
        }
        // The root bone of the body skin is used when it has one.
        if (body != null && body.rootBone != null) return body.rootBone;

        // Otherwise the heaviest rigidbody stands in for the hips, and the object's own transform
        // is the last resort.
        Rigidbody? heaviest = null;
        foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true))
            if (heaviest == null || rb.mass > heaviest.mass) heaviest = rb;
        return heaviest != null ? heaviest.transform : go.transform;
    }

    /// <summary>The nearest ground below a point, ignoring the given object's own colliders.</summary>
    private static Vector3 FindGround(Vector3 from, Transform ignore)
    {
        // Casts from 1 m above the point, downward for 6 m, so it covers 1 m above to 5 m below,
        // on all layers (-1) and ignoring triggers. Example: hips at y = 1 and floor at y = 0 give
        // a hit at distance 2 and a spawn point at y = 0.05.
        var hits = Physics.RaycastAll(from + Vector3.up * 1f, Vector3.down, 6f, -1, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        var point = from;
        bool found = false;
        for (int i = 0; i < hits.Length; i++)
        {
            var hit = hits[i];
            // The ignored object's colliders are skipped, and the shortest hit distance wins,
            // since RaycastAll returns hits in no guaranteed order.
            if (hit.collider == null || hit.collider.transform.IsChildOf(ignore) || hit.distance >= best) continue;
            best = hit.distance;
            point = hit.point;
            found = true;
        }
        // A 5 cm lift keeps the new body from starting inside the floor. With no hit, the point is
        // returned unchanged.
        return found ? point + Vector3.up * 0.05f : from;
    }

    /// <summary>Upright rotation facing the player's head, or the fallback's forward.</summary>
    private static Quaternion FacePlayer(Vector3 pos, Transform fallback)
    {
        // Player.Head may be unavailable, for example during loading, so any exception leaves dir
        // at zero and the fallback is used.
        var dir = Vector3.zero;
        try
        {
            var head = Player.Head;
            if (head != null) dir = head.position - pos;
        }
        catch { }
        // A head within 0.1 m (a squared distance under 0.01) gives no usable direction, so the
        // old NPC's forward is used instead.
        if (dir.sqrMagnitude < 0.01f) dir = fallback.forward;
        dir.y = 0f;
        // A direction that points nearly straight up or down becomes almost zero once flattened,
        // so world forward is used.
        if (dir.sqrMagnitude < 0.001f) dir = Vector3.forward;
        return Quaternion.LookRotation(dir.normalized, Vector3.up);
    }

    /// <summary>Lower-case bone name without "(clone)", namespace prefix, "mixamorig" and punctuation.</summary>
    private static string Norm(string n)
    {
        // Example: "mixamorig:LeftArm(Clone)" is lower-cased, loses "(clone)", keeps the part
        // after the last colon and ends as "leftarm". "Bip01 L_UpperArm" becomes "bip01lupperarm".
        if (string.IsNullOrEmpty(n)) return "";
        n = n.ToLowerInvariant().Replace("(clone)", "");
        int colon = n.LastIndexOf(':');
        if (colon >= 0) n = n.Substring(colon + 1);
        // "mixamorig" is also removed when no colon precedes it, for example "mixamorigHips"
        // becomes "hips".
        n = n.Replace("mixamorig", "");
        var sb = new StringBuilder(n.Length);
        foreach (var c in n)
            if (char.IsLetterOrDigit(c)) sb.Append(c);
        return sb.ToString();
    }

    private static void Notify(string message, NotificationType type)
    {
        // Does nothing before preferences exist or when notifications are turned off. Errors from
        // the notifier are swallowed.
        if (_notifications == null || !_notifications.Value) return;
        try
        {
            Notifier.Send(new Notification
            {
                Title = "Outdated NPC Fixer",
                Message = message,
                Type = type,
                PopupLength = 2f,
                ShowTitleOnPopup = true,
            });
        }
        catch { }
    }

    /// <summary>One old bone's place on the new rig.</summary>
    private class MapEntry { public Transform? Ford; public bool Identity; public Quaternion Q = Quaternion.identity; }

    /// <summary>A bone's rest position and rotation inside its own rig root.</summary>
    private class BindPose { public Vector3 Pos; public Quaternion Rot; }

    /// <summary>One rig described by its skin bones and their bind poses.</summary>
    private class Skeleton
    {
        /// <summary>
        /// Every bone found in the given skins, keyed by instance id, including bones without a
        /// usable bind pose.
        /// </summary>
        public readonly Dictionary<int, Transform> Bones = new();
        /// <summary>
        /// Only bones with a usable bind pose. Anchor selection and chains work from this set.
        /// </summary>
        public readonly Dictionary<int, BindPose> Binds = new();
        /// <summary>
        /// The rig root. Depth, LCA and Chain stop here.
        /// </summary>
        public Transform? Root;
        /// <summary>
        /// Filled in by FindAnchors. Hips and Chest are derived from the feet and hands, not
        /// searched for by name.
        /// </summary>
        public Transform? LHand, RHand, LFoot, RFoot, Head, Hips, Chest;
        /// <summary>
        /// Computed by FindAnchors from the rest pose. MapChain uses it to compare directions
        /// across rigs that face different ways.
        /// </summary>
        public Quaternion Frame = Quaternion.identity;    // standing axes: +Y up, +Z facing

        /// <summary>
        /// True only for bones that have a bind pose, not for every bone in Bones.
        /// </summary>
        public bool Has(Transform? t) => t != null && Binds.ContainsKey(t.GetInstanceID());
        /// <summary>
        /// Throws for a bone without a bind pose. Callers only pass bones that came from Binds or
        /// passed Has.
        /// </summary>
        public BindPose Bind(Transform t) => Binds[t.GetInstanceID()];

        /// <summary>Collects the bones of the given skins and their rest poses.</summary>
        public static Skeleton Build(Transform root, List<SkinnedMeshRenderer> skins)
        {
            // The root is stored so depths and chains are measured inside this rig.
            var s = new Skeleton { Root = root };
            foreach (var skin in skins)
            {
                var arr = skin.bones;
                if (arr == null) continue;
                Il2CppStructArray<Matrix4x4>? binds = null;
                // If the mesh or its bind poses can't be read, that skin adds bones but no rest
                // poses.
                try { binds = skin.sharedMesh.bindposes; } catch { }
                for (int i = 0; i < arr.Length; i++)
                {
                    var t = arr[i];
                    if (t == null) continue;
                    int id = t.GetInstanceID();
                    // The first skin that lists a bone provides its bind pose. Later skins don't
                    // overwrite it.
                    if (!s.Bones.ContainsKey(id)) s.Bones[id] = t;
                    if (binds == null || i >= binds.Length || s.Binds.ContainsKey(id)) continue;
                    // The inverse bind pose is the bone's transform in the skin's mesh space at
                    // bind time. Column 3 is its position, and columns 2 and 1 are its forward and
                    // up axes.
                    var m = binds[i].inverse;
                    Vector3 fwd = m.GetColumn(2);
                    Vector3 up = m.GetColumn(1);
                    // Degenerate axes can't form a rotation, so such bones get no bind pose.
                    if (fwd.sqrMagnitude < 1e-12f || up.sqrMagnitude < 1e-12f) continue;
                    s.Binds[id] = new BindPose { Pos = m.GetColumn(3), Rot = Quaternion.LookRotation(fwd, up) };
                }
            }
            return s;
        }

        private int Depth(Transform? t)
        {
            // Root itself is depth 0 and its direct children depth 1. A transform not under Root
            // is counted up to the top of the scene.
            int d = 0;
            for (; t != null && t != Root; t = t.parent) d++;
            return d;
        }

        private static int Side(string raw)
        {
            // Checks run in this order: "left"/"right" anywhere, then an l/r prefix followed by a
            // capital ("lHand"), then a lone l or r token. Examples: "Hand.R" gives 1, "Bip01 L
            // Foot" gives -1, "Spine" gives 0.
            var n = raw.ToLowerInvariant();
            if (n.Contains("left")) return -1;
            if (n.Contains("right")) return 1;
            if (raw.Length > 1 && raw[0] == 'l' && char.IsUpper(raw[1])) return -1;
            if (raw.Length > 1 && raw[0] == 'r' && char.IsUpper(raw[1])) return 1;
            if (System.Text.RegularExpressions.Regex.IsMatch(n, @"(^|[^a-z])l([^a-z]|$)")) return -1;
            if (System.Text.RegularExpressions.Regex.IsMatch(n, @"(^|[^a-z])r([^a-z]|$)")) return 1;
            return 0;
        }

        /// <summary>
        /// The first keyword of each yes-list is preferred at equal depth (see PickPair).
        /// </summary>
        private static readonly string[] HandYes = { "hand", "wrist" };
        private static readonly string[] HandNo = { "finger", "thumb", "index", "middle", "ring", "pinky", "little",
            "twist", "ik", "target", "grip", "pole", "end", "nub", "carpal", "handle", "prop", "weapon", "attach", "socket", "point" };
        private static readonly string[] FootYes = { "foot", "ankle" };
        private static readonly string[] FootNo = { "toe", "ball", "ik", "target", "end", "nub", "heel", "twist", "pole", "roll", "point" };
        private static readonly string[] HeadYes = { "head" };
        private static readonly string[] HeadNo = { "top", "end", "nub", "eye", "jaw", "target", "ik", "look", "hair", "tip", "forehead", "point" };

        private static bool IsPart(string norm, string[] yes, string[] no)
        {
            // Works on normalized names. A yes-word must appear and no no-word may appear.
            // Example: "lefthand" passes, while "lefthandindex1" fails on "index".
            bool y = false;
            foreach (var w in yes)
                if (norm.Contains(w)) { y = true; break; }
            if (!y) return false;
            foreach (var w in no)
                if (norm.Contains(w)) return false;
            return true;
        }

        /// <summary>Picks a left/right pair of limb bones: shallowest match per side, sides by bone name or rest x position.</summary>
        private void PickPair(string[] yes, string[] no, out Transform? left, out Transform? right)
        {
            // Candidates whose side is unknown are kept aside in case a side stays empty.
            left = right = null;
            int dl = int.MaxValue, dr = int.MaxValue;
            var unknown = new List<Transform>();
            foreach (var kv in Binds)
            {
                var t = Bones[kv.Key];
                var norm = Core.Norm(t.name);
                if (!IsPart(norm, yes, no)) continue;
                int side = Side(t.name);
                // Shallower bones win; at equal depth a name with the first keyword wins.
                int depth = Depth(t) * 2 + (norm.Contains(yes[0]) ? 0 : 1);
                if (side < 0 && depth < dl) { left = t; dl = depth; }
                else if (side > 0 && depth < dr) { right = t; dr = depth; }
                else if (side == 0) unknown.Add(t);
            }
            // Without side names, the bone with the smaller rest x is taken as left.
            if (left == null || right == null)
            {
                // The two shallowest unsided candidates are used, ordered by rest x. They only
                // fill a side that name matching left empty.
                if (unknown.Count >= 2)
                {
                    unknown.Sort((a, b) => Depth(a).CompareTo(Depth(b)));
                    var u1 = unknown[0];
                    var u2 = unknown[1];
                    if (Bind(u1).Pos.x > Bind(u2).Pos.x) (u1, u2) = (u2, u1);
                    left ??= u1;
                    right ??= u2;
                }
            }
        }

        private Transform LCA(Transform a, Transform b)
        {
            // Every ancestor of a up to Root is collected, then the first one that b shares is
            // returned. Example: two feet under a pelvis give the pelvis. With no shared ancestor,
            // Root is returned.
            var m = new HashSet<int>();
            for (var t = a; t != null; t = t.parent) { m.Add(t.GetInstanceID()); if (t == Root) break; }
            for (var t = b; t != null; t = t.parent) { if (m.Contains(t.GetInstanceID())) return t; if (t == Root) break; }
            return Root!;
        }

        /// <summary>Finds the anchor bones and builds the rest-pose frame. Returns null, or why it failed.</summary>
        public string? FindAnchors()
        {
            // Hands and feet are chosen first. The head is the shallowest bound bone that passes
            // the head word lists.
            PickPair(HandYes, HandNo, out LHand, out RHand);
            PickPair(FootYes, FootNo, out LFoot, out RFoot);
            int d = int.MaxValue;
            foreach (var kv in Binds)
            {
                var t = Bones[kv.Key];
                if (!IsPart(Core.Norm(t.name), HeadYes, HeadNo)) continue;
                int dd = Depth(t);
                if (dd < d) { Head = t; d = dd; }
            }
            // Without a head bone, use the nearest bound parent of a jaw or head-top bone.
            if (Head == null)
            {
                // "headtop" and "headend" are rejected by HeadNo because they contain "top" and
                // "end". Here they only serve to find their nearest bound ancestor.
                int dd = int.MaxValue;
                foreach (var kv in Binds)
                {
                    var t = Bones[kv.Key];
                    var n = Core.Norm(t.name);
                    if (!n.Contains("jaw") && !n.Contains("headtop") && !n.Contains("headend")) continue;
                    var p = t.parent;
                    while (p != null && p != Root && !Has(p)) p = p.parent;
                    if (p == null || p == Root) continue;
                    int pd = Depth(p);
                    if (pd < dd) { Head = p; dd = pd; }
                }
            }

            // Example error: "is missing: left foot, head". Transplant logs it and gives up.
            var missing = new List<string>();
            if (LHand == null) missing.Add("left hand");
            if (RHand == null) missing.Add("right hand");
            if (LFoot == null) missing.Add("left foot");
            if (RFoot == null) missing.Add("right foot");
            if (Head == null) missing.Add("head");
            if (missing.Count > 0) return "is missing: " + string.Join(", ", missing);

            // The common ancestor of the feet is taken as the hips, and that of the hands as the
            // chest.
            Hips = LCA(LFoot!, RFoot!);
            Chest = LCA(LHand!, RHand!);
            // Example: a head at (0,1.7,0), feet at (±0.1,0,0) and hands at (±0.7,1.4,0) give up =
            // (0,1,0) and right = (1,0,0). Forward is then Cross(right, up) = (0,0,1).
            var up = (Bind(Head!).Pos - (Bind(LFoot!).Pos + Bind(RFoot!).Pos) * 0.5f).normalized;
            var right = Bind(RHand!).Pos - Bind(LHand!).Pos;
            right = (right - Vector3.Dot(right, up) * up).normalized;
            // A normalized vector has length 1, or 0 when its input was zero. This catches hands
            // at the same point, or hands lying along the up direction.
            if (up.sqrMagnitude < 0.5f || right.sqrMagnitude < 0.5f) return "has a weird rest pose";
            Frame = Quaternion.LookRotation(Vector3.Cross(right, up), up);
            return null;
        }

        /// <summary>The bound bones from a given bone up to, but not including, a stop bone or the rig root.</summary>
        public List<Transform> Chain(Transform? from, Transform? stop)
        {
            // Ordered from the starting bone towards the stop, for example hand, forearm, upper
            // arm, shoulder. If stop is not an ancestor, the walk runs up to Root.
            var list = new List<Transform>();
            for (var t = from; t != null && t != stop && t != Root; t = t.parent)
                if (Has(t)) list.Add(t);
            return list;
        }

        public string Describe()
        {
            // Unset anchors print as "?".
            string N(Transform? t) => t != null ? t.name : "?";
            return $"hands {N(LHand)}/{N(RHand)}, feet {N(LFoot)}/{N(RFoot)}, head {N(Head)}, hips {N(Hips)}, chest {N(Chest)} ({Binds.Count} bones)";
        }
    }

    /// <summary>
    /// Decides where each old bone lands on the new rig and creates the helper, jiggle and anchor
    /// objects needed for that. Everything it creates goes into the Revived record passed in.
    /// </summary>
    private class Retarget
    {
        private readonly Transform _oldRoot;
        private readonly Transform _freshHips;
        private readonly Transform _freshRoot;
        /// <summary>
        /// Filled on the first AddColliders call and reused for every later jiggle bone.
        /// </summary>
        private Il2CppArrayBase<Collider>? _fordColliders;
        private readonly Revived _rev;
        /// <summary>
        /// Filled by Transplant or MapByStructure before any Target call. FindJiggle and
        /// HasMappedAncestor read it.
        /// </summary>
        public readonly Dictionary<int, MapEntry> Map = new();        // old bone -> remapped Ford bone
        /// <summary>
        /// The resolved target of every old bone already handled. Repeated calls return the same
        /// transform instead of making new helpers.
        /// </summary>
        private readonly Dictionary<int, Transform> _targets = new();
        /// <summary>
        /// Colliders built so far for jiggle bones. Each new one ignores all earlier ones.
        /// </summary>
        private readonly List<Collider> _jiggleColliders = new();
        /// <summary>
        /// Filled by FindJiggle. Target builds a jiggle object for these bones instead of a plain
        /// helper.
        /// </summary>
        private readonly Dictionary<int, Joint> _jiggle = new();      // jiggle bone -> its joint
        /// <summary>
        /// One kinematic anchor per old connected body, shared by every jiggle joint that links to
        /// it.
        /// </summary>
        private readonly Dictionary<int, Rigidbody> _anchors = new();
        /// <summary>
        /// Cached on the first TopMapped call.
        /// </summary>
        private Transform? _top;
        /// <summary>
        /// HelperCount counts helper and jiggle objects; JiggleBuilt counts jiggle bodies whose
        /// joint was built without error. Both are only logged.
        /// </summary>
        public int HelperCount;
        public int JiggleBuilt;

        public Retarget(Transform oldRoot, Transform freshRoot, Transform freshHips, Revived rev)
        {
            _oldRoot = oldRoot;
            _freshRoot = freshRoot;
            _freshHips = freshHips;
            _rev = rev;
        }

        // ------------------------------------------------------------ the map
        // The old NPC's skin rides Ford's live bones, so every pose and
        // animation Ford has carries it along. Bones are aligned by where each
        // chain runs in its own rig rather than by bone names.

        /// <summary>Walks two rigs and pairs the bones that serve the same place. Returns how many were paired.</summary>
        public int MapByStructure(Skeleton o, Skeleton f)
        {
            // Arms first, then legs, head and spine. A bone claimed by an earlier chain keeps that
            // mapping. The chest is not part of the arm or head chains (it is their stop bone) and
            // is mapped by the spine chain.
            int n = 0;
            n += MapChain(o, f, o.Chain(o.LHand, o.Chest), f.Chain(f.LHand, f.Chest));
            n += MapChain(o, f, o.Chain(o.RHand, o.Chest), f.Chain(f.RHand, f.Chest));
            n += MapChain(o, f, o.Chain(o.LFoot, o.Hips), f.Chain(f.LFoot, f.Hips));
            n += MapChain(o, f, o.Chain(o.RFoot, o.Hips), f.Chain(f.RFoot, f.Hips));
            n += MapChain(o, f, o.Chain(o.Head, o.Chest), f.Chain(f.Head, f.Chest));
            var oc = o.Chain(o.Chest, o.Hips);
            // The hips bone is the stop of the spine chain, so it is added by hand when it has a
            // bind pose.
            if (o.Has(o.Hips)) oc.Add(o.Hips!);
            var fc = f.Chain(f.Chest, f.Hips);
            if (f.Has(f.Hips)) fc.Add(f.Hips!);
            n += MapChain(o, f, oc, fc);
            return n;
        }

        /// <summary>One chain of bones (a wrist up to the chest, say) matched end to end by position along it.</summary>
        private int MapChain(Skeleton o, Skeleton f, List<Transform> oc, List<Transform> fc)
        {
            // A chain with no bound bones on either side maps nothing.
            if (oc.Count == 0 || fc.Count == 0) return 0;

            // The chains may have different bone counts, so every old bone is
            // assigned a Ford bone at the same fraction along the chain.
            var pick = new int[oc.Count];
            // Example: 5 old bones onto 3 new ones give picks 0, 0, 1, 2, 2. RoundToInt sends 0.5
            // to 0 and 1.5 to 2 (ties go to the even number).
            for (int i = 0; i < oc.Count; i++)
                pick[i] = oc.Count == 1 ? 0 : Mathf.RoundToInt((float)i * (fc.Count - 1) / (oc.Count - 1));

            // How each segment's rest direction differs between the two rigs,
            // measured in each rig's standing frame.
            var turn = new Quaternion[oc.Count];
            // The segment at i runs from bone i to bone i-1, the next bone towards the chain's
            // start. It is compared in each rig's standing frame, so a rig facing another way
            // doesn't add a false turn.
            for (int i = 0; i < oc.Count; i++)
            {
                turn[i] = Quaternion.identity;
                if (i == 0) continue;
                var p = oc[i - 1];
                var c = oc[i];
                var fp = fc[pick[i - 1]];
                var fcb = fc[pick[i]];
                // When two old bones land on the same new bone, there is no new segment to
                // compare, so the turn carries over from the previous bone.
                if (fp == fcb) { turn[i] = turn[i - 1]; continue; }
                var a = Quaternion.Inverse(o.Frame) * (o.Bind(p).Pos - o.Bind(c).Pos);
                var b = Quaternion.Inverse(f.Frame) * (f.Bind(fp).Pos - f.Bind(fcb).Pos);
                // Zero-length segments keep the identity turn.
                if (a.sqrMagnitude > 1e-10f && b.sqrMagnitude > 1e-10f) turn[i] = Quaternion.FromToRotation(a, b);
            }
            // The first bone takes the turn of its neighbour.
            if (oc.Count > 1) turn[0] = turn[1];

            int mapped = 0;
            for (int i = 0; i < oc.Count; i++)
            {
                // Bones claimed by an earlier chain are skipped, so each old bone is mapped once.
                int id = oc[i].GetInstanceID();
                if (Map.ContainsKey(id)) continue;          // already mapped by an earlier chain
                var fb = fc[pick[i]];
                // Walk the old bone round by how far its segment has turned, then
                // back into Ford's space relative to the Ford bone's bind.
                var q = Quaternion.Inverse(f.Bind(fb).Rot) * f.Frame * turn[i] * Quaternion.Inverse(o.Frame) * o.Bind(oc[i]).Rot;
                // Read right to left, q takes the old bone's rest rotation into the old standing
                // frame, applies the segment turn, moves it into the new rig's space, and then
                // makes it relative to the target bone's rest rotation. Target uses q as the
                // helper's local rotation.
                Map[id] = new MapEntry { Ford = fb, Q = q, Identity = false };
                mapped++;
            }
            return mapped;
        }

        // ------------------------------------------------------------- jiggle
        // Hair, clothes and gear keep their own spring: each is rebuilt on its
        // Ford parent with its original joint, limits scaled by the jiggle
        // amount. A jiggle bone has a joint and a rigidbody, sits under a
        // mapped bone, has no mapped bone below it and carries some, but not
        // too many, of the mesh bones.
        public int FindJiggle(Dictionary<int, Transform> meshBones)
        {
            // Only joints with a connected body can be rebuilt, since the copy needs something to
            // hang from.
            foreach (var j in _oldRoot.GetComponentsInChildren<Joint>(true))
            {
                if (j == null || j.connectedBody == null) continue;
                var t = j.transform;
                int id = t.GetInstanceID();
                if (Map.ContainsKey(id) || _jiggle.ContainsKey(id)) continue;
                // The joint must sit on a transform that also has its own rigidbody.
                if (t.GetComponent<Rigidbody>() == null) continue;
                // Only parts hanging below the mapped body are considered, so a loose prop with a
                // joint is left alone.
                if (t.parent == null || !HasMappedAncestor(t.parent)) continue;
                bool blocked = false;
                int meshCount = 0;
                // Scans the whole subtree. A mapped bone anywhere below blocks the candidate,
                // because turning it into physics would drag mapped body parts with it.
                foreach (var c in t.GetComponentsInChildren<Transform>(true))
                {
                    int cid = c.GetInstanceID();
                    if (c != t && Map.ContainsKey(cid)) { blocked = true; break; }
                    if (meshBones.ContainsKey(cid)) meshCount++;
                }
                // Skip bones that carry no mesh bones or too many of them.
                if (blocked || meshCount == 0 || meshCount > meshBones.Count * 0.3f) continue;
                // The return counts every jiggle bone found so far.
                _jiggle[id] = j;
            }
            return _jiggle.Count;
        }

        /// <summary>The body a jiggle joint connects to on the new rig.</summary>
        private Rigidbody AnchorFor(Transform oldBody)
        {
            // Keyed by the old connected body, so several joints on the same parent share one
            // anchor.
            int key = oldBody.GetInstanceID();
            // A link to another jiggle bone uses that bone's rebuilt body.
            if (_jiggle.ContainsKey(key))
            {
                // Target builds the linked jiggle bone if it doesn't exist yet. If that build
                // failed and left no rigidbody, an anchor is made instead.
                var onMapped = Target(oldBody).GetComponent<Rigidbody>();
                if (onMapped != null) return onMapped;
            }
            if (_anchors.TryGetValue(key, out var existing) && existing != null) return existing;
            // The anchor follows whatever transform the old connected body maps to: a replacement
            // bone, a helper, or the hips.
            var follow = Target(oldBody);
            var go = new GameObject("NR_anchor_" + oldBody.name);
            _rev.Added.Add(go);
            go.transform.position = follow.position;
            go.transform.rotation = follow.rotation;
            // The anchor starts at the followed bone's world pose and scale.
            go.transform.localScale = follow.lossyScale;
            // Otherwise a kinematic body that follows the new-rig bone.
            var rb = go.AddComponent<Rigidbody>();
            // The anchor object is not parented to anything and does not fall; it only moves
            // because OnFixedUpdate drives it.
            rb.isKinematic = true;
            rb.useGravity = false;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            // Adding the anchor to both parallel lists at the same index hands it to
            // OnFixedUpdate. Being in Added means Restore destroys it.
            _rev.AnchorBodies.Add(rb);
            _rev.AnchorFollow.Add(follow);
            _anchors[key] = rb;
            return rb;
        }

        /// <summary>Recreates one jiggle bone above its Ford parent with its own rigidbody and joint.</summary>
        private Transform BuildJiggle(Transform old, Joint oj)
        {
            // Resolving the parent first means a chain of jiggle bones is built from the top down.
            var parent = Target(old.parent);
            // The object is left unparented and only positioned from its parent, so its own
            // rigidbody moves it freely under physics.
            var go = new GameObject("NR_jiggle_" + old.name);
            _rev.Added.Add(go);
            HelperCount++;
            var t = go.transform;
            // The old local offset is applied to the parent target's current world pose.
            t.position = parent.TransformPoint(old.localPosition);
            t.rotation = parent.rotation * old.localRotation;
            t.localScale = Vector3.Scale(parent.lossyScale, old.localScale);
            // Registered before the joint is built, so any recursive Target or AnchorFor call that
            // reaches this bone reuses it instead of building it twice.
            _targets[old.GetInstanceID()] = t;

            try
            {
                // Example: amount 0.4 gives hold 0.6. Drag rises by 4.8 and angular drag by 9, and
                // the angular speed is capped at the lower of the old cap and 15.
                float amount = Mathf.Clamp(Core._jiggleAmount!.Value, 0.1f, 1f);
                float hold = 1f - amount;
                var orb = old.GetComponent<Rigidbody>();
                // Same weight as the old bone, damped more the lower the jiggle amount.
                var rb = go.AddComponent<Rigidbody>();
                rb.mass = orb.mass;
                rb.drag = orb.drag + hold * 8f;
                rb.angularDrag = orb.angularDrag + hold * 15f;
                rb.useGravity = orb.useGravity;
                rb.maxAngularVelocity = Mathf.Min(orb.maxAngularVelocity, 7f + 20f * amount);
                // A low depenetration speed and more solver iterations keep a light body from
                // being flung out when it spawns overlapping other colliders.
                rb.maxDepenetrationVelocity = 2f;
                rb.solverIterations = 12;
                rb.solverVelocityIterations = 4;
                rb.interpolation = RigidbodyInterpolation.Interpolate;
                rb.isKinematic = false;

                // The old joint's connected body decides what the new joint hangs from.
                var anchor = AnchorFor(oj.connectedBody.transform);
                CopyJoint(oj, go, anchor, amount, orb.mass);
                // Colliders are optional, so a jiggle part can be made untouchable.
                if (Core._jiggleTouch!.Value) AddColliders(old, t);
                JiggleBuilt++;
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[Outdated NPC Fixer] jiggle bone " + old.name + " failed: " + ex.Message);
                t.SetParent(parent, true);
                var rb = go.GetComponent<Rigidbody>();
                if (rb != null) Object.Destroy(rb);
            }
            return t;
        }

        /// <summary>
        /// Example: a 40-degree limit with amount 0.4 becomes 16 degrees.
        /// </summary>
        private static SoftJointLimit Shrink(SoftJointLimit l, float a) { l.limit *= a; return l; }

        private static JointDrive Calm(JointDrive d, float amount, float mass)
        {
            // Example: spring 100, amount 0.4, mass 0.5 gives 100 / 0.4 + 0.6 × 60 × 0.5 = 268,
            // and the damper rises by 1.8. A maximum force of zero or less is lifted to the
            // largest float.
            float hold = 1f - amount;
            d.positionSpring = d.positionSpring / amount + hold * 60f * mass;
            d.positionDamper += hold * 6f * mass;
            if (d.maximumForce <= 0f) d.maximumForce = float.MaxValue;
            return d;
        }

        /// <summary>Copies a Configurable/Character/Spring/Hinge joint onto a new object; other types fall back to a FixedJoint.</summary>
        private static void CopyJoint(Joint src, GameObject dst, Rigidbody connected, float amount = 1f, float mass = 1f)
        {
            // The joint types are tried in order, and later casts are skipped once one succeeds,
            // so exactly one branch builds the joint.
            Joint created;
            var cj = src.TryCast<ConfigurableJoint>();
            var ch = cj == null ? src.TryCast<CharacterJoint>() : null;
            var sp = cj == null && ch == null ? src.TryCast<SpringJoint>() : null;
            var hg = cj == null && ch == null && sp == null ? src.TryCast<HingeJoint>() : null;

            if (cj != null)
            {
                var j = dst.AddComponent<ConfigurableJoint>();
                j.connectedBody = connected;
                j.axis = cj.axis;
                j.secondaryAxis = cj.secondaryAxis;
                j.xMotion = cj.xMotion; j.yMotion = cj.yMotion; j.zMotion = cj.zMotion;
                j.angularXMotion = cj.angularXMotion; j.angularYMotion = cj.angularYMotion; j.angularZMotion = cj.angularZMotion;
                j.linearLimit = cj.linearLimit; j.linearLimitSpring = cj.linearLimitSpring;
                j.lowAngularXLimit = cj.lowAngularXLimit; j.highAngularXLimit = cj.highAngularXLimit; j.angularXLimitSpring = cj.angularXLimitSpring;
                j.angularYLimit = cj.angularYLimit; j.angularZLimit = cj.angularZLimit; j.angularYZLimitSpring = cj.angularYZLimitSpring;
                j.targetPosition = cj.targetPosition; j.targetVelocity = cj.targetVelocity;
                j.xDrive = cj.xDrive; j.yDrive = cj.yDrive; j.zDrive = cj.zDrive;
                j.targetRotation = cj.targetRotation; j.targetAngularVelocity = cj.targetAngularVelocity;
                j.rotationDriveMode = cj.rotationDriveMode; j.angularXDrive = cj.angularXDrive; j.angularYZDrive = cj.angularYZDrive; j.slerpDrive = cj.slerpDrive;
                j.projectionMode = cj.projectionMode; j.projectionDistance = cj.projectionDistance; j.projectionAngle = cj.projectionAngle;
                j.configuredInWorldSpace = cj.configuredInWorldSpace; j.swapBodies = cj.swapBodies;
                // At amount 1 (within 0.001) limits and drives are copied unchanged.
                if (amount < 0.999f)
                {
                    j.lowAngularXLimit = Shrink(j.lowAngularXLimit, amount); j.highAngularXLimit = Shrink(j.highAngularXLimit, amount);
                    j.angularYLimit = Shrink(j.angularYLimit, amount); j.angularZLimit = Shrink(j.angularZLimit, amount);
                    j.linearLimit = Shrink(j.linearLimit, amount);
                    // Only the drives that the rotation mode uses are calmed.
                    if (j.rotationDriveMode == RotationDriveMode.Slerp) j.slerpDrive = Calm(j.slerpDrive, amount, mass);
                    else { j.angularXDrive = Calm(j.angularXDrive, amount, mass); j.angularYZDrive = Calm(j.angularYZDrive, amount, mass); }
                    j.xDrive = Calm(j.xDrive, amount, mass); j.yDrive = Calm(j.yDrive, amount, mass); j.zDrive = Calm(j.zDrive, amount, mass);
                }
                created = j;
            }
            else if (ch != null)
            {
                var j = dst.AddComponent<CharacterJoint>();
                j.connectedBody = connected;
                j.axis = ch.axis;
                j.swingAxis = ch.swingAxis;
                j.twistLimitSpring = ch.twistLimitSpring;
                j.lowTwistLimit = ch.lowTwistLimit; j.highTwistLimit = ch.highTwistLimit;
                j.swingLimitSpring = ch.swingLimitSpring;
                j.swing1Limit = ch.swing1Limit; j.swing2Limit = ch.swing2Limit;
                j.enableProjection = ch.enableProjection; j.projectionDistance = ch.projectionDistance; j.projectionAngle = ch.projectionAngle;
                if (amount < 0.999f)
                {
                    j.lowTwistLimit = Shrink(j.lowTwistLimit, amount); j.highTwistLimit = Shrink(j.highTwistLimit, amount);
                    j.swing1Limit = Shrink(j.swing1Limit, amount); j.swing2Limit = Shrink(j.swing2Limit, amount);
                }
                created = j;
            }
            else if (sp != null)
            {
                var j = dst.AddComponent<SpringJoint>();
                j.connectedBody = connected;
                j.spring = sp.spring; j.damper = sp.damper; j.minDistance = sp.minDistance;
                // The maximum stretch shrinks with the amount.
                j.maxDistance = sp.maxDistance * amount;
                j.tolerance = sp.tolerance;
                // Shorter travel: raise the stiffness/damping so the bone settles sooner.
                j.spring = sp.spring / amount + (1f - amount) * 60f * mass;
                j.damper = sp.damper + (1f - amount) * 6f * mass;
                created = j;
            }
            else if (hg != null)
            {
                var j = dst.AddComponent<HingeJoint>();
                j.connectedBody = connected;
                j.axis = hg.axis;
                j.useSpring = hg.useSpring; j.spring = hg.spring;
                j.useLimits = hg.useLimits;
                // Hinge limits are scaled for every amount below 1; at 1 they stay the same.
                var l = hg.limits; l.min *= amount; l.max *= amount; j.limits = l;
                j.useMotor = hg.useMotor; j.motor = hg.motor;
                created = j;
            }
            else
            {
                // Joint types not listed above become a FixedJoint, which holds the part rigidly
                // to its anchor.
                created = dst.AddComponent<FixedJoint>();
                created.connectedBody = connected;
            }

            // Anchors are copied as they are, and auto-configuration is off, so the connected
            // anchor keeps the old value instead of being recalculated from where the new bodies
            // happen to be.
            created.autoConfigureConnectedAnchor = false;
            created.anchor = src.anchor;
            created.connectedAnchor = src.connectedAnchor;
            // No collision between the two joined bodies.
            created.enableCollision = false;
            created.enablePreprocessing = src.enablePreprocessing;
            // Break limits and mass scales are copied for every joint type, the fixed fallback
            // included.
            created.breakForce = src.breakForce;
            created.breakTorque = src.breakTorque;
            created.massScale = src.massScale;
            created.connectedMassScale = src.connectedMassScale;
        }

        /// <summary>Copies the old bone's own colliders onto the jiggle bone, or adds a small sphere; they ignore Ford's colliders and each other.</summary>
        private void AddColliders(Transform old, Transform nt)
        {
            // Every collider of the replacement, inactive ones included, is gathered once. These
            // are the bodies that jiggle colliders must not push against.
            _fordColliders ??= _freshRoot.GetComponentsInChildren<Collider>(true);
            var made = new List<Collider>();
            // Triggers are skipped. A collider is kept only when the nearest rigidbody at or above
            // it is this bone, so colliders belonging to deeper jiggle bodies are left to their
            // own bone.
            foreach (var src in old.GetComponentsInChildren<Collider>(true))
            {
                if (src == null || src.isTrigger) continue;
                var t = src.transform;
                while (t != null && t != old && t.GetComponent<Rigidbody>() == null) t = t.parent;
                if (t != old) continue;
                // A collider on the bone itself goes onto the jiggle object. One on a child goes
                // onto that child's target.
                var target = src.transform == old ? nt : Target(src.transform);
                var col = CloneCollider(src, target.gameObject);
                if (col == null) continue;
                // The collider's layer is copied too, so it keeps the same collision rules it had
                // on the old body.
                target.gameObject.layer = src.gameObject.layer;
                made.Add(col);
            }
            if (made.Count == 0)
            {
                // Without usable colliders a sphere is added. Its radius is 40% of the distance to
                // the first child, clamped to 0.01..0.08 m. Example: a child 0.1 m away gives 0.04
                // m, or 0.02 locally at scale 2.
                float seg = 0.05f;
                if (old.childCount > 0)
                    seg = (old.GetChild(0).position - old.position).magnitude;
                float radius = Mathf.Clamp(seg * 0.4f, 0.01f, 0.08f);
                var s = nt.lossyScale;
                float largest = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
                var col = nt.gameObject.AddComponent<SphereCollider>();
                col.radius = largest > 0f ? radius / largest : radius;
                // The sphere takes the layer of the replacement's first collider.
                if (_fordColliders.Length > 0 && _fordColliders[0] != null) nt.gameObject.layer = _fordColliders[0].gameObject.layer;
                made.Add(col);
            }
            // Each new collider ignores all replacement colliders and all earlier jiggle
            // colliders, so parts neither push the body nor lock against each other.
            foreach (var col in made)
            {
                foreach (var fc in _fordColliders)
                    if (fc != null) Physics.IgnoreCollision(col, fc, true);
                foreach (var oc in _jiggleColliders)
                    if (oc != null) Physics.IgnoreCollision(col, oc, true);
                _jiggleColliders.Add(col);
            }
        }

        private static Collider? CloneCollider(Collider c, GameObject go)
        {
            Collider? made = null;
            // Sphere, capsule, box and mesh colliders are cloned with their shape settings. Other
            // types return null and are skipped by the caller.
            var sphere = c.TryCast<SphereCollider>();
            if (sphere != null)
            {
                var n = go.AddComponent<SphereCollider>();
                n.center = sphere.center; n.radius = sphere.radius;
                made = n;
            }
            else
            {
                var cap = c.TryCast<CapsuleCollider>();
                if (cap != null)
                {
                    var n = go.AddComponent<CapsuleCollider>();
                    n.center = cap.center; n.radius = cap.radius; n.height = cap.height; n.direction = cap.direction;
                    made = n;
                }
                else
                {
                    var box = c.TryCast<BoxCollider>();
                    if (box != null)
                    {
                        var n = go.AddComponent<BoxCollider>();
                        n.center = box.center; n.size = box.size;
                        made = n;
                    }
                    else
                    {
                        var mesh = c.TryCast<MeshCollider>();
                        if (mesh != null && mesh.sharedMesh != null)
                        {
                            var n = go.AddComponent<MeshCollider>();
                            // Made convex, because Unity does not allow a non-convex mesh collider
                            // on a non-kinematic rigidbody.
                            n.sharedMesh = mesh.sharedMesh; n.convex = true;
                            made = n;
                        }
                    }
                }
            }
            // The physics material is shared with the old collider.
            if (made != null) made.sharedMaterial = c.sharedMaterial;
            return made;
        }

        // ------------------------------------------------------------ plumbing
        private bool HasMappedAncestor(Transform? t)
        {
            // Checks the given transform itself as well, and stops before the old root.
            for (var p = t; p != null && p != _oldRoot; p = p.parent)
                if (Map.ContainsKey(p.GetInstanceID())) return true;
            return false;
        }

        private Transform NewHelper(Transform parent, string name)
        {
            // The helper sits at its parent's origin with identity local pose until the caller
            // sets it. Restore destroys it through Added.
            var go = new GameObject("NR_" + name);
            go.transform.SetParent(parent, false);
            _rev.Added.Add(go);
            HelperCount++;
            return go.transform;
        }

        /// <summary>
        /// Component-wise division, where a zero divisor gives 1. Example: (2,2,2) divided by
        /// (1,0,4) gives (2,1,0.5).
        /// </summary>
        private static Vector3 Div(Vector3 a, Vector3 b) =>
            new(b.x != 0 ? a.x / b.x : 1f, b.y != 0 ? a.y / b.y : 1f, b.z != 0 ? a.z / b.z : 1f);

        /// <summary>The new-rig bone a given old bone's skin should weight to. Never null.</summary>
        public Transform Target(Transform? old)
        {
            // Never returns null. A missing bone falls back to the hips.
            if (old == null) return _freshHips;
            int id = old.GetInstanceID();
            if (_targets.TryGetValue(id, out var done)) return done;
            // A jiggle bone is built on first request and cached by BuildJiggle itself.
            if (_jiggle.TryGetValue(id, out var joint)) return BuildJiggle(old, joint);

            Transform t;
            if (Map.TryGetValue(id, out var e))
            {
                // An identity mapping uses the replacement bone directly, so several old bones may
                // share one target.
                if (e.Identity) t = e.Ford!;
                else
                {
                    // Otherwise a helper sits at the replacement bone's origin, turned by Q.
                    var h = NewHelper(e.Ford!, old.name);
                    h.localPosition = Vector3.zero;
                    h.localRotation = e.Q;
                    // The scale keeps the old bone's world scale. Example: old scale 1 on a new
                    // bone with scale 0.01 gives a local scale of 100.
                    h.localScale = Div(old.lossyScale, e.Ford!.lossyScale);
                    t = h;
                }
            }
            else if (old.parent != null && old != _oldRoot && HasMappedAncestor(old.parent))
            {
                // Unmapped bone under a mapped one: keep its local offset
                // on its parent's target.
                var p = Target(old.parent);
                // The helper hangs under its parent's target with the old bone's local offset,
                // rotation and scale.
                var h = NewHelper(p, old.name);
                h.localPosition = old.localPosition;
                h.localRotation = old.localRotation;
                h.localScale = old.localScale;
                t = h;
            }
            else
            {
                // A bone with no mapped ancestor keeps its place relative to
                // the topmost mapped bone.
                var top = TopMapped();
                // With nothing mapped at all, every bone falls back to the hips.
                if (top == null) { _targets[id] = _freshHips; return _freshHips; }
                var p = Target(top);
                var h = NewHelper(p, old.name);
                // The helper keeps its pose relative to the top mapped bone, measured in world
                // space at this moment.
                h.localPosition = top.InverseTransformPoint(old.position);
                h.localRotation = Quaternion.Inverse(top.rotation) * old.rotation;
                h.localScale = Div(old.lossyScale, top.lossyScale);
                t = h;
            }
            // Cached so every later request for this bone returns the same transform.
            _targets[id] = t;
            return t;
        }

        /// <summary>The shallowest mapped bone of the old rig.</summary>
        private Transform? TopMapped()
        {
            // Computed once. On equal depth the first bone in hierarchy order wins.
            if (_top != null) return _top;
            int d = int.MaxValue;
            foreach (var t in _oldRoot.GetComponentsInChildren<Transform>(true))
                if (Map.ContainsKey(t.GetInstanceID()))
                {
                    int n = 0;
                    for (var p = t; p != null && p != _oldRoot; p = p.parent) n++;
                    if (n < d) { d = n; _top = t; }
                }
            return _top;
        }

        /// <summary>Recreates an extra sound player from the broken NPC on the new body.</summary>
        public bool CopyAudioSource(AudioSource src, Transform freshRoot)
        {
            // A source under a mapped bone rides that bone's target. Any other source goes under
            // the new root.
            var parent = src.transform != _oldRoot && HasMappedAncestor(src.transform)
                ? Target(src.transform)
                : freshRoot;
            var go = new GameObject("NR_audio_" + src.name);
            go.transform.SetParent(parent, false);
            _rev.Added.Add(go);
            var a = go.AddComponent<AudioSource>();
            // The clip and mixer group are shared with the old source by reference.
            a.clip = src.clip;
            a.outputAudioMixerGroup = src.outputAudioMixerGroup;
            a.volume = src.volume;
            a.pitch = src.pitch;
            a.loop = src.loop;
            a.spatialBlend = src.spatialBlend;
            a.minDistance = src.minDistance;
            a.maxDistance = src.maxDistance;
            a.rolloffMode = src.rolloffMode;
            a.dopplerLevel = src.dopplerLevel;
            a.spread = src.spread;
            a.priority = src.priority;
            a.playOnAwake = src.playOnAwake;
            // A playOnAwake flag set after the component is added does not start playback, so
            // looping or auto-playing sources are started by hand.
            if (src.loop || src.playOnAwake) a.Play();
            // The result is always true; the caller uses it only for counting.
            return true;
        }

        /// <summary>
        /// A mesh of the broken NPC that is not skinned to bones, recreated
        /// under the new-rig target of its parent.
        /// </summary>
        public void AttachRigidCopy(Transform src, Mesh mesh, Il2CppReferenceArray<Material> mats, bool asSkinned, SkinnedMeshRenderer? blendSource)
        {
            // Meshes whose parent is the old root, or that hang under no mapped bone, are not
            // copied.
            var srcParent = src.parent;
            if (srcParent == null || srcParent == _oldRoot || !HasMappedAncestor(srcParent)) return;
            var parent = Target(srcParent);
            var go = new GameObject(src.name);
            // The old local pose is kept under the parent's new target.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = src.localPosition;
            go.transform.localRotation = src.localRotation;
            go.transform.localScale = src.localScale;
            _rev.Added.Add(go);

            if (asSkinned)
            {
                // Kept as a SkinnedMeshRenderer so blend shapes still work. No bones are assigned,
                // so it follows its transform rigidly.
                var sr = go.AddComponent<SkinnedMeshRenderer>();
                sr.sharedMesh = mesh;
                sr.sharedMaterials = mats;
                sr.updateWhenOffscreen = true;
                // Face morphs are per mesh, not per bone: copy the weights.
                if (blendSource != null) CopyBlendShapes(blendSource, sr);
            }
            else
            {
                // A plain mesh gets a MeshFilter and MeshRenderer with the shared mesh and
                // materials.
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterials = mats;
            }
        }
    }
}
