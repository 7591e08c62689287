// Stand-in for the Unity engine (UnityEngine), as the game's Il2CppInterop proxies show it: a scene
// of game objects with a real hierarchy and transform maths, components that keep their values,
// raycasts against box and sphere colliders, and the clock that the host advances. No physics
// simulation and no rendering. Like the generated proxies, it carries no nullable annotations.
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        /// <summary>The root objects of the one open scene.</summary>
        internal static readonly List<GameObject> SceneRoots = new();

        internal bool Destroyed;

        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => (int)Pointer;

        /// <summary>A destroyed object equals null, as in Unity.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => Pointer.GetHashCode();

        /// <summary>
        /// Destroy takes effect at once in this stub, unlike Unity, which destroys the object at
        /// the end of the current frame. Passing a Transform here only marks it destroyed and
        /// leaves it on its object, whereas Unity refuses to destroy a Transform.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                var parent = go.transform.parent;
                if (parent == null) SceneRoots.Remove(go);
                else parent.Children.Remove(go.transform);
                foreach (var c in go.GetComponentsInChildren<Component>(true))
                    c.Destroyed = c.gameObject.Destroyed = true;
            }
            else if (obj is Component c && !(obj is Transform))
                c.gameObject.Components.Remove(c);
            obj.Destroyed = true;
        }

        /// <summary>The T components of the scene's active objects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Component
        {
            var all = new List<T>();
            foreach (var root in SceneRoots.ToArray())
                all.AddRange(root.GetComponentsInChildren<T>(false));
            return all.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            new Transform().Attach(this);
            SceneRoots.Add(this);
        }

        public Transform transform => (Transform)Components[0];
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// This only stores the flag, unlike Unity, which also runs the OnEnable and OnDisable
        /// callbacks of the object's scripts.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            c.Attach(this);
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (var c in Components)
                if (c is T t) return t;
            return null;
        }

        public Il2CppArrayBase<T> GetComponents<T>() where T : Component
        {
            var list = new List<T>();
            foreach (var c in Components)
                if (c is T t) list.Add(t);
            return new Il2CppReferenceArray<T>(list.ToArray());
        }

        /// <summary>Self first, then each child depth first; inactive objects only when asked.</summary>
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var list = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(this, includeInactive, list);
            return new Il2CppReferenceArray<T>(list.ToArray());
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list) where T : Component
        {
            foreach (var c in go.Components)
                if (c is T t) list.Add(t);
            foreach (var child in go.transform.Children)
                if (includeInactive || child.gameObject.activeSelf) Collect(child.gameObject, includeInactive, list);
        }

        public T GetComponentInChildren<T>(bool includeInactive) where T : Component
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : null;
        }

        /// <summary>
        /// The walk up to the root checks inactive objects too, unlike Unity, whose
        /// GetComponentInParent without arguments skips components on inactive objects.
        /// </summary>
        public T GetComponentInParent<T>() where T : Component
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is { } found) return found;
            return null;
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;

        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject => _gameObject;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        internal void Attach(GameObject go)
        {
            _gameObject = go;
            go.Components.Add(this);
        }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public Il2CppArrayBase<T> GetComponents<T>() where T : Component => gameObject.GetComponents<T>();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive) where T : Component => gameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() where T : Component => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();

        /// <summary>
        /// The parent can change only through SetParent in this stub, whereas Unity's parent
        /// property also has a public setter.
        /// </summary>
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Transform root => parent == null ? this : parent.root;
        public int childCount => Children.Count;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent == null ? local : parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Transform GetChild(int index) => Children[index];

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t.parent)
                if (t == other) return true;
            return false;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            var p = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent == null ? p : parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var p = parent == null ? point : parent.InverseTransformPoint(point);
            var s = localScale;
            var q = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(q.x / s.x, q.y / s.y, q.z / s.z);
        }

        /// <summary>Moves under a new parent; with worldPositionStays the world pose is kept.</summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var pos = position;
            var rot = rotation;
            var scale = lossyScale;
            if (parent == null) SceneRoots.Remove(gameObject);
            else parent.Children.Remove(this);
            parent = newParent;
            if (newParent == null) SceneRoots.Add(gameObject);
            else newParent.Children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            var ps = newParent == null ? Vector3.one : newParent.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }
    }

    // ------------------------------------------------------------------ maths
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);
        public static Vector3 forward => new(0, 0, 1);

        /// <summary>
        /// The indexer is read-only in this stub, and any index other than 0 or 1 gives z. Unity's
        /// indexer can also be written, and it throws IndexOutOfRangeException for an index outside
        /// 0 to 2.
        /// </summary>
        public float this[int index] => index == 0 ? x : index == 1 ? y : z;

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Vector4 operator +(Vector4 a, Vector4 b) => new(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static Vector4 operator *(Vector4 a, float d) => new(a.x * d, a.y * d, a.z * d, a.w * d);
        public static implicit operator Vector3(Vector4 v) => new(v.x, v.y, v.z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new(0, 0, 0, 1);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }

        public static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return new(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        private static Quaternion AxisAngle(Vector3 axis, float radians)
        {
            var a = axis.normalized * MathF.Sin(radians / 2f);
            return new(a.x, a.y, a.z, MathF.Cos(radians / 2f));
        }

        /// <summary>Degrees about z, then x, then y, as Unity applies them.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            const float rad = MathF.PI / 180f;
            return AxisAngle(Vector3.up, y * rad) * AxisAngle(new Vector3(1, 0, 0), x * rad) * AxisAngle(Vector3.forward, z * rad);
        }

        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            var a = from.normalized;
            var b = to.normalized;
            float d = Vector3.Dot(a, b);
            if (d < -0.999999f)
            {
                var axis = Vector3.Cross(new Vector3(1, 0, 0), a);
                if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, a);
                return AxisAngle(axis, MathF.PI);
            }
            var c = Vector3.Cross(a, b);
            var q = new Quaternion(c.x, c.y, c.z, 1f + d);
            float n = MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new(q.x / n, q.y / n, q.z / n, q.w / n);
        }

        /// <summary>The rotation whose +Z is forward and whose +Y leans to up.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            var f = forward.normalized;
            if (f.sqrMagnitude < 0.5f) return identity;
            var r = Vector3.Cross(up, f).normalized;
            if (r.sqrMagnitude < 0.5f) return FromToRotation(Vector3.forward, f);
            var u = Vector3.Cross(f, r);
            // Columns r, u, f of the rotation matrix.
            float trace = r.x + u.y + f.z;
            if (trace > 0f)
            {
                float s = MathF.Sqrt(trace + 1f) * 2f;
                return new((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }
            if (r.x > u.y && r.x > f.z)
            {
                float s = MathF.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                float s = MathF.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            float s2 = MathF.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new((f.x + r.z) / s2, (f.y + u.z) / s2, 0.25f * s2, (r.y - u.x) / s2);
        }
    }

    /// <summary>A 4x4 matrix kept as its four columns.</summary>
    public struct Matrix4x4
    {
        private Vector4 _c0, _c1, _c2, _c3;

        private Matrix4x4(Vector4 c0, Vector4 c1, Vector4 c2, Vector4 c3) { _c0 = c0; _c1 = c1; _c2 = c2; _c3 = c3; }

        public Vector4 GetColumn(int index) => index switch { 0 => _c0, 1 => _c1, 2 => _c2, _ => _c3 };

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector4 Axis(Vector3 v) => new(v.x, v.y, v.z, 0f);
            return new(Axis(q * new Vector3(s.x, 0, 0)), Axis(q * new Vector3(0, s.y, 0)), Axis(q * new Vector3(0, 0, s.z)),
                new Vector4(pos.x, pos.y, pos.z, 1f));
        }

        private Vector4 Mul(Vector4 v) => _c0 * v.x + _c1 * v.y + _c2 * v.z + _c3 * v.w;

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new(a.Mul(b._c0), a.Mul(b._c1), a.Mul(b._c2), a.Mul(b._c3));

        /// <summary>The inverse of an affine matrix (rotation, scale and translation).</summary>
        public Matrix4x4 inverse
        {
            get
            {
                Vector3 a = _c0, b = _c1, c = _c2, t = _c3;
                float det = Vector3.Dot(a, Vector3.Cross(b, c));
                // The rows of the inverse of the 3x3 part.
                var r0 = Vector3.Cross(b, c) / det;
                var r1 = Vector3.Cross(c, a) / det;
                var r2 = Vector3.Cross(a, b) / det;
                return new(new Vector4(r0.x, r1.x, r2.x, 0), new Vector4(r0.y, r1.y, r2.y, 0), new Vector4(r0.z, r1.z, r2.z, 0),
                    new Vector4(-Vector3.Dot(r0, t), -Vector3.Dot(r1, t), -Vector3.Dot(r2, t), 1));
            }
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Abs(float f) => MathF.Abs(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color green => new(0, 1, 0);
        public static Color yellow => new(1, 0.92f, 0.016f);
        public static Color cyan => new(0, 1, 1);
        public static Color white => new(1, 1, 1);
    }

    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public static class Time
    {
        /// <summary>Seconds since the start, advanced by the host's frame step.</summary>
        public static float time { get; internal set; }
    }

    // ---------------------------------------------------------------- physics
    public enum RigidbodyInterpolation { None, Interpolate }
    public enum RotationDriveMode { XYAndZ, Slerp }
    public enum ConfigurableJointMotion { Locked }
    public enum JointProjectionMode { None }
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxDepenetrationVelocity { get; set; }
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public RigidbodyInterpolation interpolation { get; set; }

        /// <summary>
        /// The transform moves at once in this stub, whereas Unity moves the body during the next
        /// physics step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        /// <summary>
        /// The transform turns at once in this stub, whereas Unity applies the rotation during the
        /// next physics step.
        /// </summary>
        public void MoveRotation(Quaternion rotation) => transform.rotation = rotation;

        /// <summary>Nothing sleeps without a simulation.</summary>
        public void WakeUp() { }
    }

    public class PhysicMaterial : Object { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
    }

    public struct SoftJointLimit { public float limit; }
    public struct SoftJointLimitSpring { }
    public struct JointDrive { public float positionSpring, positionDamper, maximumForce; }
    public struct JointLimits { public float min, max; }
    public struct JointSpring { }
    public struct JointMotor { }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 axis { get; set; } = new(1, 0, 0);
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public float massScale { get; set; } = 1f;
        public float connectedMassScale { get; set; } = 1f;
    }

    public class FixedJoint : Joint { }

    public class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis { get; set; } = Vector3.up;
        public ConfigurableJointMotion xMotion { get; set; }
        public ConfigurableJointMotion yMotion { get; set; }
        public ConfigurableJointMotion zMotion { get; set; }
        public ConfigurableJointMotion angularXMotion { get; set; }
        public ConfigurableJointMotion angularYMotion { get; set; }
        public ConfigurableJointMotion angularZMotion { get; set; }
        public SoftJointLimit linearLimit { get; set; }
        public SoftJointLimitSpring linearLimitSpring { get; set; }
        public SoftJointLimit lowAngularXLimit { get; set; }
        public SoftJointLimit highAngularXLimit { get; set; }
        public SoftJointLimitSpring angularXLimitSpring { get; set; }
        public SoftJointLimit angularYLimit { get; set; }
        public SoftJointLimit angularZLimit { get; set; }
        public SoftJointLimitSpring angularYZLimitSpring { get; set; }
        public Vector3 targetPosition { get; set; }
        public Vector3 targetVelocity { get; set; }
        public JointDrive xDrive { get; set; }
        public JointDrive yDrive { get; set; }
        public JointDrive zDrive { get; set; }
        public Quaternion targetRotation { get; set; } = Quaternion.identity;
        public Vector3 targetAngularVelocity { get; set; }
        public RotationDriveMode rotationDriveMode { get; set; }
        public JointDrive angularXDrive { get; set; }
        public JointDrive angularYZDrive { get; set; }
        public JointDrive slerpDrive { get; set; }
        public JointProjectionMode projectionMode { get; set; }
        public float projectionDistance { get; set; }
        public float projectionAngle { get; set; }
        public bool configuredInWorldSpace { get; set; }
        public bool swapBodies { get; set; }
    }

    public class CharacterJoint : Joint
    {
        public Vector3 swingAxis { get; set; } = Vector3.up;
        public SoftJointLimitSpring twistLimitSpring { get; set; }
        public SoftJointLimit lowTwistLimit { get; set; }
        public SoftJointLimit highTwistLimit { get; set; }
        public SoftJointLimitSpring swingLimitSpring { get; set; }
        public SoftJointLimit swing1Limit { get; set; }
        public SoftJointLimit swing2Limit { get; set; }
        public bool enableProjection { get; set; }
        public float projectionDistance { get; set; }
        public float projectionAngle { get; set; }
    }

    public class SpringJoint : Joint
    {
        public float spring { get; set; }
        public float damper { get; set; }
        public float minDistance { get; set; }
        public float maxDistance { get; set; }
        public float tolerance { get; set; }
    }

    public class HingeJoint : Joint
    {
        public bool useSpring { get; set; }
        public JointSpring spring { get; set; }
        public bool useLimits { get; set; }
        public JointLimits limits { get; set; }
        public bool useMotor { get; set; }
        public JointMotor motor { get; set; }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public float distance;
    }

    public static class Physics
    {
        private static readonly HashSet<(int, int)> Ignored = new();

        private static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore)
        {
            if (ignore) Ignored.Add(Pair(a, b));
            else Ignored.Remove(Pair(a, b));
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => Ignored.Contains(Pair(a, b));

        /// <summary>Every enabled, non-trigger box or sphere collider of an active object that the ray enters.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            // The query argument is ignored, so triggers are always skipped. In Unity, UseGlobal
            // follows Physics.queriesHitTriggers, which is true by default, so triggers are hit.
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || c.isTrigger || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                // Capsule and mesh colliders fall through to -1, so this stub never hits them,
                // whereas Unity's raycasts hit every collider shape.
                float d = c is BoxCollider box ? EnterBox(box, origin, dir)
                        : c is SphereCollider sphere ? EnterSphere(sphere, origin, dir)
                        : -1f;
                if (d > 0f && d <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, point = origin + dir * d, distance = d });
            }
            return hits.ToArray();
        }

        /// <summary>Distance along the ray to where it enters the box, or -1.</summary>
        private static float EnterBox(BoxCollider box, Vector3 origin, Vector3 dir)
        {
            var t = box.transform;
            // In the box's own space the ray is still a line with the same parameter.
            var o = t.InverseTransformPoint(origin);
            var d = t.InverseTransformPoint(origin + dir) - o;
            var lo = box.center - box.size * 0.5f;
            var hi = box.center + box.size * 0.5f;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return -1f;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                near = MathF.Max(near, MathF.Min(t1, t2));
                far = MathF.Min(far, MathF.Max(t1, t2));
            }
            return near <= far ? near : -1f;
        }

        private static float EnterSphere(SphereCollider sphere, Vector3 origin, Vector3 dir)
        {
            var t = sphere.transform;
            var s = t.lossyScale;
            float r = sphere.radius * MathF.Max(MathF.Abs(s.x), MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z)));
            var m = origin - t.TransformPoint(sphere.center);
            float b = Vector3.Dot(m, dir);
            float disc = b * b - (m.sqrMagnitude - r * r);
            return disc < 0f ? -1f : -b - MathF.Sqrt(disc);
        }
    }

    // -------------------------------------------------------------- rendering
    public class Material : Object { }

    public class Mesh : Object
    {
        public Il2CppStructArray<Matrix4x4> bindposes { get; set; }
        public int blendShapeCount { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Il2CppReferenceArray<Material> sharedMaterials { get; set; } = new(0);
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> _blendWeights = new();

        public Mesh sharedMesh { get; set; }
        public Il2CppReferenceArray<Transform> bones { get; set; } = new(0);
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public void SetBlendShapeWeight(int index, float value) => _blendWeights[index] = value;
        public float GetBlendShapeWeight(int index) => _blendWeights.TryGetValue(index, out var w) ? w : 0f;
    }

    // ------------------------------------------------------------------ audio
    public enum AudioRolloffMode { Logarithmic }

    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        /// <summary>
        /// The stream flag is ignored and no sample data is kept, so the clip carries only its
        /// name, length, channel count and frequency.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying { get; private set; }

        /// <summary>
        /// Only the flag is set in this stub, and it never goes back to false. In Unity, isPlaying
        /// turns false when a clip that does not loop reaches its end.
        /// </summary>
        public void Play() => isPlaying = true;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
