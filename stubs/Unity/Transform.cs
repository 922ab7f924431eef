// Stand-in for UnityEngine's Transform and RectTransform, written from what the mod calls.
// Positions compose as in Unity: a point is scaled, rotated and offset by each parent in turn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps, for each transform, a parent link and an ordered list of children, and works out
    /// world position, rotation and scale by walking up through the parents. SetParent records the
    /// world values, relinks through EngineLoop.ChangeActivity, and then rewrites the local values
    /// so the world values stay the same. RectTransform adds anchors, pivot and sizeDelta, and
    /// works out its rect and corners from the parent RectTransform's rect.
    /// </summary>
    public class Transform : Component
    {
        [NonSerialized] internal Transform parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value);
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public Vector3 position
        {
            get => parentTransform is null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 lossyScale => parentTransform is null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        internal Vector3 TransformPoint(Vector3 local) => position + rotation * Vector3.Scale(lossyScale, local);

        internal Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 scale = lossyScale;
            Vector3 unrotated = Quaternion.Inverse(rotation) * (world - position);
            return new Vector3(Divide(unrotated.x, scale.x), Divide(unrotated.y, scale.y), Divide(unrotated.z, scale.z));
        }

        static float Divide(float value, float by) => by == 0f ? 0f : value / by;

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent != null && newParent.IsChildOf(this))
            {
                Debug.LogError($"Cannot make '{name}' a child of its own descendant '{newParent.name}'.");
                return;
            }
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            EngineLoop.ChangeActivity(gameObject, () => Link(newParent, -1));
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
            Vector3 parentScale = newParent is null ? Vector3.one : newParent.lossyScale;
            localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
        }

        // Moves this transform under newParent at index (-1: last) without touching local values.
        internal void Link(Transform newParent, int index)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            if (newParent is null) return;
            if (index < 0 || index > newParent.children.Count) index = newParent.children.Count;
            newParent.children.Insert(index, this);
        }

        // Roots have no siblings the mod can see, so they report 0.
        public int GetSiblingIndex() => parentTransform is null ? 0 : parentTransform.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            // A root keeps its place here whatever index is passed, whereas Unity reorders it
            // among the scene's root objects.
            if (parentTransform != null) Link(parentTransform, Math.Max(0, Math.Min(index, parentTransform.children.Count - 1)));
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        // True for the transform itself too, as in Unity.
        public bool IsChildOf(Transform ancestor)
        {
            for (Transform node = this; node != null; node = node.parentTransform)
                if (node == ancestor) return true;
            return false;
        }

        // A RectTransform replacing this one takes over its place, values and children.
        internal void TakeOver(Transform old)
        {
            localPosition = old.localPosition;
            localRotation = old.localRotation;
            localScale = old.localScale;
            Transform oldParent = old.parentTransform;
            if (oldParent != null)
            {
                int index = oldParent.children.IndexOf(old);
                oldParent.children[index] = this;
                parentTransform = oldParent;
            }
            foreach (Transform child in old.children)
            {
                child.parentTransform = this;
                children.Add(child);
            }
            old.children.Clear();
            old.parentTransform = null;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        Rect ParentRect => parentTransform is RectTransform parentRect ? parentRect.rect : new Rect(0f, 0f, 0f, 0f);

        // The size is the anchors' share of the parent's rect plus sizeDelta; the pivot sits at the local origin.
        public Rect rect
        {
            get
            {
                Rect parentRect = ParentRect;
                float width = parentRect.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float height = parentRect.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }

        // The pivot's offset from its anchor point in the parent's rect.
        Vector2 AnchorReference
        {
            get
            {
                Rect parentRect = ParentRect;
                float x = anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x;
                float y = anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y;
                return new Vector2(parentRect.x + parentRect.width * x, parentRect.y + parentRect.height * y);
            }
        }

        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x - AnchorReference.x, localPosition.y - AnchorReference.y);
            set => localPosition = new Vector3(AnchorReference.x + value.x, AnchorReference.y + value.y, localPosition.z);
        }

        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }
}
