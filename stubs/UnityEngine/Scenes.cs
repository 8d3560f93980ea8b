// Stand-in of the Unity engine (UnityEngine.SceneManagement): scenes, and the loader that builds them from the scene manifest.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal SceneData data;
        internal Scene(SceneData data) { this.data = data; }
        public string name => data?.name;
        public int buildIndex => data?.buildIndex ?? -1;
        public int handle => data?.handle ?? 0;
        /// <summary>
        /// This is true only for the active scene and the one kept for DontDestroyOnLoad, since
        /// this stub holds no other loaded scenes.
        /// </summary>
        public bool isLoaded => data != null && (data == Engine.ActiveScene || data == Engine.DontDestroyScene);
        public bool IsValid() => data != null;
        public int rootCount => data?.roots.Count ?? 0;
        public GameObject[] GetRootGameObjects() => data?.roots.ToArray() ?? new GameObject[0];
        public static bool operator ==(Scene a, Scene b) => a.data == b.data;
        public static bool operator !=(Scene a, Scene b) => a.data != b.data;
        public override bool Equals(object o) => o is Scene s && s.data == data;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        public static int sceneCountInBuildSettings => ProjectSettings.Scenes.Length;
        public static Scene GetActiveScene() => new Scene(Engine.ActiveScene);
        /// <summary>
        /// Both forms only queue a switch through SceneLoader.Request and take no LoadSceneMode, so
        /// every load replaces the active scene as Single would.
        /// </summary>
        public static void LoadScene(string sceneName) => SceneLoader.Request(SceneLoader.IndexOf(sceneName), sceneName);
        public static void LoadScene(int sceneBuildIndex) => SceneLoader.Request(sceneBuildIndex, "#" + sceneBuildIndex);
        public static AsyncOperation LoadSceneAsync(string sceneName) => SceneLoader.Request(SceneLoader.IndexOf(sceneName), sceneName);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => SceneLoader.Request(sceneBuildIndex, "#" + sceneBuildIndex);
    }
}

namespace UnityEngine
{
    internal static class SceneLoader
    {
        const int DefaultArrayLength = 4;
        const int MaxFillDepth = 3;
        internal const string TemplatesHolder = "[templates]";

        static int pendingIndex = -1;
        static readonly List<AsyncOperation> pendingOps = new List<AsyncOperation>();
        static Dictionary<string, Type> typesByFullName;
        static Dictionary<string, List<Type>> typesByName;

        internal static void Reset()
        {
            pendingIndex = -1;
            pendingOps.Clear();
            typesByFullName = null;
            typesByName = null;
        }

        internal static int IndexOf(string name)
        {
            var scenes = ProjectSettings.Scenes;
            for (int i = 0; i < scenes.Length; i++)
                if (string.Equals(scenes[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>
        /// A name not in the build list arrives as -1, and then the error is logged and null
        /// returned. A later request overwrites pendingIndex, so only the last index asked before
        /// the switch is built, and every queued operation completes with it.
        /// </summary>
        internal static AsyncOperation Request(int index, string label)
        {
            if (index < 0 || index >= ProjectSettings.Scenes.Length)
            {
                Debug.LogError($"Scene '{label}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            pendingIndex = index;
            var op = new AsyncOperation();
            pendingOps.Add(op);
            return op;
        }

        internal static void SwitchIfPending()
        {
            if (pendingIndex < 0) return;
            int index = pendingIndex;
            var ops = pendingOps.ToArray();
            pendingIndex = -1;
            pendingOps.Clear();
            Load(index);
            foreach (var op in ops) op.Complete();
        }

        // Unloads the active scene (everything not kept by DontDestroyOnLoad) and builds the scene of that index.
        internal static void Load(int index)
        {
            foreach (var root in Engine.ActiveScene.roots.ToArray()) Engine.DestroyNow(root);
            var scene = new SceneData(ProjectSettings.Scenes[index], index);
            Engine.ActiveScene = scene;
            var created = new Build(scene).Run();
            // MonoBehaviours are activated only after the whole scene is built, and the hierarchy
            // check is repeated per component because an earlier activation may have turned the
            // object off.
            foreach (var go in created)
                if (!go.destroyed && go.activeInHierarchy)
                    foreach (var c in go.components.ToArray())
                        if (c is MonoBehaviour mb && !mb.destroyed && go.activeInHierarchy) Engine.Activate(mb);
        }

        internal static Type ResolveType(string name)
        {
            if (typesByName == null) IndexTypes();
            // A type is matched by full name (nested types also with '.' for '+'), then by short
            // name if only one component type has it; otherwise this throws.
            if (typesByFullName.TryGetValue(name, out var t)) return t;
            if (typesByName.TryGetValue(name, out var list))
            {
                if (list.Count == 1) return list[0];
                throw new InvalidOperationException($"Component type name '{name}' is ambiguous: {string.Join(", ", list.Select(x => x.FullName))}");
            }
            throw new InvalidOperationException($"Unknown component type '{name}'");
        }

        static void IndexTypes()
        {
            typesByFullName = new Dictionary<string, Type>();
            typesByName = new Dictionary<string, List<Type>>();
            var assemblies = new List<Assembly>(ProjectSettings.ScriptAssemblies) { typeof(Engine).Assembly };
            foreach (var a in assemblies.Distinct())
            {
                Type[] types;
                try { types = a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(x => x != null).ToArray(); }
                foreach (var t in types)
                {
                    if (t.IsAbstract || !typeof(Component).IsAssignableFrom(t)) continue;
                    typesByFullName[t.FullName] = t;
                    typesByFullName[t.FullName.Replace('+', '.')] = t;
                    if (!typesByName.TryGetValue(t.Name, out var list)) typesByName[t.Name] = list = new List<Type>();
                    list.Add(t);
                }
            }
        }

        // One scene build: objects, refs, then the fill-in of every serialized field left null.
        sealed class Build
        {
            readonly SceneData scene;
            readonly List<GameObject> created = new List<GameObject>();
            readonly HashSet<GameObject> listed = new HashSet<GameObject>();
            readonly HashSet<(object, string)> refs = new HashSet<(object, string)>();
            readonly HashSet<(object, string)> templates = new HashSet<(object, string)>();
            readonly Dictionary<(object, string), int> lengths = new Dictionary<(object, string), int>();
            readonly Queue<(object target, GameObject owner, int depth)> queue = new Queue<(object, GameObject, int)>();

            internal Build(SceneData scene) { this.scene = scene; }

            Exception Error(string message) => new InvalidOperationException($"Scene '{scene.name}': {message}");

            /// <summary>
            /// Unity loads serialized scene files, but here a JSON manifest is read and all objects
            /// and components are made first, then arrays, templates, refs and values, so a ref may
            /// name an object listed later.
            /// </summary>
            internal List<GameObject> Run()
            {
                string file = System.IO.Path.Combine(ProjectSettings.Root, "ProjectSettings", "Scenes", scene.name + ".json");
                if (!File.Exists(file)) throw Error($"no manifest at {file}");
                var json = JObject.Parse(File.ReadAllText(file));
                var entries = new List<(GameObject go, JObject spec, List<Component> comps)>();
                Engine.Building++;
                try
                {
                    foreach (JObject spec in (JArray)json["objects"] ?? new JArray())
                    {
                        var go = CreatePath((string)spec["path"] ?? throw Error("an object has no path"));
                        if ((bool?)spec["inactive"] == true) go.activeSelfFlag = false;
                        var comps = new List<Component>();
                        foreach (var tn in (JArray)spec["components"] ?? new JArray())
                        {
                            Type t;
                            try { t = ResolveType((string)tn); }
                            catch (InvalidOperationException e) { throw Error(e.Message + $" (object {spec["path"]})"); }
                            comps.Add(Engine.AddComponent(go, t, true));
                        }
                        entries.Add((go, spec, comps));
                    }
                    foreach (var (go, spec, comps) in entries)
                    {
                        foreach (var p in (JObject)spec["arrays"] ?? new JObject())
                        {
                            var (c, f) = Field(go, comps, p.Key);
                            lengths[(c, f.Name)] = (int)p.Value;
                        }
                        foreach (var t in (JArray)spec["templates"] ?? new JArray())
                        {
                            var (c, f) = Field(go, comps, (string)t);
                            templates.Add((c, f.Name));
                        }
                        foreach (var p in (JObject)spec["refs"] ?? new JObject())
                        {
                            var (c, f) = Field(go, comps, p.Key);
                            f.SetValue(c, RefValue(f.FieldType, p.Value, p.Key));
                            refs.Add((c, f.Name));
                        }
                        foreach (var p in (JObject)spec["values"] ?? new JObject())
                        {
                            var (c, f) = Field(go, comps, p.Key);
                            f.SetValue(c, p.Value.ToObject(f.FieldType));
                            refs.Add((c, f.Name));
                        }
                        foreach (var c in comps) queue.Enqueue((c, go, 0));
                    }
                    while (queue.Count > 0)
                    {
                        var (target, owner, depth) = queue.Dequeue();
                        FillFields(target, owner, depth, 0);
                    }
                }
                finally { Engine.Building--; }
                return created;
            }

            GameObject CreatePath(string path)
            {
                var parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                Transform parent = null;
                GameObject go = null;
                for (int i = 0; i < parts.Length; i++)
                {
                    go = null;
                    var siblings = parent == null ? scene.roots.Select(r => r.transform) : parent.children;
                    foreach (var t in siblings)
                        if (t.name == parts[i] && !(i == parts.Length - 1 && listed.Contains(t.gameObject))) { go = t.gameObject; break; }
                    if (go == null) go = NewObject(parts[i], parent);
                    parent = go.transform;
                }
                listed.Add(go);
                return go;
            }

            GameObject NewObject(string name, Transform parent)
            {
                var go = new GameObject(name);
                if (parent != null) go.transform.SetParent(parent, false);
                created.Add(go);
                return go;
            }

            (Component, FieldInfo) Field(GameObject go, List<Component> comps, string key)
            {
                int dot = key.LastIndexOf('.');
                if (dot <= 0) throw Error($"'{key}' is not Component.field");
                string typeName = key.Substring(0, dot), fieldName = key.Substring(dot + 1);
                var c = comps.Concat(go.components).FirstOrDefault(x =>
                    x.GetType().Name == typeName || x.GetType().FullName == typeName || x.GetType().FullName.Replace('+', '.') == typeName);
                if (c == null) throw Error($"'{key}': no component {typeName} on {PathOf(go)}");
                var f = Serial.FindField(c.GetType(), fieldName) ?? throw Error($"'{key}': {c.GetType().FullName} has no field {fieldName}");
                return (c, f);
            }

            object RefValue(Type type, JToken value, string key)
            {
                if (type.IsArray || Serial.IsList(type))
                {
                    var et = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                    var paths = value is JArray a ? a.Select(x => (string)x).ToList() : new List<string> { (string)value };
                    var items = paths.Select(p => RefValue(et, p, key)).ToList();
                    if (type.IsArray)
                    {
                        var arr = Array.CreateInstance(et, items.Count);
                        for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                        return arr;
                    }
                    var list = (System.Collections.IList)Activator.CreateInstance(type);
                    foreach (var item in items) list.Add(item);
                    return list;
                }
                string path = (string)value;
                var go = FindPath(path) ?? throw Error($"'{key}': no object at '{path}'");
                if (type == typeof(GameObject) || type == typeof(Object)) return go;
                if (typeof(Component).IsAssignableFrom(type) || type.IsInterface)
                    return go.GetComponent(type) ?? throw Error($"'{key}': {path} has no {type.Name}");
                throw Error($"'{key}': a field of type {type.Name} cannot point at an object");
            }

            GameObject FindPath(string path)
            {
                var parts = path.Split(new[] { '/' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) return null;
                var root = scene.roots.FirstOrDefault(r => r.name == parts[0]);
                if (root == null || parts.Length == 1) return root;
                return root.transform.Find(parts[1])?.gameObject;
            }

            static string PathOf(GameObject go) => go.transform.parent == null ? go.name : PathOf(go.transform.parent.gameObject) + "/" + go.name;

            void FillFields(object target, GameObject owner, int depth, int nest, string prefix = "")
            {
                foreach (var f in Serial.Fields(target.GetType()))
                {
                    if (f.DeclaringType.Assembly == typeof(Engine).Assembly || refs.Contains((target, f.Name))) continue;
                    // Fields ending in Prefab, in any case, or listed as templates get their new
                    // objects under an inactive [templates] child of the owner.
                    bool template = f.Name.EndsWith("Prefab", StringComparison.OrdinalIgnoreCase) || templates.Contains((target, f.Name));
                    int? length = lengths.TryGetValue((target, f.Name), out var n) ? n : (int?)null;
                    var value = f.GetValue(target);
                    var filled = Fill(value, f.FieldType, prefix + f.Name, owner, template, length, depth, nest);
                    if (!ReferenceEquals(value, filled) || f.FieldType.IsValueType) f.SetValue(target, filled);
                }
            }

            object Fill(object value, Type type, string name, GameObject owner, bool template, int? length, int depth, int nest)
            {
                if (typeof(Object).IsAssignableFrom(type))
                    return Object.IsNull(value as Object) ? Make(type, name, owner, template, depth) : value;
                if (type == typeof(string)) return value ?? "";
                if (type.IsArray)
                {
                    var et = type.GetElementType();
                    var arr = (Array)value;
                    // Arrays get 4 slots unless the manifest gives a length. An existing array of
                    // 2 with length 5 becomes 5 slots with those 2 kept, and then each slot is
                    // filled.
                    if (arr == null || length.HasValue)
                    {
                        var fresh = Array.CreateInstance(et, length ?? DefaultArrayLength);
                        if (arr != null) Array.Copy(arr, fresh, Math.Min(arr.Length, fresh.Length));
                        arr = fresh;
                    }
                    for (int i = 0; i < arr.Length; i++)
                        arr.SetValue(Fill(arr.GetValue(i), et, $"{name}[{i}]", owner, template, null, depth, nest), i);
                    return arr;
                }
                if (Serial.IsList(type)) return value ?? Activator.CreateInstance(type);
                if (typeof(Events.UnityEventBase).IsAssignableFrom(type)) return value ?? Serial.New(type);
                if (type == typeof(AnimationCurve)) return value ?? AnimationCurve.Linear(0f, 0f, 1f, 1f);
                if (Serial.IsPlainSerializable(type) && nest < 5)
                {
                    value = value ?? Serial.New(type);
                    FillFields(value, owner, depth, nest + 1, name + ".");
                }
                return value;
            }

            Object Make(Type type, string name, GameObject owner, bool template, int depth)
            {
                if (type == typeof(GameObject)) return Child(name, owner, template);
                if (typeof(Component).IsAssignableFrom(type))
                {
                    var concrete = Concrete(type);
                    if (concrete == null) return null;
                    var child = Child(name, owner, template);
                    if (typeof(Transform).IsAssignableFrom(concrete)) return child.transform;
                    var c = Engine.AddComponent(child, concrete, true);
                    // New components are filled in turn only up to MaxFillDepth, so generated
                    // objects are filled no more than three levels below the manifest's own.
                    if (depth + 1 <= MaxFillDepth) queue.Enqueue((c, child, depth + 1));
                    return c;
                }
                if (typeof(ScriptableObject).IsAssignableFrom(type))
                {
                    if (type.IsAbstract) return null;
                    var so = ScriptableObject.CreateInstance(type);
                    so.name = name;
                    if (depth + 1 <= MaxFillDepth) queue.Enqueue((so, owner, depth + 1));
                    return so;
                }
                return Assets.Placeholder(type, name);
            }

            static Type Concrete(Type type)
            {
                if (type == typeof(Component)) return typeof(Transform);
                if (type == typeof(Behaviour) || type == typeof(MonoBehaviour)) return null;
                if (!type.IsAbstract && !type.IsInterface) return type;
                if (type.IsAssignableFrom(typeof(UI.Image))) return typeof(UI.Image);
                if (type.IsAssignableFrom(typeof(SpriteRenderer))) return typeof(SpriteRenderer);
                if (type.IsAssignableFrom(typeof(BoxCollider2D))) return typeof(BoxCollider2D);
                return null;
            }

            GameObject Child(string name, GameObject owner, bool template)
            {
                var parent = owner.transform;
                if (template)
                {
                    parent = owner.transform.Find(TemplatesHolder);
                    if (parent == null)
                    {
                        parent = NewObject(TemplatesHolder, owner.transform).transform;
                        parent.gameObject.activeSelfFlag = false;
                    }
                }
                return NewObject(name, parent);
            }
        }
    }
}
