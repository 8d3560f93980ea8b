// Stand-in of the Unity engine (UnityEngine): built-in components that keep state only (camera, renderers, particles, animator, audio, colliders, canvas).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        [SerializeField] float m_OrthographicSize = 5f;
        [SerializeField] bool m_Orthographic = true;

        public static Camera main
        {
            // When no enabled camera is tagged MainCamera, the first enabled camera is returned;
            // Unity gives null in that case.
            get
            {
                Camera first = null;
                foreach (Camera c in Engine.FindObjects(typeof(Camera)))
                {
                    if (!c.enabled) continue;
                    if (c.CompareTag("MainCamera")) return c;
                    if (first == null) first = c;
                }
                return first;
            }
        }
        public float orthographicSize { get => m_OrthographicSize; set => m_OrthographicSize = value; }
        public bool orthographic { get => m_Orthographic; set => m_Orthographic = value; }
        public float aspect => (float)Screen.width / Screen.height;

        // An orthographic projection centred on the camera: the screen's height spans twice the orthographic size.
        float PixelsPerUnit => Screen.height / (2f * m_OrthographicSize);
        /// <summary>
        /// The orthographic flag is not consulted: this orthographic mapping is used even when it
        /// is false, unlike Unity, which uses a perspective projection then.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            return new Vector3(Screen.width / 2f + local.x * PixelsPerUnit, Screen.height / 2f + local.y * PixelsPerUnit, local.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            var local = new Vector3((position.x - Screen.width / 2f) / PixelsPerUnit, (position.y - Screen.height / 2f) / PixelsPerUnit, position.z);
            return transform.TransformPoint(local);
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        [SerializeField] RenderMode m_RenderMode;
        [SerializeField] int m_SortingOrder;
        [SerializeField] string m_SortingLayerName = "Default";

        public RenderMode renderMode { get => m_RenderMode; set => m_RenderMode = value; }
        public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }
        public string sortingLayerName { get => m_SortingLayerName; set => m_SortingLayerName = value; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField] float m_Alpha = 1f;
        [SerializeField] bool m_Interactable = true;
        [SerializeField] bool m_BlocksRaycasts = true;

        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public bool blocksRaycasts { get => m_BlocksRaycasts; set => m_BlocksRaycasts = value; }
    }

    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material m_Material;
        [SerializeField] string m_SortingLayerName = "Default";
        [SerializeField] int m_SortingOrder;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Material material
        {
            get => m_Material ?? (m_Material = new Material { name = "Default Material" });
            set => m_Material = value;
        }
        public string sortingLayerName { get => m_SortingLayerName; set => m_SortingLayerName = value; }
        public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }
    }

    public sealed class SpriteRenderer : Renderer
    {
        [SerializeField] Sprite m_Sprite;
        [SerializeField] Color m_Color = Color.white;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Color color { get => m_Color; set => m_Color = value; }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class TrailRenderer : Renderer
    {
        [SerializeField] Color m_StartColor = Color.white, m_EndColor = Color.white;
        [SerializeField] float m_Time = 5f;

        public Color startColor { get => m_StartColor; set => m_StartColor = value; }
        public Color endColor { get => m_EndColor; set => m_EndColor = value; }
        public float time { get => m_Time; set => m_Time = value; }
        /// <summary>
        /// Empty: no trail points are kept, so there is nothing to clear; Unity removes the trail's
        /// points.
        /// </summary>
        public void Clear() { }
    }

    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        [SerializeField] ParticleSystemSimulationSpace m_SimulationSpace;
        [SerializeField] MinMaxCurve m_Rate = new MinMaxCurve(10f);
        [SerializeField] bool m_EmissionEnabled = true;
        [SerializeField] float m_Duration = 5f;
        [SerializeField] bool m_Loop = true;
        [SerializeField] Color m_StartColor = Color.white;
        [NonSerialized] bool playing;
        [NonSerialized] int emitted;

        [Serializable]
        public struct MinMaxCurve
        {
            [SerializeField] ParticleSystemCurveMode m_Mode;
            [SerializeField] float m_ConstantMin, m_ConstantMax;
            public MinMaxCurve(float constant) { m_Mode = ParticleSystemCurveMode.Constant; m_ConstantMin = m_ConstantMax = constant; }
            public MinMaxCurve(float min, float max) { m_Mode = ParticleSystemCurveMode.TwoConstants; m_ConstantMin = min; m_ConstantMax = max; }
            public ParticleSystemCurveMode mode { get => m_Mode; set => m_Mode = value; }
            public float constant { get => m_ConstantMax; set => m_ConstantMin = m_ConstantMax = value; }
            public float constantMin { get => m_ConstantMin; set => m_ConstantMin = value; }
            public float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        // Module views write through to their particle system, as in Unity.
        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.m_SimulationSpace; set => ps.m_SimulationSpace = value; }
            public float duration { get => ps.m_Duration; set => ps.m_Duration = value; }
            public bool loop { get => ps.m_Loop; set => ps.m_Loop = value; }
            public Color startColor { get => ps.m_StartColor; set => ps.m_StartColor = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.m_EmissionEnabled; set => ps.m_EmissionEnabled = value; }
            public MinMaxCurve rate { get => ps.m_Rate; set => ps.m_Rate = value; }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        /// <summary>
        /// The flag stays true until Stop, even for a system that does not loop and has passed its
        /// duration, where Unity stops it; Emit only adds to a count and makes no particles.
        /// </summary>
        public bool isPlaying => playing;

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            playing = true;
            if (withChildren) foreach (var c in Children()) c.Play(false);
        }
        public void Stop() => Stop(true);
        public void Stop(bool withChildren)
        {
            playing = false;
            if (withChildren) foreach (var c in Children()) c.Stop(false);
        }
        public void Emit(int count) => emitted += count;

        IEnumerable<ParticleSystem> Children()
        {
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true))
                if (ps != this) yield return ps;
        }
    }

    public sealed class ParticleSystemRenderer : Renderer { }

    public class Animator : Behaviour
    {
        [SerializeField] float m_Speed = 1f;
        [NonSerialized] readonly Dictionary<int, object> parameters = new Dictionary<int, object>();
        [NonSerialized] string state = "";

        public static int StringToHash(string name)
        {
            // This is an FNV-1a hash of the name, not Unity's algorithm, so numeric ids copied
            // from Unity will not match these.
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? "") h = (h ^ c) * 16777619;
                return (int)h;
            }
        }

        public float speed { get => m_Speed; set => m_Speed = value; }
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        /// <summary>
        /// A trigger stays set until ResetTrigger, as no state machine runs here to consume it as
        /// Unity's transitions do.
        /// </summary>
        public void SetTrigger(int id) => parameters[id] = true;
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => parameters[id] = false;
        public void SetBool(string name, bool value) => parameters[StringToHash(name)] = value;
        public bool GetBool(string name) => parameters.TryGetValue(StringToHash(name), out var v) && v is bool b && b;
        public void SetInteger(string name, int value) => parameters[StringToHash(name)] = value;
        public int GetInteger(string name) => parameters.TryGetValue(StringToHash(name), out var v) && v is int i ? i : 0;
        public void SetFloat(string name, float value) => parameters[StringToHash(name)] = value;
        public float GetFloat(string name) => parameters.TryGetValue(StringToHash(name), out var v) && v is float f ? f : 0f;
        /// <summary>
        /// Only the state name is recorded; layer and normalizedTime are ignored and no animation
        /// plays.
        /// </summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => state = stateName ?? "";
        internal string currentState => state;
    }

    public sealed class AudioSource : Behaviour
    {
        [SerializeField] AudioClip m_Clip;
        [SerializeField] float m_Volume = 1f, m_Pitch = 1f;
        [SerializeField] bool m_Mute, m_Loop;
        [NonSerialized] bool playing;
        [NonSerialized] float m_Time;

        public float time { get => m_Time; set => m_Time = Math.Max(0f, value); }
        public int timeSamples { get => (int)(m_Time * (m_Clip != null ? m_Clip.frequency : 44100)); set => m_Time = value / (float)(m_Clip != null ? m_Clip.frequency : 44100); }
        public AudioClip clip { get => m_Clip; set => m_Clip = value; }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public float pitch { get => m_Pitch; set => m_Pitch = value; }
        public bool mute { get => m_Mute; set => m_Mute = value; }
        public bool loop { get => m_Loop; set => m_Loop = value; }
        public bool isPlaying => playing && enabled && gameObject.activeInHierarchy;
        /// <summary>
        /// Play only sets a flag, when a clip is assigned, and time never advances, so isPlaying
        /// stays true until Stop or Pause even for a clip that does not loop, which Unity would
        /// stop at its end.
        /// </summary>
        public void Play() => playing = m_Clip != null;
        public void Stop() => playing = false;
        public void Pause() => playing = false;
        /// <summary>
        /// Both overloads are empty and no sound is recorded, while Unity plays the clip once
        /// alongside the source's own.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public class Collider2D : Behaviour { }

    public sealed class BoxCollider2D : Collider2D
    {
        [SerializeField] Vector2 m_Size = Vector2.one;
        public Vector2 size { get => m_Size; set => m_Size = value; }
    }

    // Remote settings come from Unity's service, which is not here: nothing is ever fetched.
    public static class RemoteSettings
    {
        public delegate void UpdatedEventHandler();
        public static event UpdatedEventHandler Updated;
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) { }
    }

    public static class QualitySettings
    {
        public static int masterTextureLimit { get; set; }
    }

    // There is no Java VM here: calls reach nothing and answer defaults; Java objects come back as inert stand-ins.
    // An object keeps what its setters and putExtra were given, so that starting an activity (the device's share
    // sheet) prints the intent it was started with; a static string field answers its own name.
    public class AndroidJavaObject : IDisposable
    {
        readonly string className;
        readonly List<string> settings = new List<string>();
        internal static string lastStartedActivity;
        public AndroidJavaObject(string className, params object[] args) { this.className = className; }
        public void Call(string methodName, params object[] args) => Record(methodName, args);
        public T Call<T>(string methodName, params object[] args) { Record(methodName, args); return Default<T>(methodName); }
        public void CallStatic(string methodName, params object[] args) { }
        public T CallStatic<T>(string methodName, params object[] args) => Default<T>(methodName);
        public T Get<T>(string fieldName) => Default<T>(fieldName);
        public T GetStatic<T>(string fieldName) => typeof(T) == typeof(string) ? (T)(object)fieldName : Default<T>(fieldName);
        public void Dispose() { }
        public override string ToString() => settings.Count == 0 ? className : className + " {" + string.Join(", ", settings) + "}";
        static T Default<T>(string member) => typeof(T) == typeof(AndroidJavaObject) ? (T)(object)new AndroidJavaObject(member) : default;

        void Record(string methodName, object[] args)
        {
            if (methodName == "startActivity" && args.Length > 0)
            {
                lastStartedActivity = args[0]?.ToString();
                Console.WriteLine("Android startActivity: " + lastStartedActivity);
            }
            else if (methodName == "putExtra" && args.Length == 2)
                settings.Add(args[0] + ": " + args[1]);
            else if (methodName.StartsWith("set") && args.Length == 1)
                settings.Add(methodName.Substring(3).ToLowerInvariant() + ": " + args[0]);
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className) { }
    }
}
