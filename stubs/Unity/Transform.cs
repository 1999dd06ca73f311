// Stand-in for Unity: the transform hierarchy of the engine surface the game calls (UnityEngine can't be had here).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        internal Transform above;
        internal readonly List<Transform> children = new();
        Vector3 lp, ls = new Vector3(1, 1, 1);
        Quaternion lr = new Quaternion(0, 0, 0, 1);
        /// <summary>Transforms whose pose or parent changed since physics last looked, for it to place their colliders anew.</summary>
        internal static readonly List<Transform> moved = new();
        internal bool stirred;

        internal List<Transform> Siblings => above?.children ?? Host.roots;

        public Vector3 position
        {
            get => above is null ? lp : above.TransformPoint(lp);
            set { lp = above is null ? value : above.InverseTransformPoint(value); Moved(); }
        }
        public Vector3 localPosition { get => lp; set { lp = value; Moved(); } }
        public Quaternion rotation
        {
            get => above is null ? lr : above.rotation * lr;
            set { lr = above is null ? value : Quaternion.Inverse(above.rotation) * value; Moved(); }
        }
        public Quaternion localRotation { get => lr; set { lr = value; Moved(); } }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localScale { get => ls; set { ls = value; Moved(); } }
        /// <summary>
        /// World scale here is the plain per-axis product of each ancestor's local scale, so
        /// rotation is ignored. Unity's lossyScale also takes rotation into account, so the two
        /// differ when a rotated parent has unequal axis scales. For example, a parent with scale
        /// (2,1,1) rotated 90° about z, holding a child with scale (1,1,1), gives (2,1,1) here,
        /// while in Unity the stretch falls on the child's y axis.
        /// </summary>
        public Vector3 lossyScale => above is null ? ls : Vector3.Scale(above.lossyScale, ls);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Transform parent { get => above; set => SetParent(value, true); }
        public Transform GetChild(int index) => children[index];
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
                if ((t = t.children.Find(c => c.go.name == part)) is null) return null;
            return t;
        }
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, above) || parent is not null && parent.IsChildOf(this)) return;
            var (p, r, s) = worldPositionStays ? (position, rotation, lossyScale) : default;
            bool was = go.activeInHierarchy;
            Siblings.Remove(this);
            above = parent;
            Siblings.Add(this);
            Moved();
            if (worldPositionStays)
            {
                ls = parent is null ? s : Div(s, parent.lossyScale);
                SetPositionAndRotation(p, r);
            }
            Host.Activation(go, was);
        }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            lp = localPosition;
            lr = localRotation;
            Moved();
        }
        public Vector3 TransformPoint(Vector3 position)
        {
            var v = lp + lr * Vector3.Scale(ls, position);
            return above is null ? v : above.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            if (above is not null) position = above.InverseTransformPoint(position);
            return Div(Quaternion.Inverse(lr) * (position - lp), ls);
        }
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 TransformVector(Vector3 vector)
        {
            var v = lr * Vector3.Scale(ls, vector);
            return above is null ? v : above.TransformVector(v);
        }
        public int GetSiblingIndex() => Siblings.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            var siblings = Siblings;
            siblings.Remove(this);
            siblings.Insert(Math.Clamp(index, 0, siblings.Count), this);
        }
        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t is not null; t = t.above) if (ReferenceEquals(t, parent)) return true;
            return false;
        }
        public Matrix4x4 localToWorldMatrix => above is null ? Matrix4x4.TRS(lp, lr, ls) : above.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls);
        public void Rotate(float xAngle, float yAngle, float zAngle)
        {
            lr *= Quaternion.Euler(xAngle, yAngle, zAngle);
            Moved();
        }
        /// <summary>
        /// The stub enumerates a copy of the child list made when enumeration starts, so
        /// reparenting or removing children inside a foreach still visits every original child.
        /// Unity reads the live child list by index instead, so such changes during the loop can
        /// make it skip children.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        internal static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);

        internal void Moved()
        {
            if (stirred) return;
            stirred = true;
            moved.Add(this);
        }

        /// <summary>Takes another transform's local pose (and rect), for a copy.</summary>
        internal void CopyPose(Transform from)
        {
            (lp, lr, ls) = (from.lp, from.lr, from.ls);
            Moved();
            if (from is RectTransform rect) ((RectTransform)this).CopyRect(rect);
        }

        /// <summary>Puts a RectTransform in this one's place, with its pose, parent and children.</summary>
        internal RectTransform ToRect()
        {
            var rect = new RectTransform { go = go, above = above, lp = lp, lr = lr, ls = ls };
            rect.children.AddRange(children);
            foreach (var child in children) child.above = rect;
            Siblings[GetSiblingIndex()] = rect;
            go.components[go.components.IndexOf(this)] = rect;
            go.tr = rect;
            destroyed = true;
            rect.Moved();
            return rect;
        }
    }
    public sealed partial class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        internal void CopyRect(RectTransform from) =>
            (anchorMin, anchorMax, anchoredPosition, sizeDelta, pivot) = (from.anchorMin, from.anchorMax, from.anchoredPosition, from.sizeDelta, from.pivot);
    }
}
