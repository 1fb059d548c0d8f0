// Stand-in for UnityEngine's Transform (Unity engine): a parent/child hierarchy with local and world poses.
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parent_;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 lp, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;

        internal void CopyFrom(Transform t) { lp = t.lp; lr = t.lr; ls = t.ls; }

        public Transform parent { get => parent_; set => SetParent(value, true); }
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
        }

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 position
        {
            get => parent_ is null ? lp : parent_.TransformPoint(lp);
            set => lp = parent_ is null ? value : parent_.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent_ is null ? lr : parent_.rotation * lr;
            set => lr = (parent_ is null ? value : Quaternion.Inverse(parent_.rotation) * value).normalized;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parent_ is null ? ls : Vector3.Scale(parent_.lossyScale, ls);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Matrix4x4 localToWorldMatrix => parent_ is null ? Matrix4x4.TRS(lp, lr, ls) : parent_.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls);

        public Vector3 TransformPoint(Vector3 p) { var r = lr * Vector3.Scale(ls, p) + lp; return parent_ is null ? r : parent_.TransformPoint(r); }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (!(parent_ is null)) p = parent_.InverseTransformPoint(p);
            var v = Quaternion.Inverse(lr) * (p - lp);
            return new Vector3(ls.x != 0 ? v.x / ls.x : 0, ls.y != 0 ? v.y / ls.y : 0, ls.z != 0 ? v.z / ls.z : 0);
        }
        public Transform root { get { var t = this; while (!(t.parent_ is null)) t = t.parent_; return t; } }
        public bool IsChildOf(Transform p) { for (var t = this; !(t is null); t = t.parent_) if (ReferenceEquals(t, p)) return true; return false; }
        /// <summary>
        /// This walks a copy taken when the loop starts, so children moved away during a foreach
        /// are still visited; Unity's enumerator reads the live child list by index.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }
}
