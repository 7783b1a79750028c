// Stand-in for Unity's Transform hierarchy and RectTransform: not the real UnityEngine.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// Local position, rotation and scale; world values are composed through the parents.
    public partial class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new();
        internal Vector3 localPositionValue, localScaleValue = Vector3.one;
        internal Quaternion localRotationValue = Quaternion.identity;

        public Transform root { get { Transform t = this; while (t.parentTransform is not null) t = t.parentTransform; return t; } }
        /// <summary>
        /// Walks a copy of the child list, so children that are reparented during a foreach are all
        /// still visited; Unity's enumerator reads the live child list by index and skips some of
        /// them in that case.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        /// A direct child by name, or a path of names separated by '/'.
        public Transform Find(string name)
        {
            Transform t = this;
            foreach (string part in name.Split('/'))
                if ((t = t.children.Find(c => c.name == part)) is null) return null;
            return t;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t is not null; t = t.parentTransform) if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, this) || parent is not null && parent.IsChildOf(this)) return;
            Vector3 position = this.position, scale = lossyScale;
            Quaternion rotation = this.rotation;
            Link(parent);
            if (worldPositionStays)
            {
                this.position = position;
                this.rotation = rotation;
                localScaleValue = parent is null ? scale : Divide(scale, parent.lossyScale);
            }
            Engine.Sync(gameObject);
        }
        /// Re-links without keeping world values and without messages.
        internal void Link(Transform parent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
        }

        public Vector3 localPosition { get => localPositionValue; set => localPositionValue = value; }
        public Quaternion localRotation { get => localRotationValue; set => localRotationValue = value; }
        public Vector3 localScale { get => localScaleValue; set => localScaleValue = value; }

        public Vector3 position
        {
            get => parentTransform is null ? localPositionValue : parentTransform.TransformPoint(localPositionValue);
            set => localPositionValue = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform is null ? localRotationValue : parentTransform.rotation * localRotationValue;
            set => localRotationValue = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 lossyScale => parentTransform is null ? localScaleValue : Vector3.Scale(parentTransform.lossyScale, localScaleValue);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            localPositionValue = localPosition;
            localRotationValue = localRotation;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = localPositionValue + localRotationValue * Vector3.Scale(localScaleValue, point);
            return parentTransform is null ? p : parentTransform.TransformPoint(p);
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            if (parentTransform is not null) point = parentTransform.InverseTransformPoint(point);
            return Divide(Quaternion.Inverse(localRotationValue) * (point - localPositionValue), localScaleValue);
        }
        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = localRotationValue * Vector3.Scale(localScaleValue, vector);
            return parentTransform is null ? v : parentTransform.TransformVector(v);
        }
        public Vector3 InverseTransformVector(Vector3 vector)
        {
            if (parentTransform is not null) vector = parentTransform.InverseTransformVector(vector);
            return Divide(Quaternion.Inverse(localRotationValue) * vector, localScaleValue);
        }
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        /// Component-wise division; a zero scale axis maps to zero instead of infinity.
        static Vector3 Divide(Vector3 v, Vector3 s) =>
            new Vector3(s.x == 0f ? 0f : v.x / s.x, s.y == 0f ? 0f : v.y / s.y, s.z == 0f ? 0f : v.z / s.z);
    }

    public partial class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    }
}
