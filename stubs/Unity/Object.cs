// Stand-in for UnityEngine's Object, ScriptableObject and Resources, written from what the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        // Every live object in creation order: FindObjectsOfTypeAll reads it, EngineLoop.Reset empties it.
        internal static readonly List<Object> Live = new List<Object>();

        [NonSerialized] string objectName = "";
        [NonSerialized] internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        internal void Register() => Live.Add(this);

        // Unity's null: a destroyed object compares equal to null and reads as false.
        static bool IsNull(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b)) return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        // Identity, so objects keep working as dictionary keys after they are destroyed.
        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => $"{name} ({GetType().FullName})";

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent);

        // Takes effect at the end of the current (or next) EngineLoop frame, as in Unity.
        public static void Destroy(Object obj)
        {
            if (obj) EngineLoop.DestroyLater(obj);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            T instance = (T)Activator.CreateInstance(typeof(T), true);
            instance.Register();
            return instance;
        }
    }

    public static class Resources
    {
        // Every live object of the type, inactive ones included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Object.Live.OfType<T>().Where(o => !o.destroyed).ToArray();
    }
}
