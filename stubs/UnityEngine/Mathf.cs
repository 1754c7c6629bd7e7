// Stand-in for UnityEngine's Mathf and Time (host stand-in, not Unity's code).
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
    }

    // Moves only with the host harness's frame loop; a new host in the same process carries on from where the
    // last one stopped, so the mod's static timers never see the clock go back. Like the engine, the clock is
    // summed in double and only read out as float, so frame times do not drift as the clock grows.
    public static class Time
    {
        private static double _time;

        public static float deltaTime { get; internal set; }
        public static float time => (float)_time;
        public static float realtimeSinceStartup => (float)_time;
        public static int frameCount { get; internal set; }

        internal static void Reset() { deltaTime = 0f; }

        internal static void Advance(float dt)
        {
            deltaTime = dt; _time += dt; frameCount++;
        }
    }
}
