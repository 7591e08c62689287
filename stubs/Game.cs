// Stand-in for the game's own types (Il2CppSLZ.Marrow...) and its content: the pool, the NPC brain,
// puppet master and behaviours with their settings, the player's rig, and the crate list that holds
// the stock NPC. NpcBody builds the stock NPC, and the outdated NPCs that a host places.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow.AI
{
    /// <summary>
    /// AIBrain is empty in this stub, whereas the game's brain runs the NPC's AI. Here it only
    /// marks an NPC as having a brain, so that code can add it or look for it.
    /// </summary>
    public class AIBrain : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public class Poolee : MonoBehaviour
    {
        /// <summary>Back to its crate's pool: the pool keeps it, inactive, for the next spawn.</summary>
        public void Despawn() => gameObject.SetActive(false);
    }
}

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    /// <summary>
    /// PuppetMaster is empty here as well, whereas the game's puppet master drives the ragdoll
    /// toward its animated pose. Nothing here moves any bone.
    /// </summary>
    public class PuppetMaster : MonoBehaviour { }

    public enum EngagedMode { Chase, Hold, Flank }

    public class SubBehaviourHealth : Il2CppSystem.Object
    {
        public float aggression { get; set; }
        public float bluntMult { get; set; } = 1f;
        public float irritability { get; set; }
        public bool isOrganic { get; set; }
        public float maxAppendageHp { get; set; }
        public float maxHitPoints { get; set; }
        public float maxStunSeconds { get; set; }
        public float minHeadImpact { get; set; }
        public float minLimbImpact { get; set; }
        public float minSpineImpact { get; set; }
        public float pierceMult { get; set; } = 1f;
        public float placability { get; set; }
        public float stabMult { get; set; } = 1f;
        public float stunRecovery { get; set; }
        public float vengefulness { get; set; }
        public float cur_hp { get; set; }
        public float cur_arm_lf { get; set; }
        public float cur_arm_rt { get; set; }
        public float cur_leg_lf { get; set; }
        public float cur_leg_rt { get; set; }
    }

    public class SubBehaviourSfx : Il2CppSystem.Object
    {
        public AudioClip? attack { get; set; }
        public AudioClip? death { get; set; }
        public Il2CppReferenceArray<AudioClip>? pain { get; set; }
        public Il2CppReferenceArray<AudioClip>? idle { get; set; }
        public float volume { get; set; } = 1f;
    }

    public class BehaviourBaseNav : MonoBehaviour
    {
        // Settings live with the object that the pointer names, so every proxy of it sees them.
        private static readonly Dictionary<IntPtr, Dictionary<string, object?>> Settings = new();

        public BehaviourBaseNav() { }
        public BehaviourBaseNav(IntPtr pointer) : base(pointer) { }

        /// <summary>
        /// A setting that was never set reads as the type's default here (0, false or null). In the
        /// game, these Il2Cpp properties read the matching field of the native object instead.
        /// </summary>
        protected T Get<T>([CallerMemberName] string name = "") =>
            Settings.TryGetValue(Pointer, out var s) && s.TryGetValue(name, out var v) ? (T)v! : default!;

        protected void Set<T>(T value, [CallerMemberName] string name = "")
        {
            if (!Settings.TryGetValue(Pointer, out var s)) Settings[Pointer] = s = new();
            s[name] = value;
        }

        public SubBehaviourSfx? sfx { get => Get<SubBehaviourSfx?>(); set => Set(value); }
        public SubBehaviourHealth? health { get => Get<SubBehaviourHealth?>(); set => Set(value); }
        public float accuracy { get => Get<float>(); set => Set(value); }
        public float activeRange { get => Get<float>(); set => Set(value); }
        public float agroedAngSpeed { get => Get<float>(); set => Set(value); }
        public float agroedSpeed { get => Get<float>(); set => Set(value); }
        public float breakAgroHomeDistance { get => Get<float>(); set => Set(value); }
        public float breakAgroTargetDistance { get => Get<float>(); set => Set(value); }
        public int burstSize { get => Get<int>(); set => Set(value); }
        public int clipSize { get => Get<int>(); set => Set(value); }
        public float desiredGunDistance { get => Get<float>(); set => Set(value); }
        public bool enableThrowAttack { get => Get<bool>(); set => Set(value); }
        public bool freezeWhileResting { get => Get<bool>(); set => Set(value); }
        public float gunCooldown { get => Get<float>(); set => Set(value); }
        public float gunRange { get => Get<float>(); set => Set(value); }
        public float investigateRange { get => Get<float>(); set => Set(value); }
        public float reloadTime { get => Get<float>(); set => Set(value); }
        public float restingRange { get => Get<float>(); set => Set(value); }
        public float roamAngSpeed { get => Get<float>(); set => Set(value); }
        public float roamFrequency { get => Get<float>(); set => Set(value); }
        public float roamRange { get => Get<float>(); set => Set(value); }
        public float roamSpeed { get => Get<float>(); set => Set(value); }
        public float roamWaitDuration { get => Get<float>(); set => Set(value); }
        public bool roamWanders { get => Get<bool>(); set => Set(value); }
        public float throwCooldown { get => Get<float>(); set => Set(value); }
        public float throwMaxRange { get => Get<float>(); set => Set(value); }
        public float throwMinRange { get => Get<float>(); set => Set(value); }
        public float throwVelocity { get => Get<float>(); set => Set(value); }
        public bool throwAttackUsesGravity { get => Get<bool>(); set => Set(value); }
        public bool isSoundAggroWhenInSecondaryZone { get => Get<bool>(); set => Set(value); }
        public Color baseColor { get => Get<Color>(); set => Set(value); }
        public Color agroColor { get => Get<Color>(); set => Set(value); }
        public Color emissColor { get => Get<Color>(); set => Set(value); }
    }

    public class BehaviourPowerLegs : BehaviourBaseNav
    {
        public BehaviourPowerLegs() { }
        public BehaviourPowerLegs(IntPtr pointer) : base(pointer) { }

        public float breakEngagedHomeDistance { get => Get<float>(); set => Set(value); }
        public float breakEngagedTargetDistance { get => Get<float>(); set => Set(value); }
        public float combatProficiency { get => Get<float>(); set => Set(value); }
        public bool crumbleDeath { get => Get<bool>(); set => Set(value); }
        public float desiredDistance { get => Get<float>(); set => Set(value); }
        public float desiredMeleeDistance { get => Get<float>(); set => Set(value); }
        public float engagedSpeed { get => Get<float>(); set => Set(value); }
        public bool followPlayer { get => Get<bool>(); set => Set(value); }
        public bool getUpWhileResting { get => Get<bool>(); set => Set(value); }
        public float jumpCooldown { get => Get<float>(); set => Set(value); }
        public float meleeCooldown { get => Get<float>(); set => Set(value); }
        public float meleeRange { get => Get<float>(); set => Set(value); }
        public bool mirrorSkill { get => Get<bool>(); set => Set(value); }
        public float restingActivateRange { get => Get<float>(); set => Set(value); }
        public float throwGap { get => Get<float>(); set => Set(value); }
        public float throwSpeed { get => Get<float>(); set => Set(value); }
        public EngagedMode engagedMode { get => Get<EngagedMode>(); set => Set(value); }
    }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    /// <summary>The game's crates by barcode. Spawned objects stay in their crate's pool.</summary>
    public static class CrateList
    {
        private static readonly Dictionary<string, Func<GameObject>> Crates = new()
        {
            // The stock NPC.
            ["c1534c5a-3fd8-4d50-9eaf-0695466f7264"] = () => NpcBody.Build("Ford", NpcBody.StockBones, false),
        };

        private static readonly Dictionary<string, List<GameObject>> Pools = new();

        /// <summary>An inactive pooled object of the crate, else a new one; null for an unknown barcode.</summary>
        public static GameObject? Take(string barcode)
        {
            if (!Crates.TryGetValue(barcode, out var build)) return null;
            if (!Pools.TryGetValue(barcode, out var pool)) Pools[barcode] = pool = new();
            pool.RemoveAll(go => go == null);
            foreach (var go in pool)
                if (!go.activeSelf) return go;
            var made = build();
            made.SetActive(false);
            pool.Add(made);
            return made;
        }
    }

    /// <summary>Builds a ragdoll humanoid: one skeleton, named from a table of bone names.</summary>
    public static class NpcBody
    {
        /// <summary>The stock NPC's bone names, in the skeleton's order.</summary>
        public static readonly string[] StockBones =
        {
            "Hips", "Spine", "Chest", "Neck", "Head",
            "LeftShoulder", "LeftUpperArm", "LeftForearm", "LeftHand",
            "RightShoulder", "RightUpperArm", "RightForearm", "RightHand",
            "LeftThigh", "LeftShin", "LeftFoot", "RightThigh", "RightShin", "RightFoot",
        };

        /// <summary>The same skeleton as an older model names it.</summary>
        public static readonly string[] OldBones =
        {
            "pelvis", "spine_01", "spine_02", "neck_01", "head",
            "clavicle_l", "upperarm_l", "lowerarm_l", "hand_l",
            "clavicle_r", "upperarm_r", "lowerarm_r", "hand_r",
            "thigh_l", "calf_l", "foot_l", "thigh_r", "calf_r", "foot_r",
        };

        private static readonly int[] Parents = { -1, 0, 1, 2, 3, 2, 5, 6, 7, 2, 9, 10, 11, 0, 13, 14, 0, 16, 17 };

        // Rest offsets from each parent, facing +Z with the right hand at +X.
        private static readonly Vector3[] Offsets =
        {
            new(0, 1f, 0), new(0, 0.1f, 0), new(0, 0.2f, 0), new(0, 0.25f, 0), new(0, 0.1f, 0),
            new(-0.05f, 0.2f, 0), new(-0.12f, 0, 0), new(-0.28f, 0, 0), new(-0.25f, 0, 0),
            new(0.05f, 0.2f, 0), new(0.12f, 0, 0), new(0.28f, 0, 0), new(0.25f, 0, 0),
            new(-0.1f, -0.05f, 0), new(0, -0.45f, 0), new(0, -0.45f, 0),
            new(0.1f, -0.05f, 0), new(0, -0.45f, 0), new(0, -0.45f, 0),
        };

        // Ragdoll bones (hips, chest, head, upper arms, forearms, thighs, shins) and their masses.
        private static readonly int[] Ragdoll = { 0, 2, 4, 6, 7, 10, 11, 13, 14, 16, 17 };
        private static readonly float[] Masses = { 10f, 8f, 4f, 2f, 1.5f, 2f, 1.5f, 6f, 3f, 6f, 3f };

        /// <summary>
        /// A working NPC (brain, puppet master, ConfigurableJoints), or with outdated the parts an
        /// outdated NPC has: a leftover behaviour without brain or puppet master, two missing
        /// scripts, CharacterJoints, a jiggle bone, a looping sound player, a rigid part and blend shapes.
        /// </summary>
        public static GameObject Build(string name, string[] boneNames, bool outdated)
        {
            var root = new GameObject(name);
            var bones = new List<Transform>();
            for (int i = 0; i < Parents.Length; i++)
            {
                var t = new GameObject(boneNames[i]).transform;
                t.SetParent(Parents[i] < 0 ? root.transform : bones[Parents[i]], false);
                t.localPosition = Offsets[i];
                bones.Add(t);
            }

            var bodies = new Dictionary<int, Rigidbody>();
            for (int i = 0; i < Ragdoll.Length; i++)
            {
                var bone = bones[Ragdoll[i]];
                var rb = bone.gameObject.AddComponent<Rigidbody>();
                rb.mass = Masses[i] * (outdated ? 1.5f : 1f);
                bodies[Ragdoll[i]] = rb;
                bone.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.12f, 0.12f, 0.12f);
                if (i == 0) continue;
                int p = Parents[Ragdoll[i]];
                while (!bodies.ContainsKey(p)) p = Parents[p];
                Joint joint = outdated ? bone.gameObject.AddComponent<CharacterJoint>() : bone.gameObject.AddComponent<ConfigurableJoint>();
                joint.connectedBody = bodies[p];
            }

            var head = bones[4];
            if (outdated)
            {
                var tail = new GameObject("ponytail").transform;
                tail.SetParent(head, false);
                tail.localPosition = new Vector3(0, 0.05f, -0.1f);
                var rb = tail.gameObject.AddComponent<Rigidbody>();
                rb.mass = 0.3f;
                var joint = tail.gameObject.AddComponent<ConfigurableJoint>();
                joint.connectedBody = bodies[4];
                joint.lowAngularXLimit = new SoftJointLimit { limit = -40f };
                joint.highAngularXLimit = new SoftJointLimit { limit = 40f };
                joint.angularYLimit = new SoftJointLimit { limit = 30f };
                joint.angularZLimit = new SoftJointLimit { limit = 30f };
                joint.angularXDrive = new JointDrive { positionSpring = 50f, positionDamper = 2f };
                tail.gameObject.AddComponent<SphereCollider>().radius = 0.05f;
                bones.Add(tail);

                var voice = new GameObject("voice");
                voice.transform.SetParent(head, false);
                var source = voice.AddComponent<AudioSource>();
                source.clip = AudioClip.Create(name + "_hum", 44100, 1, 44100, false);
                source.loop = true;
                source.playOnAwake = false;

                var hat = new GameObject("hat");
                hat.transform.SetParent(head, false);
                hat.transform.localPosition = new Vector3(0, 0.15f, 0);
                hat.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name + "_hat" };
                hat.AddComponent<MeshRenderer>().sharedMaterials = new Il2CppReferenceArray<Material>(new[] { new Material { name = name + "_hat" } });

                // Scripts whose code is gone show up as plain MonoBehaviours.
                root.AddComponent<MonoBehaviour>();
                root.AddComponent<MonoBehaviour>();
            }
            else
            {
                root.AddComponent<AIBrain>();
                root.AddComponent<PuppetMaster>();
            }
            AddBehaviour(root, name, outdated);

            var body = new GameObject(name + "_body");
            body.transform.SetParent(root.transform, false);
            var skin = body.AddComponent<SkinnedMeshRenderer>();
            var binds = new Il2CppStructArray<Matrix4x4>(bones.Count);
            for (int i = 0; i < bones.Count; i++)
                binds[i] = bones[i].worldToLocalMatrix * body.transform.localToWorldMatrix;
            skin.sharedMesh = new Mesh { name = name + "_mesh", bindposes = binds, blendShapeCount = outdated ? 2 : 0 };
            skin.sharedMaterials = new Il2CppReferenceArray<Material>(new[] { new Material { name = name + "_skin" } });
            skin.bones = new Il2CppReferenceArray<Transform>(bones.ToArray());
            skin.rootBone = bones[0];
            if (outdated)
            {
                skin.SetBlendShapeWeight(0, 35f);
                skin.SetBlendShapeWeight(1, 80f);
            }

            root.AddComponent<Poolee>();
            return root;
        }

        private static Il2CppReferenceArray<AudioClip> Clips(params string[] names)
        {
            var clips = new AudioClip[names.Length];
            for (int i = 0; i < names.Length; i++) clips[i] = AudioClip.Create(names[i], 44100, 1, 44100, false);
            return new Il2CppReferenceArray<AudioClip>(clips);
        }

        /// <summary>The behaviour with its sounds, health and settings; an outdated NPC has its own values.</summary>
        private static void AddBehaviour(GameObject root, string name, bool outdated)
        {
            var legs = root.AddComponent<BehaviourPowerLegs>();
            legs.sfx = outdated
                ? new SubBehaviourSfx { attack = Clips(name + "_attack")[0], pain = Clips(name + "_pain1", name + "_pain2"), volume = 0.8f }
                : new SubBehaviourSfx { attack = Clips(name + "_attack")[0], death = Clips(name + "_death")[0], pain = Clips(name + "_pain"), idle = Clips(name + "_idle") };
            legs.health = new SubBehaviourHealth
            {
                maxHitPoints = outdated ? 250f : 100f,
                maxAppendageHp = outdated ? 80f : 50f,
                aggression = outdated ? 0.9f : 0.5f,
                isOrganic = !outdated,
                cur_hp = outdated ? 30f : 100f,
                cur_arm_lf = outdated ? 10f : 50f,
                cur_arm_rt = outdated ? 10f : 50f,
                cur_leg_lf = outdated ? 10f : 50f,
                cur_leg_rt = outdated ? 10f : 50f,
            };
            legs.accuracy = outdated ? 0.9f : 0.5f;
            legs.roamSpeed = outdated ? 2.5f : 1.5f;
            legs.burstSize = outdated ? 5 : 3;
            legs.enableThrowAttack = outdated;
            legs.baseColor = outdated ? new Color(1, 0, 0) : Color.white;
            legs.combatProficiency = outdated ? 0.8f : 0.5f;
            legs.followPlayer = outdated;
            legs.engagedMode = outdated ? EngagedMode.Hold : EngagedMode.Chase;
        }
    }
}
