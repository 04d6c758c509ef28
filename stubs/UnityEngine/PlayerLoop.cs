// Stand-in for the Unity engine's player loop: the one call that Unity has no public form of is RunFrame,
// which the host (the example, the tests) calls once a frame, having set Time.deltaTime.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal object waitingFor;
        internal bool done;
    }

    public sealed class WaitForEndOfFrame
    {
    }

    public static class Time
    {
        public static float deltaTime { get; set; }
    }

    public static class PlayerLoop
    {
        private static readonly List<MonoBehaviour> starting = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();

        // one frame: Awake and Start for new behaviours, Update, coroutines that yielded null or a finished
        // coroutine, then those that wait for the end of the frame
        public static void RunFrame()
        {
            var newBehaviours = starting.ToArray();
            starting.Clear();
            foreach (var behaviour in newBehaviours)
            {
                behaviour.SendMessage("Awake");
            }
            foreach (var behaviour in newBehaviours)
            {
                behaviours.Add(behaviour);
                if (behaviour.SendMessage("Start") is IEnumerator routine)
                {
                    Start(behaviour, routine);
                }
            }

            foreach (var behaviour in behaviours.ToArray())
            {
                behaviour.SendMessage("Update");
            }

            Resume(waitingFor => waitingFor == null || waitingFor is Coroutine { done: true });
            Resume(waitingFor => waitingFor is WaitForEndOfFrame);
        }

        internal static void Add(MonoBehaviour behaviour)
        {
            starting.Add(behaviour);
        }

        internal static void Remove(MonoBehaviour behaviour)
        {
            starting.Remove(behaviour);
            behaviours.Remove(behaviour);
            coroutines.RemoveAll(coroutine => coroutine.owner == behaviour);
        }

        // runs the routine up to its first yield
        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        private static void Resume(System.Predicate<object> ready)
        {
            foreach (var coroutine in coroutines.ToArray())
            {
                if (coroutines.Contains(coroutine) && ready(coroutine.waitingFor))
                {
                    Step(coroutine);
                }
            }
        }

        private static void Step(Coroutine coroutine)
        {
            if (coroutine.routine.MoveNext())
            {
                coroutine.waitingFor = coroutine.routine.Current;
            }
            else
            {
                coroutine.done = true;
                coroutines.Remove(coroutine);
            }
        }
    }
}
