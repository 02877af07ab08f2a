// Stand-in for the Unity engine (UnityEngine.Events): UnityEvent and UnityAction.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> listeners = new List<Delegate>();

        // Instantiate: listeners on objects inside the cloned hierarchy follow to the clones.
        internal void CopyListenersFrom(UnityEventBase source, Dictionary<object, object> map)
        {
            // Listeners added with AddListener are copied too; Unity's Instantiate carries over
            // only persistent listeners, not runtime ones.
            foreach (Delegate d in source.listeners)
            {
                if (d.Target != null && map.TryGetValue(d.Target, out object clone) && !d.Method.IsStatic)
                    listeners.Add(Delegate.CreateDelegate(d.GetType(), clone, d.Method));
                else
                    listeners.Add(d);
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (Delegate d in listeners.ToArray()) ((UnityAction)d)(); }
    }
}
