// Stand-in for UnityEngine's Object.Instantiate copying, written from what the mod calls: a clone of a
// whole hierarchy whose component fields are copied by reflection, with references to objects inside
// the copied hierarchy pointed at their copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent)
        {
            if (!original) throw new ArgumentException("The object to instantiate is null or destroyed.");
            var map = new Dictionary<Object, Object>();
            GameObject sourceRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceRoot is null)
            {
                // Not part of a hierarchy (a ScriptableObject): a field-by-field copy.
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                copy.Register();
                return copy;
            }

            GameObject root = CloneTree(sourceRoot, map);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
            root.name = sourceRoot.name + "(Clone)";
            // Local position, rotation and scale are kept relative to the new parent.
            if (parent != null) root.transform.Link(parent, -1);
            EngineLoop.Wake(root);
            return original is GameObject ? root : map[original];
        }

        // Objects and components only; fields are copied once every copy exists.
        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform.GetType(), source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component component in source.components)
            {
                if (component is Transform) continue;
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(clone);
                map[component] = clone;
            }
            foreach (Transform child in source.transform.children)
                CloneTree(child.gameObject, map).transform.Link(copy.transform, -1);
            return copy;
        }

        // Fields declared below Component; [NonSerialized] ones keep the copy's own constructor value.
        static void CopyFields(Object source, Object target, Dictionary<Object, Object> map)
        {
            for (Type type = source.GetType(); type != typeof(Component) && type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (TryCopy(field.GetValue(source), map, out object value)) field.SetValue(target, value);
                }
            }
        }

        // False means "keep the copy's own value": events and delegates carry runtime listeners,
        // which Unity does not copy either.
        static bool TryCopy(object value, Dictionary<Object, Object> map, out object copy)
        {
            copy = value;
            switch (value)
            {
                case null: return true;
                case Object o:
                    copy = map.TryGetValue(o, out Object mapped) ? mapped : o;
                    return true;
                case UnityEvent _:
                case Delegate _:
                    return false;
                case Array array:
                    Array newArray = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++)
                        if (TryCopy(array.GetValue(i), map, out object element)) newArray.SetValue(element, i);
                    copy = newArray;
                    return true;
            }
            Type type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                    list.Add(TryCopy(item, map, out object element) ? element : null);
                copy = list;
            }
            return true;
        }
    }
}
