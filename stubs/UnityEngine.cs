// Stand-in for the Unity engine, which can't be had here: only what the plugin and the host call.
// The host creates a component (Awake runs, as AddComponent does), destroys it (OnDestroy runs)
// and steps frames; a step moves the clock on and resumes every coroutine whose wait is over.
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Routine;
        internal double ResumeAt;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Routine = routine; }
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float time) { Seconds = time; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
    }

    public class MonoBehaviour
    {
        private static readonly List<Coroutine> Running = new List<Coroutine>();
        private static double _clock;

        public static T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T();
            component.Message("Awake");
            return component;
        }

        public static void Destroy(MonoBehaviour component)
        {
            Running.RemoveAll(c => c.Owner == component);
            component.Message("OnDestroy");
        }

        /// <summary>One frame, <paramref name="seconds"/> after the last one.</summary>
        public static void StepFrame(float seconds)
        {
            _clock += seconds;
            foreach (Coroutine coroutine in Running.ToArray())
                if (Running.Contains(coroutine) && coroutine.ResumeAt <= _clock) Advance(coroutine);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            Running.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => Running.Remove(routine);

        private static void Advance(Coroutine coroutine)
        {
            if (!coroutine.Routine.MoveNext()) { Running.Remove(coroutine); return; }
            coroutine.ResumeAt = _clock + (coroutine.Routine.Current is WaitForSecondsRealtime wait ? wait.Seconds : 0);
        }

        private void Message(string name) =>
            GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }
}
