// Stand-in for UnityEngine's Transform (Unity engine): a parent/child hierarchy with local and world poses.
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal Transform parent_;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 lp, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;
        public bool hasChanged { get; set; }

        internal void CopyFrom(Transform t) { lp = t.lp; lr = t.lr; ls = t.ls; }

        public Transform parent { get => parent_; set => SetParent(value, true); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parent_)) return;
            for (var t = p; !(t is null); t = t.parent_) if (ReferenceEquals(t, this)) return;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            Engine.ChangeActive(gameObject, () =>
            {
                var oldScene = gameObject.scene;
                parent_?.children.Remove(this);
                parent_ = p;
                p?.children.Add(this);
                if (p is null) gameObject.m_scene = oldScene;
            });
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = p is null ? Vector3.one : p.lossyScale;
                ls = new Vector3(ps.x != 0 ? ws.x / ps.x : 0, ps.y != 0 ? ws.y / ps.y : 0, ps.z != 0 ? ws.z / ps.z : 0);
            }
            hasChanged = true;
        }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { lp = localPosition; lr = localRotation; }
        public void GetPositionAndRotation(out Vector3 position, out Quaternion rotation) { position = this.position; rotation = this.rotation; }

        public Vector3 localPosition { get => lp; set { lp = value; hasChanged = true; } }
        public Quaternion localRotation { get => lr; set { lr = value.normalized; hasChanged = true; } }
        public Vector3 localScale { get => ls; set { ls = value; hasChanged = true; } }
        public Vector3 localEulerAngles { get => lr.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 position
        {
            get => parent_ is null ? lp : parent_.TransformPoint(lp);
            set { lp = parent_ is null ? value : parent_.InverseTransformPoint(value); hasChanged = true; }
        }
        public Quaternion rotation
        {
            get => parent_ is null ? lr : parent_.rotation * lr;
            set { lr = (parent_ is null ? value : Quaternion.Inverse(parent_.rotation) * value).normalized; hasChanged = true; }
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parent_ is null ? ls : Vector3.Scale(parent_.lossyScale, ls);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Matrix4x4 localToWorldMatrix => parent_ is null ? Matrix4x4.TRS(lp, lr, ls) : parent_.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p) { var r = lr * Vector3.Scale(ls, p) + lp; return parent_ is null ? r : parent_.TransformPoint(r); }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (!(parent_ is null)) p = parent_.InverseTransformPoint(p);
            var v = Quaternion.Inverse(lr) * (p - lp);
            return new Vector3(ls.x != 0 ? v.x / ls.x : 0, ls.y != 0 ? v.y / ls.y : 0, ls.z != 0 ? v.z / ls.z : 0);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);

        public void Translate(Vector3 t) => Translate(t, Space.Self);
        public void Translate(Vector3 t, Space relativeTo) => position += relativeTo == Space.World ? t : TransformDirection(t);
        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z));
        public void Translate(Vector3 t, Transform relativeTo) => position += relativeTo is null ? t : relativeTo.TransformDirection(t);
        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);
        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = lr * q; else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(float x, float y, float z, Space relativeTo) => Rotate(new Vector3(x, y, z), relativeTo);
        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self) localRotation = lr * Quaternion.AngleAxis(angle, axis); else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var q = Quaternion.AngleAxis(angle, axis); position = point + q * (position - point); rotation = q * rotation;
        }
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) { var d = worldPosition - position; if (d.sqrMagnitude > 0) rotation = Quaternion.LookRotation(d, worldUp); }

        public Transform root { get { var t = this; while (!(t.parent_ is null)) t = t.parent_; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => parent_ is null ? 0 : parent_.children.IndexOf(this);
        public void SetSiblingIndex(int index) { if (parent_ is null) return; var l = parent_.children; l.Remove(this); l.Insert(Mathf.Clamp(index, 0, l.Count), this); }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void DetachChildren() { foreach (var c in children.ToArray()) c.SetParent(null); }
        public bool IsChildOf(Transform p) { for (var t = this; !(t is null); t = t.parent_) if (ReferenceEquals(t, p)) return true; return false; }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform hit = null;
                foreach (var c in t.children) if (c.gameObject.name == part) { hit = c; break; }
                if (hit is null) return null; t = hit;
            }
            return t;
        }
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }
}
