// Stand-in for the Unity engine: a plain scene of objects, components and transforms, a frame loop
// (Time.Frame, the one member that is not Unity's), coroutines, a renderer that draws a unit cube,
// a rigid body that falls with gravity, and a text-format asset bundle. No rendering, no collisions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine {
    public class Object {
        internal bool destroyed;
        public virtual string name { get; set; }
        public static implicit operator bool(Object o) => o != null && !o.destroyed;

        public static GameObject Instantiate(GameObject original, Transform parent) {
            GameObject c = Copy(original, original.name + "(Clone)");
            c.transform.p = parent;
            parent.children.Add(c.transform);
            return c;
        }
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) {
            GameObject c = Copy(original, original.name + "(Clone)");
            c.transform.position = position;
            c.transform.rotation = rotation;
            return c;
        }
        // Copies the hierarchy with its components; references inside it point at the copies.
        internal static GameObject Copy(GameObject original, string name) {
            var map = new Dictionary<object, object>();
            void Walk(GameObject g) {
                map[g] = g.MemberwiseClone();
                foreach(Component c in g.comps) map[c] = c.MemberwiseClone();
                foreach(Transform t in g.transform.children) Walk(t.gameObject);
            }
            Walk(original);
            foreach(object o in map.Values) {
                for(Type t = o.GetType(); t != typeof(object); t = t.BaseType) {
                    foreach(FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) f.SetValue(o, Remap(f.GetValue(o), map));
                }
                if(o is GameObject g) {
                    g.prefab = g.asset = false;
                    GameObject.all.Add(g);
                }
            }
            GameObject copy = (GameObject)map[original];
            copy.name = name;
            copy.transform.p = null;
            foreach(MonoBehaviour b in map.Values.OfType<MonoBehaviour>()) {
                b.started = false;
                b.routines.Clear();
                // Awake runs on every copied behaviour, inactive ones too; Unity's Instantiate
                // wakes only those on active objects and follows Awake with OnEnable, which this
                // stub never sends.
                b.Call("Awake");
            }
            return copy;
        }
        static object Remap(object v, Dictionary<object, object> map) {
            if(v == null) return null;
            if(map.TryGetValue(v, out object m)) return m;
            Type t = v.GetType();
            if(v is Array a) {
                Array c = (Array)a.Clone();
                for(int i = 0; i < c.Length; i++) c.SetValue(Remap(a.GetValue(i), map), i);
                return c;
            }
            if(v is IList l) {
                IList c = (IList)Activator.CreateInstance(t);
                foreach(object e in l) c.Add(Remap(e, map));
                return c;
            }
            if(t.IsValueType && !t.IsPrimitive && !t.IsEnum) {
                foreach(FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) f.SetValue(v, Remap(f.GetValue(v), map));
            }
            return v;
        }
        /// <summary>
        /// The object counts as destroyed at once here; Unity destroys it at the end of the current
        /// frame, so there it still tests as alive until then.
        /// </summary>
        public static void Destroy(Object o) {
            if(!o) return;
            o.destroyed = true;
            if(o is Component c) {
                // A component destroyed alone gets no OnDestroy here, where Unity sends it one.
                c.gameObject.comps.Remove(c);
                return;
            }
            GameObject g = (GameObject)o;
            GameObject.all.Remove(g);
            foreach(Component k in g.comps) {
                k.destroyed = true;
                (k as MonoBehaviour)?.Call("OnDestroy");
            }
            foreach(Transform t in g.transform.children.ToArray()) Destroy(t.gameObject);
            g.transform.p?.children.Remove(g.transform);
        }
    }

    public class GameObject : Object {
        internal static List<GameObject> all = new List<GameObject>();
        internal List<Component> comps = new List<Component>();
        internal bool prefab, asset, activeSelf = true;
        public Transform transform;
        public int layer;

        public GameObject(string name) {
            this.name = name;
            transform = new Transform { gameObject = this };
            comps.Add(transform);
            all.Add(this);
        }
        internal bool live {
            get {
                Transform t = transform;
                for(; t.p != null; t = t.p) if(!t.gameObject.activeSelf) return false;
                return !destroyed && t.gameObject.activeSelf && !t.gameObject.prefab;
            }
        }
        /// <summary>
        /// Only sets the flag; Unity also sends OnEnable or OnDisable to the object's behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public Component AddComponent(Type type) {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            comps.Add(c);
            (c as MonoBehaviour)?.Call("Awake");
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() {
            if(!activeSelf) return new T[0];
            return comps.OfType<T>().Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>())).ToArray();
        }
    }

    public class Component : Object {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    }

    public class MonoBehaviour : Component {
        static Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();
        internal bool started;
        internal List<IEnumerator> routines = new List<IEnumerator>();

        // Calls a message such as Update as the engine does; an exception is logged, not thrown.
        internal void Call(string message) {
            string key = GetType().FullName + "." + message;
            if(!methods.TryGetValue(key, out MethodInfo m)) methods[key] = m = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try {
                m?.Invoke(this, null);
            } catch(TargetInvocationException e) {
                Console.Error.WriteLine(e.InnerException);
            }
        }
        public void StartCoroutine(IEnumerator routine) {
            // Runs to the first yield at once, as Unity does, but returns nothing where Unity
            // returns a Coroutine.
            if(routine.MoveNext()) routines.Add(routine);
        }
    }

    public class Transform : Component {
        internal Transform p;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent {
            get => p;
            set {
                Transform root = this;
                for(; root.p != null; root = root.p) { }
                // As in the engine, a transform inside a loaded asset keeps its parent.
                if(root.gameObject.asset) {
                    Console.Error.WriteLine($"{name} lies in a prefab asset: its parent can't be set");
                    return;
                }
                Vector3 pos = position, scale = lossyScale;
                Quaternion rot = rotation;
                p?.children.Remove(this);
                p = value;
                value?.children.Add(this);
                position = pos;
                rotation = rot;
                localScale = p == null ? scale : Vector3.Divide(scale, p.lossyScale);
            }
        }
        public Vector3 lossyScale => p == null ? localScale : Vector3.Scale(p.lossyScale, localScale);
        public Vector3 position {
            get => p == null ? localPosition : p.position + p.rotation * Vector3.Scale(p.lossyScale, localPosition);
            set => localPosition = p == null ? value : Vector3.Divide(Quaternion.Inverse(p.rotation) * (value - p.position), p.lossyScale);
        }
        public Quaternion rotation {
            get => p == null ? localRotation : p.rotation * localRotation;
            set => localRotation = p == null ? value : Quaternion.Inverse(p.rotation) * value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        /// <summary>
        /// Matches direct children by name only; Unity's Find also takes a path such as "A/B".
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(t => t.name == n);
        public void LookAt(Transform target, Vector3 worldUp) => rotation = Quaternion.LookRotation(target.position - position, worldUp);
    }

    public struct Vector3 {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public void Normalize() => this = normalized;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        internal static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);
        internal static Vector3 Abs(Vector3 a) => new Vector3(Math.Abs(a.x), Math.Abs(a.y), Math.Abs(a.z));
        public static implicit operator N.Vector3(Vector3 v) => new N.Vector3(v.x, v.y, v.z);
        public static implicit operator Vector3(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion {
        internal N.Quaternion q;
        public static Quaternion identity => new Quaternion { q = N.Quaternion.Identity };
        public static Quaternion Inverse(Quaternion r) => new Quaternion { q = N.Quaternion.Inverse(r.q) };
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion { q = a.q * b.q };
        public static Vector3 operator *(Quaternion r, Vector3 v) => N.Vector3.Transform(v, r.q);
        // Turns forward (0,0,1) onto the direction, keeping up as near worldUp as it can.
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards) {
            N.Vector3 z = N.Vector3.Normalize(forward), x = N.Vector3.Normalize(N.Vector3.Cross(upwards, z)), y = N.Vector3.Cross(z, x);
            if(forward.sqrMagnitude < 1e-10f || float.IsNaN(x.X)) return identity;
            return new Quaternion { q = N.Quaternion.CreateFromRotationMatrix(new N.Matrix4x4(x.X, x.Y, x.Z, 0f, y.X, y.Y, y.Z, 0f, z.X, z.Y, z.Z, 0f, 0f, 0f, 0f, 1f)) };
        }
        // In degrees, applied z, then x, then y, as the engine does.
        public Vector3 eulerAngles {
            get {
                Vector3 f = this * Vector3.forward, r = this * Vector3.right, u = this * Vector3.up;
                float Deg(double a) => (float)((a * 180.0 / Math.PI + 360.0) % 360.0);
                return new Vector3(Deg(Math.Asin(Math.Max(-1f, Math.Min(1f, -f.y)))), Deg(Math.Atan2(f.x, f.z)), Deg(Math.Atan2(r.y, u.y)));
            }
        }
    }

    public struct Bounds {
        public Vector3 center, size;
        public Vector3 extents => size / 2f;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public class Material : Object { }

    // Draws a unit cube on its transform.
    public class Renderer : Component {
        public Material[] sharedMaterials = new Material[0];
        /// <summary>
        /// Getting material here gives the shared one; Unity's getter first gives the renderer its
        /// own copy of the material.
        /// </summary>
        public Material material { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        /// <summary>
        /// Ignores rotation; Unity's bounds enclose the rotated mesh in world space.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.Abs(transform.lossyScale));
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }
    public class SphereCollider : Component { }

    public enum ForceMode { Force, Impulse }
    public class Rigidbody : Component {
        public Vector3 velocity;
        public float mass = 1f;
        public void AddForce(Vector3 force, ForceMode mode) => velocity += mode == ForceMode.Impulse ? force / mass : force * Time.fixedDeltaTime / mass;
        internal void Step() {
            velocity += new Vector3(0f, -9.81f, 0f) * Time.fixedDeltaTime;
            transform.position += velocity * Time.fixedDeltaTime;
        }
    }

    public enum KeyCode { None }
    public class WaitForFixedUpdate { }
    public class WaitForEndOfFrame { }

    public static class Random {
        static System.Random random = new System.Random();
        public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);
        public static int Range(int min, int max) => random.Next(min, max);
    }

    public static class Time {
        public static float fixedDeltaTime = 0.02f, time;
        // Plays one frame of the live scene, one fixed step long.
        public static void Frame() {
            List<Component> live = GameObject.all.Where(g => g.live).SelectMany(g => g.comps).ToList();
            List<MonoBehaviour> behaviours = live.OfType<MonoBehaviour>().ToList();
            void Each(Action<MonoBehaviour> act) {
                foreach(MonoBehaviour b in behaviours) if(b && b.gameObject.live) act(b);
            }
            Each(b => { if(!b.started) { b.started = true; b.Call("Start"); } });
            Each(b => b.Call("FixedUpdate"));
            foreach(Rigidbody r in live.OfType<Rigidbody>()) if(r && r.gameObject.live) r.Step();
            Each(b => b.Call("Update"));
            Each(b => b.Call("LateUpdate"));
            // Every routine resumes once here after LateUpdate, whatever it yielded; Unity resumes
            // WaitForFixedUpdate after the physics step, WaitForEndOfFrame after rendering, and
            // WaitForSeconds only once its time has passed.
            Each(b => b.routines.RemoveAll(r => !r.MoveNext()));
            time += fixedDeltaTime;
        }
    }

    // Bundle text: a line an asset, "GameObject Path/To/Name Component ..." or "Material Name".
    public class AssetBundle : Object {
        List<Object> assets = new List<Object>();
        public static AssetBundle LoadFromStream(Stream stream) {
            var bundle = new AssetBundle();
            foreach(string line in new StreamReader(stream).ReadToEnd().Split('\n')) {
                string[] w = line.Trim().Split(' ');
                if(w[0] == "Material") bundle.assets.Add(new Material { name = w[1] });
                if(w[0] != "GameObject") continue;
                string[] path = w[1].Split('/');
                var g = new GameObject(path.Last());
                if(path.Length == 1) {
                    g.prefab = g.asset = true;
                    bundle.assets.Add(g);
                } else {
                    Transform t = bundle.LoadAsset<GameObject>(path[0]).transform;
                    foreach(string n in path.Skip(1).Take(path.Length - 2)) t = t.Find(n);
                    g.transform.parent = t;
                }
                foreach(string c in w.Skip(2)) g.AddComponent(Type.GetType("UnityEngine." + c));
            }
            return bundle;
        }
        public T LoadAsset<T>(string name) where T : Object => assets.OfType<T>().FirstOrDefault(a => a.name == name);
    }

    public static class Resources {
        // The game's content, given by the host by path.
        public static Dictionary<string, Object> content = new Dictionary<string, Object>();
        public static T Load<T>(string path) where T : Object {
            content.TryGetValue(path, out Object o);
            if(o is GameObject g) g.prefab = g.asset = true;
            return o as T;
        }
        public static T[] LoadAll<T>(string path) where T : Object => content.Keys.Where(k => k.StartsWith(path + "/")).Select(Load<T>).ToArray();
    }
}

namespace UnityEngine.Rendering {
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.Scripting {
    public class PreserveAttribute : System.Attribute { }
}
