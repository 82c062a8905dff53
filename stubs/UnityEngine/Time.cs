// Stand-in for the Unity engine: Time, driven by Engine.Frame as a virtual clock (nothing reads the wall clock).
using System;

namespace UnityEngine
{
    public static class Time
    {
        internal static double s_Time, s_FixedTime, s_Unscaled, s_Realtime;
        internal static float s_Delta, s_UnscaledDelta;
        internal static bool s_InFixed;
        static int s_FrameCount;
        static float s_TimeScale = 1f, s_FixedDelta = 0.02f, s_MaxDelta = 1f / 3f;

        internal static void BeginFrame(float dt)
        {
            if (dt < 0 || float.IsNaN(dt)) dt = 0;
            s_FrameCount++;
            s_UnscaledDelta = dt;
            s_Unscaled += dt;
            // Real time advances only by each frame's delta here; Unity reads the wall clock,
            // which also moves between frames.
            s_Realtime += dt;
            s_Delta = Math.Min(dt, s_MaxDelta) * s_TimeScale;
            s_Time += s_Delta;
        }

        internal static void ResetAll()
        {
            s_Time = s_FixedTime = s_Unscaled = s_Realtime = 0;
            s_Delta = s_UnscaledDelta = 0;
            s_InFixed = false; s_FrameCount = 0;
            s_TimeScale = 1f; s_FixedDelta = 0.02f; s_MaxDelta = 1f / 3f;
        }

        public static float time => (float)timeAsDouble;
        public static double timeAsDouble => s_InFixed ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixed ? s_FixedDelta : s_Delta;
        public static float unscaledTime => (float)s_Unscaled;
        public static float unscaledDeltaTime => s_InFixed ? s_FixedDelta : s_UnscaledDelta;
        public static float realtimeSinceStartup => (float)s_Realtime;
        public static double realtimeSinceStartupAsDouble => s_Realtime;
        public static int frameCount => s_FrameCount;
        public static float timeScale
        {
            get => s_TimeScale;
            set { if (value < 0 || float.IsNaN(value)) throw new ArgumentException("Time.timeScale can't be negative."); s_TimeScale = value; }
        }
        public static float fixedDeltaTime { get => s_FixedDelta; set => s_FixedDelta = Math.Max(0.0001f, value); }
    }
}
