// Stand-in-only API, not part of Unity: what the player loop and the OS do for the game, run by a host program or a test
// (one call runs frames; Reset gives a fresh engine for the next test; Quit shuts the game down).
using System;
using System.Linq;

namespace UnityEngine
{
    public static class Host
    {
        // Real seconds each frame takes (60 frames a second by default).
        public static float FrameSeconds { get; set; } = 1f / 60f;
        public static bool HasQuit { get; private set; }

        // Raised by Reset after the engine's own state is fresh, for other stand-ins to clear theirs.
        public static event Action Resetting;
        // Raised at the start of each frame, after time and input moved on, before any Update.
        public static event Action FrameStarting;
        // Raised at the end of each frame, after destruction.
        public static event Action FrameEnded;

        // Runs frames: time and input move on, then Start, Update, delayed calls and coroutines, LateUpdate,
        // canvas and camera callbacks, end-of-frame coroutines, and the destruction asked for during the frame.
        public static void Frame(int count = 1)
        {
            if (Lifecycle.s_inFrame) throw new InvalidOperationException("Host.Frame called from inside a frame");
            for (int i = 0; i < count && !HasQuit; i++)
            {
                Time.Advance(FrameSeconds);
                Input.NextFrame();
                FrameStarting?.Invoke();
                Lifecycle.Frame();
                FrameEnded?.Invoke();
                if (Application.QuitRequested) Quit();
            }
        }

        // Runs frames until at least this much real (unscaled) time has passed.
        public static void FrameFor(float seconds)
        {
            float end = Time.unscaledTime + seconds - 1e-5f;
            do Frame(); while (Time.unscaledTime < end && !HasQuit);
        }

        // Runs frames until the condition holds (checked after each frame), at most maxFrames; says whether it held.
        public static bool FrameUntil(Func<bool> condition, int maxFrames = 600)
        {
            for (int i = 0; i < maxFrames && !HasQuit; i++)
            {
                Frame();
                if (condition()) return true;
            }
            return condition();
        }

        // Sends OnApplicationQuit to every active behaviour, raises Application.quitting, then destroys every object.
        public static void Quit()
        {
            if (HasQuit) return;
            HasQuit = true;
            Application.QuitRequested = true;
            Lifecycle.SendToAll("OnApplicationQuit");
            Application.RaiseQuitting();
            DestroyAll();
            Application.RaiseUnloading();
        }

        // Destroys every object and puts time, input, screen, application, system and cursor back to their defaults, for a fresh test.
        public static void Reset()
        {
            if (Lifecycle.s_inFrame) throw new InvalidOperationException("Host.Reset called from inside a frame");
            DestroyAll();
            Lifecycle.Clear();
            Time.Reset();
            Input.Reset();
            Screen.Reset();
            Application.Reset();
            SystemInfo.Reset();
            Cursor.Reset();
            GUIUtility.Reset();
            PlayerPrefs.Reset();
            RenderTexture.Reset();
            Shader.Reset();
            LayerMask.Reset();
            Camera.Reset();
            RenderSettings.Reset();
            Physics.Reset();
            ScreenCapture.Reset();
            Font.InstalledFonts.Clear();
            SceneManagement.SceneManager.Reset();
            Random.InitState(Environment.TickCount);
            FrameSeconds = 1f / 60f;
            HasQuit = false;
            UnitySynchronizationContext.Install();
            Resetting?.Invoke();
        }

        static void DestroyAll()
        {
            foreach (var go in Object.LiveObjects().OfType<GameObject>().Where(g => g.transform != null && g.transform.parent == null).ToList())
                if (Object.IsAlive(go)) go.DestroyNow();
            foreach (var o in Object.LiveObjects().ToList()) o.DestroyNow();
            Object.s_live.Clear();
            Lifecycle.Clear();
        }
    }
}
