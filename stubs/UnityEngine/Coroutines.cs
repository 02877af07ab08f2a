// Stand-in for the Unity engine (UnityEngine): coroutines and their yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal int lastFrame;
        internal float resumeAt = -1f;
        internal bool waitFixed;
        internal Coroutine waitingFor;
    }

    internal static class Coroutines
    {
        internal static readonly List<Coroutine> all = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner.isDestroyed || !owner.go.activeInHierarchy)
            {
                // Unity logs this message as an error. Here it is printed through Debug.Log like
                // any other message.
                Debug.Log("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            all.Add(c);
            Advance(c);
            return c;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in all.ToArray()) if ((object)c.owner == owner) Finish(c);
        }

        static void Finish(Coroutine c)
        {
            c.done = true;
            c.stack.Clear();
            all.Remove(c);
        }

        // Runs the routine until its next yield and records what it waits for.
        static void Advance(Coroutine c)
        {
            c.lastFrame = Engine.frame;
            c.resumeAt = -1f;
            c.waitFixed = false;
            c.waitingFor = null;
            while (!c.done && c.stack.Count > 0)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(c); return; }
                if (c.done) return;
                if (!more)
                {
                    c.stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
                if (y is Coroutine other) { if (other.done) continue; c.waitingFor = other; return; }
                if (y is WaitForSeconds w) { c.resumeAt = Time.time + w.seconds; return; }
                if (y is WaitForFixedUpdate) { c.waitFixed = true; return; }
                return;
            }
            Finish(c);
        }

        static bool Runnable(Coroutine c) => !c.done && Object.Alive(c.owner) && c.owner.go.activeInHierarchy;

        internal static void ResumeFixed()
        {
            foreach (Coroutine c in all.ToArray())
                if (Runnable(c) && c.waitFixed && c.lastFrame < Engine.frame) Advance(c);
        }

        internal static void ResumeFrame()
        {
            foreach (Coroutine c in all.ToArray())
            {
                if (!Runnable(c) || c.waitFixed || c.lastFrame >= Engine.frame) continue;
                if (c.waitingFor != null) { if (c.waitingFor.done) Advance(c); continue; }
                if (c.resumeAt >= 0f && Time.time < c.resumeAt - 1e-4f) continue;
                Advance(c);
            }
        }
    }
}
