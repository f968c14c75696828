/*
 * Stand-in for the Unity player loop. AddComponent runs Awake (found by reflection, private or
 * not); each frame then runs Start once for new components (as a coroutine when it returns
 * IEnumerator), Update, and the running coroutines. A coroutine may yield null (next frame), an
 * IEnumerator (run nested) or a Coroutine (wait for it).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal Coroutine waitingFor;
        public bool isDone => stack.Count == 0;
    }

    public static class EngineLoop
    {
        public const float FrameSeconds = 1f / 30f;

        private static readonly List<MonoBehaviour> notStarted = new List<MonoBehaviour>();
        private static readonly List<Coroutine> running = new List<Coroutine>();

        internal static void Register(MonoBehaviour component)
        {
            lock (Object.liveComponents)
            {
                Object.liveComponents.Add(component);
                notStarted.Add(component);
            }
            Invoke(component, "Awake");
        }

        internal static Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine();
            coroutine.stack.Push(routine);
            Step(coroutine);
            if (!coroutine.isDone)
            {
                running.Add(coroutine);
            }
            return coroutine;
        }

        /// <summary>
        /// Runs one frame on the calling thread, which is the main thread for the scripts.
        /// </summary>
        public static void RunFrame()
        {
            Time.time += FrameSeconds;
            MonoBehaviour[] toStart, all;
            lock (Object.liveComponents)
            {
                toStart = notStarted.ToArray();
                notStarted.Clear();
                all = Object.liveComponents.ToArray();
            }
            foreach (var component in toStart)
            {
                if (Invoke(component, "Start") is IEnumerator routine)
                {
                    component.StartCoroutine(routine);
                }
            }
            foreach (var component in all)
            {
                Invoke(component, "Update");
            }
            foreach (var coroutine in running.ToArray())
            {
                Step(coroutine);
            }
            running.RemoveAll(c => c.isDone);
        }

        public static void RunFrames(int count)
        {
            for (var i = 0; i < count; i++)
            {
                RunFrame();
            }
        }

        /// <summary>
        /// Runs frames, a millisecond apart so that other threads can answer, until done is true;
        /// false when maxFrames ran first.
        /// </summary>
        public static bool RunUntil(Func<bool> done, int maxFrames = 5000)
        {
            for (var i = 0; i < maxFrames && !done(); i++)
            {
                RunFrame();
                Thread.Sleep(1);
            }
            return done();
        }

        private static void Step(Coroutine coroutine)
        {
            while (!coroutine.isDone)
            {
                if (coroutine.waitingFor != null && !coroutine.waitingFor.isDone)
                {
                    return;
                }
                coroutine.waitingFor = null;
                var top = coroutine.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    // As in Unity, a coroutine that throws is logged and stopped.
                    Console.Error.WriteLine(e);
                    coroutine.stack.Clear();
                    return;
                }
                if (!moved)
                {
                    coroutine.stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested:
                        coroutine.stack.Push(nested);
                        continue;
                    case Coroutine other:
                        coroutine.waitingFor = other;
                        continue;
                    default:
                        return;
                }
            }
        }

        private static object Invoke(MonoBehaviour component, string message)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var type = component.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, flags, Type.EmptyTypes);
                if (method != null)
                {
                    return method.Invoke(component, null);
                }
            }
            return null;
        }
    }
}
