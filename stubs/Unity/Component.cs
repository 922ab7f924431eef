// Stand-in for UnityEngine's Component, Behaviour, MonoBehaviour and Coroutine, written from what the mod calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;

        public GameObject gameObject => owner;

        public Transform transform => owner?.transform;

        public override string name { get => owner?.name; set { if (owner != null) owner.name = value; } }

        // UI components live on a RectTransform, as Unity's UI requires.
        internal virtual bool RequiresRectTransform => false;

        public T GetComponent<T>() => owner.GetComponent<T>();

        public T[] GetComponents<T>() => owner.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (this is MonoBehaviour behaviour) EngineLoop.EnabledChanged(behaviour);
            }
        }

        internal bool isActiveAndEnabled => isEnabled && owner != null && owner.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken;
        [NonSerialized] internal bool started;

        // Runs the routine at once up to its first yield; EngineLoop.RunFrame resumes it after Update.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (owner == null || !owner.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because '{name}' is inactive.");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            EngineLoop.Coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        /// <summary>
        /// Internal here, while Unity's MonoBehaviour.StopAllCoroutines is public. It only marks
        /// each of this behaviour's coroutines as done, and EngineLoop.RunFrame removes them from
        /// the list on its next pass.
        /// </summary>
        internal void StopAllCoroutines()
        {
            foreach (Coroutine coroutine in EngineLoop.Coroutines)
                if (coroutine.Owner == this) coroutine.Done = true;
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool Done;
        internal int ResumeFrame;
        Coroutine waitingFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            stack.Push(routine);
        }

        internal bool IsDue => !Done && ResumeFrame <= EngineLoop.Frame && (waitingFor == null || waitingFor.Done);

        internal void Step()
        {
            waitingFor = null;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                    break;
                }
                if (!more) { stack.Pop(); continue; }
                object yielded = top.Current;
                // A yielded routine runs nested; the outer one continues when it ends.
                if (yielded is IEnumerator nested) { stack.Push(nested); continue; }
                waitingFor = yielded as Coroutine;
                // null (and anything else) waits for the next frame.
                ResumeFrame = EngineLoop.Frame + 1;
                return;
            }
            Done = true;
        }
    }
}
