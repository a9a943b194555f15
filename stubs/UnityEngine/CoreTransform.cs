// Stand-in for UnityEngine's Transform and RectTransform (the Unity engine is not available here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform()
        {
        }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get { return parentTransform; }
            set { SetParent(value); }
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentTransform)) return;
            for (Transform t = p; t != null; t = t.parentTransform)
            {
                if (ReferenceEquals(t, this))
                {
                    Console.WriteLine($"Can't parent '{name}' under its own child '{p.name}'.");
                    return;
                }
            }
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            Detach();
            parentTransform = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 over = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Divide(scale.x, over.x), Divide(scale.y, over.y), Divide(scale.z, over.z));
            }
            // Moving under an (in)active parent may switch the scripts on or off.
            gameObject.RefreshTree();
        }

        internal void Detach()
        {
            parentTransform?.children.Remove(this);
            parentTransform = null;
        }

        public Vector3 position
        {
            get { return parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition); }
            set { localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parentTransform == null ? localRotation : parentTransform.rotation * localRotation; }
            set { localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }

        // Scales multiplied down the chain, ignoring skew as Unity's lossyScale does.
        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentTransform == null ? p : parentTransform.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            if (parentTransform != null) point = parentTransform.InverseTransformPoint(point);
            Vector3 v = Quaternion.Inverse(localRotation) * (point - localPosition);
            return new Vector3(Divide(v.x, localScale.x), Divide(v.y, localScale.y), Divide(v.z, localScale.z));
        }

        // A zero scale has no inverse; it maps to 0 rather than infinity.
        static float Divide(float value, float by) => by == 0f ? 0f : value / by;

        public void LookAt(Vector3 worldPosition)
        {
            Vector3 direction = worldPosition - position;
            if (direction != Vector3.zero) rotation = Quaternion.LookRotation(direction, Vector3.up);
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        // A path of child names separated by '/', inactive children included.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentTransform)
            {
                if (ReferenceEquals(t, p)) return true;
            }
            return false;
        }

        public void SetAsLastSibling()
        {
            // A root transform keeps its place in this stub, unlike Unity, which moves it to the
            // end of the scene's root objects.
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Add(this);
        }

        // The children as they are now, so the loop may destroy or move them.
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        internal virtual void CopyLocal(Transform from)
        {
            localPosition = from.localPosition;
            localRotation = from.localRotation;
            localScale = from.localScale;
        }

        internal override void DestroyNow()
        {
            Console.WriteLine($"Can't destroy Transform component of '{name}'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
        }
    }

    public sealed class RectTransform : Transform
    {
        /// <summary>
        /// The anchors only store their values in this stub: no position or size is worked out from
        /// them. In Unity, stretched anchors make rect follow the parent's size.
        /// </summary>
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        // The offset from the anchor, taken as the local position in the parent's plane.
        public Vector2 anchoredPosition
        {
            // Anchors and pivot take no part here, unlike Unity, which measures the anchored
            // position from the anchor reference point in the parent's rect.
            get { return localPosition; }
            set { localPosition = new Vector3(value.x, value.y, localPosition.z); }
        }

        // In the rect's own space: the pivot sits at the origin.
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        internal override void CopyLocal(Transform from)
        {
            base.CopyLocal(from);
            var r = (RectTransform)from;
            anchorMin = r.anchorMin;
            anchorMax = r.anchorMax;
            pivot = r.pivot;
            sizeDelta = r.sizeDelta;
        }
    }
}
