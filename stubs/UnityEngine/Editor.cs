// Stand-in for Unity's editor API, written from the scripts' calls (not Unity's code):
// StandInLoop.EditorUpdate moves the clock and raises update.
using System;

namespace UnityEditor
{
    public static class EditorApplication
    {
        public delegate void CallbackFunction();

        public static CallbackFunction update;

        public static double timeSinceStartup { get; internal set; }
    }

    // StandInLoop.EditorUpdate runs the static constructor of each type marked with it, once.
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class InitializeOnLoadAttribute : Attribute
    {
    }
}
