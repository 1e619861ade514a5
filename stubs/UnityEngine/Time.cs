// Stands in for Unity's UnityEngine.Time: frame count and scaled/unscaled clocks, advanced by Host.Frame.
using System;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static double timeAsDouble => time;
        public static float unscaledTime { get; private set; }
        public static double unscaledTimeAsDouble => unscaledTime;
        static float s_deltaTime;
        // Inside FixedUpdate this is the fixed step, as in Unity.
        public static float deltaTime { get => s_inFixed ? fixedDeltaTime : s_deltaTime; private set => s_deltaTime = value; }
        public static float unscaledDeltaTime { get; private set; }
        public static float smoothDeltaTime => deltaTime;
        public static float realtimeSinceStartup { get; private set; }
        public static double realtimeSinceStartupAsDouble => realtimeSinceStartup;
        public static float timeSinceLevelLoad => time - s_levelLoadTime;
        public static float fixedTime { get; private set; }
        public static float fixedUnscaledTime => unscaledTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static int frameCount { get; private set; }
        public static int renderedFrameCount => frameCount;
        static bool s_inFixed;
        public static bool inFixedTimeStep => s_inFixed;

        // How many fixed steps are due this frame (the fixed clock catches up with the scaled clock, at most maximumDeltaTime's worth).
        internal static int FixedStepsDue()
        {
            if (fixedDeltaTime <= 0f) return 0;
            float target = Math.Min(time, fixedTime + maximumDeltaTime);
            int n = 0;
            while (fixedTime + fixedDeltaTime <= target + 1e-6f && n < 1000) { fixedTime += fixedDeltaTime; n++; }
            if (time - fixedTime > maximumDeltaTime) fixedTime = time;  // a backlog beyond that is dropped
            return n;
        }
        internal static void EnterFixed(bool on) => s_inFixed = on;
        public static int captureFramerate { get; set; }
        public static float captureDeltaTime { get; set; }

        static float s_timeScale = 1f;
        public static float timeScale
        {
            get => s_timeScale;
            set => s_timeScale = value < 0f ? 0f : value;
        }

        static float s_levelLoadTime;
        internal static void MarkLevelLoad() => s_levelLoadTime = time;

        // Starts a new frame that took `seconds` of real time.
        internal static void Advance(float seconds)
        {
            frameCount++;
            unscaledDeltaTime = seconds;
            deltaTime = seconds * s_timeScale;
            unscaledTime += seconds;
            realtimeSinceStartup += seconds;
            time += deltaTime;
        }

        // Real time passing outside a frame (loading, waiting).
        internal static void PassRealTime(float seconds) => realtimeSinceStartup += seconds;

        // The clocks and the frame count run on, as they do for the life of a process: a plugin's
        // statics that outlive a session never see time go back.
        internal static void Reset()
        {
            unscaledDeltaTime = 0f;
            s_deltaTime = 0f;
            s_inFixed = false;
            s_timeScale = 1f;
            s_levelLoadTime = time;
            fixedDeltaTime = 0.02f;
            maximumDeltaTime = 0.3333333f;
            captureFramerate = 0;
            captureDeltaTime = 0f;
        }
    }
}
