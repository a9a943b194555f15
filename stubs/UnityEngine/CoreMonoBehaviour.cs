// Stand-in for UnityEngine's MonoBehaviour, its messages and coroutines (the Unity engine is not
// available here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        // Live scripts in creation order, for Start, Update and LateUpdate.
        internal static readonly List<MonoBehaviour> all = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        bool awoken;
        bool onEnabled;
        bool started;
        bool dying;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (destroyed || !gameObject.activeInHierarchy)
            {
                Console.WriteLine($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            return Coroutine.Start(this, routine);
        }

        internal void StopAllCoroutines() => Coroutine.StopAll(this);

        // Awake the first time the object is active, then OnEnable/OnDisable whenever being active
        // and enabled changes. Leaving the active hierarchy stops the coroutines.
        internal void Refresh()
        {
            if (destroyed) return;
            bool live = !dying && gameObject.activeInHierarchy;
            if (!live) StopAllCoroutines();
            if (live && !awoken)
            {
                awoken = true;
                Send("Awake");
                live = !dying && !destroyed && gameObject.activeInHierarchy;
            }
            bool on = live && isEnabled;
            if (on == onEnabled) return;
            // Set first, so a handler that toggles the object again doesn't repeat the message.
            onEnabled = on;
            Send(on ? "OnEnable" : "OnDisable");
        }

        internal void SendDestroy()
        {
            StopAllCoroutines();
            if (awoken) Send("OnDestroy");
        }

        internal override void DestroyNow()
        {
            dying = true;
            Refresh();
            SendDestroy();
            base.DestroyNow();
        }

        // Messages are found by name, whatever their visibility, also on base classes.
        internal object Send(string message)
        {
            Type type = GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, flags, null, Type.EmptyTypes, null);
                }
                messages[(type, message)] = method;
            }
            if (method == null) return null;
            try
            {
                return method.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                EngineHost.LogException(e.InnerException);
                return null;
            }
        }

        // Frame step 3: Start for the scripts not yet started, then Update.
        internal static void RunStartAndUpdate()
        {
            all.RemoveAll(b => b.destroyed);
            MonoBehaviour[] scripts = all.ToArray();
            foreach (MonoBehaviour b in scripts)
            {
                if (b.started || !b.onEnabled || b.destroyed) continue;
                b.started = true;
                // Start may be a coroutine.
                if (b.Send("Start") is IEnumerator routine) b.StartCoroutine(routine);
            }
            RunMessage(scripts, "Update");
        }

        // Frame step 7.
        internal static void RunLateUpdate() => RunMessage(all.ToArray(), "LateUpdate");

        static void RunMessage(MonoBehaviour[] scripts, string message)
        {
            foreach (MonoBehaviour b in scripts)
            {
                if (b.started && b.onEnabled && !b.destroyed) b.Send(message);
            }
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    // Subclasses (asset loads) set isDone when their work is complete.
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    // A running coroutine: a stack of routines, the top one running, each below waiting for the
    // one above it to finish.
    public sealed class Coroutine : YieldInstruction
    {
        static readonly List<Coroutine> running = new List<Coroutine>();

        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> routines = new Stack<IEnumerator>();
        object waitingFor;
        int since;
        bool done;

        Coroutine(MonoBehaviour owner)
        {
            this.owner = owner;
        }

        // Runs at once up to the first yield, as in Unity.
        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner);
            c.routines.Push(routine);
            running.Add(c);
            c.Step();
            return c;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in running)
            {
                if (c.owner == owner) c.done = true;
            }
        }

        // Frame step 4 (endOfFrame false) and step 8 (true): resumes the coroutines whose wait is
        // over. A yield of null or an operation waits at least until the next frame.
        internal static void Resume(bool endOfFrame)
        {
            foreach (Coroutine c in running.ToArray())
            {
                if (c.done) continue;
                if (!c.Live()) c.done = true;
                else if (c.waitingFor is WaitForEndOfFrame ? endOfFrame : !endOfFrame && c.Ready()) c.Step();
            }
            running.RemoveAll(c => c.done);
        }

        // Coroutines waiting for this one go on at once, as in Unity.
        void Finish()
        {
            done = true;
            foreach (Coroutine c in running.ToArray())
            {
                if (!c.done && c.waitingFor == this && c.Live()) c.Step();
            }
        }

        bool Live() => !owner.destroyed && owner.gameObject.activeInHierarchy;

        bool Ready()
        {
            if (Time.frameCount <= since) return false;
            if (waitingFor is Coroutine other) return other.done;
            if (waitingFor is AsyncOperation operation) return operation.isDone;
            return true;
        }

        // Runs until the next wait; a yielded IEnumerator runs nested, in the same frame.
        void Step()
        {
            while (!done)
            {
                IEnumerator top = routines.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    EngineHost.LogException(e);
                    Finish();
                    return;
                }
                if (!more)
                {
                    routines.Pop();
                    if (routines.Count == 0) Finish();
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    routines.Push(nested);
                    continue;
                }
                waitingFor = top.Current;
                since = Time.frameCount;
                return;
            }
        }
    }
}
