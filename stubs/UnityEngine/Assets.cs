// Stand-in of the Unity engine (UnityEngine): assets (placeholders, TextAsset, Sprite, Texture2D, Material, curves) and Resources.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    internal static class Assets
    {
        // A blank asset of that type, as for missing art.
        internal static Object Placeholder(Type type, string name)
        {
            if (type == typeof(Texture)) type = typeof(Texture2D);
            if (type.IsAbstract || type == typeof(Object) || typeof(Component).IsAssignableFrom(type) || type == typeof(GameObject) ||
                typeof(ScriptableObject).IsAssignableFrom(type) || type.GetConstructor(Type.EmptyTypes) == null) return null;
            var o = (Object)Activator.CreateInstance(type);
            o.name = name;
            return o;
        }
    }

    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { m_Bytes = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { m_Bytes = bytes; }
        public string text
        {
            get
            {
                int bom = m_Bytes.Length >= 3 && m_Bytes[0] == 0xEF && m_Bytes[1] == 0xBB && m_Bytes[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(m_Bytes, bom, m_Bytes.Length - bom);
            }
        }
        public byte[] bytes => (byte[])m_Bytes.Clone();
        public override string ToString() => text;
    }

    public class Texture : Object
    {
        [SerializeField] internal int m_Width, m_Height;
        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
    }

    public class Texture2D : Texture
    {
        public Texture2D() : this(1, 1) { }
        public Texture2D(int width, int height) { m_Width = width; m_Height = height; }

        // No decoding: only the size is read from a PNG or JPEG header.
        public bool LoadImage(byte[] data)
        {
            if (data == null || data.Length < 24) return false;
            if (data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                m_Width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
                m_Height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
                return true;
            }
            if (data[0] == 0xFF && data[1] == 0xD8)
            {
                for (int i = 2; i + 9 < data.Length;)
                {
                    if (data[i] != 0xFF) { i++; continue; }
                    byte marker = data[i + 1];
                    int len = (data[i + 2] << 8) | data[i + 3];
                    if (marker >= 0xC0 && marker <= 0xC3)
                    {
                        m_Height = (data[i + 5] << 8) | data[i + 6];
                        m_Width = (data[i + 7] << 8) | data[i + 8];
                        return true;
                    }
                    i += 2 + len;
                }
            }
            return false;
        }
    }

    public class Sprite : Object
    {
        [SerializeField] Texture2D m_Texture;
        [SerializeField] Rect m_Rect;
        [SerializeField] Vector2 m_Pivot;

        public Sprite() { }
        public Texture2D texture => m_Texture;
        public Rect rect => m_Rect;
        public Vector2 pivot => m_Pivot;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        /// <summary>
        /// pixelsPerUnit is ignored and the sprite keeps no such value, whereas Unity stores it and
        /// sizes the sprite's bounds by it; the 0 to 1 pivot is scaled into pixels, e.g. 0.5 on a
        /// rect 64 wide gives 32, as Unity's pivot getter reports.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { m_Texture = texture, m_Rect = rect, m_Pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), name = texture != null ? texture.name : "" };
    }

    public class Material : Object
    {
        [SerializeField] Color m_Color = Color.white;
        [NonSerialized] readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public Color color { get => m_Color; set => m_Color = value; }
        public void SetFloat(string property, float value) => floats[property] = value;
        public float GetFloat(string property) => floats.TryGetValue(property, out var v) ? v : 0f;
    }

    public class Font : Object { }

    // A blank clip: no samples.
    public class AudioClip : Object
    {
        public float length => 0f;
        public int samples => 0;
        /// <summary>
        /// The frequency is fixed at 44100 for every clip, while Unity reports the clip's own
        /// sample rate.
        /// </summary>
        public int frequency => 44100;
    }

    [Serializable]
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] Keyframe[] m_Keys;

        public AnimationCurve(params Keyframe[] keys) { m_Keys = keys ?? new Keyframe[0]; }
        public AnimationCurve() : this(new Keyframe[0]) { }
        public Keyframe[] keys { get => (Keyframe[])m_Keys.Clone(); set => m_Keys = value ?? new Keyframe[0]; }
        public int length => m_Keys.Length;

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        // Hermite interpolation between the keys, clamped outside them.
        public float Evaluate(float t)
        {
            if (m_Keys.Length == 0) return 0f;
            if (t <= m_Keys[0].time) return m_Keys[0].value;
            var last = m_Keys[m_Keys.Length - 1];
            if (t >= last.time) return last.value;
            for (int i = 0; i < m_Keys.Length - 1; i++)
            {
                Keyframe a = m_Keys[i], b = m_Keys[i + 1];
                if (t > b.time) continue;
                float dt = b.time - a.time;
                if (dt <= 0f) return b.value;
                float s = (t - a.time) / dt, s2 = s * s, s3 = s2 * s;
                return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * a.outTangent * dt
                    + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * b.inTangent * dt;
            }
            return last.value;
        }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();
        static readonly string[] ArtExtensions = { ".png", ".jpg", ".jpeg", ".psd", ".tga", ".gif" };
        static readonly string[] AudioExtensions = { ".wav", ".mp3", ".ogg" };

        internal static void Reset() => cache.Clear();

        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path, Type systemTypeInstance)
        {
            string key = path + "|" + systemTypeInstance.FullName;
            if (cache.TryGetValue(key, out var hit) && hit != null) return hit;
            var asset = LoadAsset(path, systemTypeInstance);
            if (asset != null) cache[key] = asset;
            return asset;
        }

        public static void UnloadAsset(Object assetToUnload)
        {
            foreach (var k in cache.Where(p => ReferenceEquals(p.Value, assetToUnload)).Select(p => p.Key).ToList()) cache.Remove(k);
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            // The operation is already complete when it is returned and nothing is freed; in Unity
            // it finishes on a later frame.
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }

        static Object LoadAsset(string path, Type type)
        {
            string file = FindFile(path);
            string name = path.Substring(path.LastIndexOf('/') + 1);
            if (type == typeof(TextAsset)) return file != null ? new TextAsset(File.ReadAllBytes(file)) { name = name } : null;
            if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract && type != typeof(ScriptableObject))
                return file != null ? LoadScriptable(type, File.ReadAllText(file), name) : null;
            if (type == typeof(Object) || type == typeof(ScriptableObject))
            {
                if (file == null) return null;
                string ext = Path.GetExtension(file).ToLowerInvariant();
                // Image files give a blank 1 by 1 Texture2D with no pixels, built by the
                // parameterless constructor, and audio files give a clip of length 0; Unity
                // returns the imported asset.
                if (ArtExtensions.Contains(ext)) return Assets.Placeholder(typeof(Texture2D), name);
                if (AudioExtensions.Contains(ext)) return Assets.Placeholder(typeof(AudioClip), name);
                string text = File.ReadAllText(file);
                if (ext == ".json" && DeclaredType(text) is Type declared && type.IsAssignableFrom(declared)) return LoadScriptable(declared, text, name);
                return type == typeof(Object) ? new TextAsset(File.ReadAllBytes(file)) { name = name } : null;
            }
            // Any other type gets a blank placeholder even when no file was found, where Unity's
            // Resources.Load gives null for a missing asset; only the types Placeholder refuses,
            // such as components, GameObject and abstract types, give null here.
            return Assets.Placeholder(type, name);
        }

        static string FindFile(string path)
        {
            string full = Path.Combine(ProjectSettings.Root, "src", "Resources", path.Replace('\\', '/'));
            string dir = Path.GetDirectoryName(full), name = Path.GetFileName(full);
            if (!Directory.Exists(dir)) return null;
            var files = Directory.GetFiles(dir).Where(f => !f.EndsWith(".meta")).ToArray();
            return files.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == name)
                ?? files.FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase));
        }

        static Type DeclaredType(string json)
        {
            string typeName;
            try { typeName = (string)(JToken.Parse(json) as JObject)?["$type"]; }
            catch (JsonException) { return null; }
            if (typeName == null) return null;
            typeName = typeName.Split(',')[0].Trim();
            foreach (var a in ProjectSettings.ScriptAssemblies.Append(typeof(Object).Assembly))
                if (a.GetType(typeName) is Type t && typeof(ScriptableObject).IsAssignableFrom(t)) return t;
            throw new InvalidOperationException($"Resources: unknown $type '{typeName}'");
        }

        static ScriptableObject LoadScriptable(Type type, string json, string name)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            JsonConvert.PopulateObject(json, so, UnityContractResolver.Settings);
            so.name = name;
            Engine.CallIfDeclared(so, "Awake");
            Engine.CallIfDeclared(so, "OnEnable");
            return so;
        }
    }
}
