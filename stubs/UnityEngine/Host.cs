// Stand-in of the Unity engine (UnityEngine.StandIn): the host API that the Player and the tests drive; not a Unity API.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.UI;

namespace UnityEngine.StandIn
{
    public static class Host
    {
        // Resets every engine state; fixedStep 0 runs in real time, > 0 advances all clocks by that step each frame.
        public static void Configure(string projectRoot, string dataDir, float fixedStep, params Assembly[] scriptAssemblies)
        {
            Engine.Reset(fixedStep);
            SceneLoader.Reset();
            ProjectSettings.Load(projectRoot, dataDir, scriptAssemblies);
            PlayerPrefs.Load();
            SystemInfo.Reset();
            Application.Reset();
            Input.Reset();
            Resources.Reset();
            Random.Reset();
            EventSystems.EventSystem.Reset();
            TouchScreenKeyboard.open = null;
            Screen.fullScreen = true;
            Screen.sleepTimeout = SleepTimeout.SystemSetting;
            quitting = false;
        }

        static bool quitting;

        public static void LoadFirstScene()
        {
            if (ProjectSettings.Scenes.Length == 0) throw new InvalidOperationException("ProjectSettings.json lists no scenes");
            SceneLoader.Load(0);
        }

        public static void Frame() => Engine.Frame();
        public static void MakeCurrent() => Engine.MakeCurrent();
        public static void RunFrames(int n)
        {
            for (int i = 0; i < n; i++) Engine.Frame();
        }
        public static bool RunUntil(Func<bool> condition, int maxFrames)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition()) return true;
                Engine.Frame();
            }
            return condition();
        }
        // Runs frames until that much time has passed (game time with a fixed step, real time otherwise).
        public static void Wait(float seconds)
        {
            if (Engine.fixedStep > 0f)
            {
                float end = Engine.unscaledTime + seconds - Engine.fixedStep * 0.001f;
                while (Engine.unscaledTime < end) Engine.Frame();
            }
            else
            {
                double end = Engine.clock.Elapsed.TotalSeconds + seconds;
                while (Engine.clock.Elapsed.TotalSeconds < end) Engine.Frame();
            }
        }

        public static float FixedStep => Engine.fixedStep;
        public static void PressKey(KeyCode key) => Input.Press(key);

        public static void Pause(bool paused)
        {
            Engine.Broadcast(s => s.OnApplicationPause, paused, true);
            Engine.Broadcast(s => s.OnApplicationFocus, !paused, true);
        }

        public static void Quit()
        {
            if (quitting) return;
            quitting = true;
            Engine.Broadcast(s => s.OnApplicationQuit, null, false);
            PlayerPrefs.Save();
        }

        public static bool QuitRequested => Application.quitRequested;
        public static bool Quitting => quitting;
        public static string LastOpenedUrl => Application.lastOpenedUrl;
        public static string LastStartedActivity => AndroidJavaObject.lastStartedActivity;

        public static TouchScreenKeyboard OpenKeyboard => TouchScreenKeyboard.open;
        public static void SubmitKeyboard(string text)
        {
            var k = TouchScreenKeyboard.open ?? throw new InvalidOperationException("no on-screen keyboard is open");
            k.text = text;
            k.Close(TouchScreenKeyboard.Status.Done);
        }
        public static void CancelKeyboard() => TouchScreenKeyboard.open?.Close(TouchScreenKeyboard.Status.Canceled);

        // A tap on the button: its onClick runs only if it is active, enabled and interactable.
        public static bool Click(Button button)
        {
            if (button == null || !button.IsActive() || !button.IsInteractable()) return false;
            button.onClick.Invoke();
            return true;
        }
        // The user types the whole text into the field and submits it.
        public static bool Type(InputField field, string text)
        {
            if (field == null || !field.IsActive() || !field.IsInteractable()) return false;
            field.Type(text);
            return true;
        }

        public static IEnumerable<GameObject> RootObjects() => Engine.AllRoots();
        public static string ActiveSceneName => Engine.ActiveScene.name;

        public static event Action<LogType, string> Logged
        {
            add => Debug.logged += value;
            remove => Debug.logged -= value;
        }
        public static bool PrintLogs
        {
            get => Debug.print;
            set => Debug.print = value;
        }
    }
}
