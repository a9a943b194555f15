// Stand-in for UnityEngine's Time and its player loop (the Unity engine is not available here):
// the host runs frames of simulated time.
using System;

namespace UnityEngine
{
    public static class Time
    {
        // Simulated seconds since start; there is no wall clock.
        static double elapsed;

        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time => (float)elapsed;
        public static float unscaledTime => (float)elapsed;
        public static float realtimeSinceStartup => (float)elapsed;
        public static int frameCount { get; private set; }

        internal static double Elapsed => elapsed;

        internal static void Advance(float seconds)
        {
            elapsed += seconds;
            deltaTime = unscaledDeltaTime = seconds;
            frameCount++;
        }
    }

    // Host-only: the player loop, one frame of simulated time per call.
    public static class EngineHost
    {
        public const float FrameTime = 1f / 60f;

        public static void RunFrame()
        {
            Time.Advance(FrameTime);
            Input.BeginFrame();
            MonoBehaviour.RunStartAndUpdate();
            Coroutine.Resume(false);
            Playables.PlayableGraph.TickAll();
            Animator.TickAll();
            MonoBehaviour.RunLateUpdate();
            Coroutine.Resume(true);
            Object.FlushDestroys();
            Input.EndFrame();
        }

        // Frames until that much simulated time has passed.
        public static void Run(float seconds)
        {
            double end = Time.Elapsed + seconds - FrameTime / 2f;
            while (Time.Elapsed < end) RunFrame();
        }

        // Like Unity's console: a failing script is reported and the frame goes on.
        internal static void LogException(Exception e)
        {
            Console.WriteLine($"{e.GetType().Name}: {e.Message}\n{e.StackTrace}");
        }
    }
}
