// Stand-in for the Unity engine's Transform and RectTransform (hierarchy and world/local maths), written from this program's calls only.
using System;
using System.Collections;
using System.Collections.Generic;
namespace UnityEngine
{
    public enum Space { World, Self }
    public class Transform : Component, IEnumerable
    {
        internal Transform parentTr;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 lp, ls = Vector3.one; Quaternion lr = Quaternion.identity;
        internal virtual void CopyTo(Transform t)
        {
            t.lp = lp; t.lr = lr; t.ls = ls; t.parentTr = parentTr;
            if (parentTr != null) parentTr.children[parentTr.children.IndexOf(this)] = t;
            t.children.AddRange(children); foreach (var c in children) c.parentTr = t;
        }
        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = Quaternion.Normalize(value); }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 localEulerAngles { get => lr.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Matrix4x4 localToWorldMatrix => parentTr == null ? Matrix4x4.TRS(lp, lr, ls) : parentTr.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parentTr == null ? lp : parentTr.localToWorldMatrix.MultiplyPoint3x4(lp);
            set => localPosition = parentTr == null ? value : parentTr.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTr == null ? lr : parentTr.rotation * lr;
            set => localRotation = parentTr == null ? value : Quaternion.Inverse(parentTr.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// Multiplies the local scales down the parent chain and ignores rotation, while Unity
        /// derives lossyScale from the world matrix, so the two differ under rotated parents with
        /// non-uniform scale.
        /// </summary>
        public Vector3 lossyScale { get { var s = parentTr == null ? Vector3.one : parentTr.lossyScale; return Vector3.Scale(s, ls); } }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public void Translate(Vector3 t) => Translate(t, Space.Self);
        public void Translate(Vector3 t, Space relativeTo) => position += relativeTo == Space.World ? t : TransformDirection(t);
        public void Translate(float x, float y, float z, Space relativeTo = Space.Self) => Translate(new Vector3(x, y, z), relativeTo);
        public void Translate(Vector3 t, Transform relativeTo) => position += relativeTo ? relativeTo.TransformDirection(t) : t;
        public void Rotate(Vector3 euler, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(euler);
            if (relativeTo == Space.Self) localRotation = lr * q; else rotation = q * rotation;
        }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var q = Quaternion.AngleAxis(angle, axis); position = point + q * (position - point); rotation = q * rotation;
        }
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) { var d = worldPosition - position; if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp); }

        public Transform parent { get => parentTr; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentTr != null) t = t.parentTr; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => index >= 0 && index < children.Count ? children[index] : throw new UnityException("Transform child out of bounds");
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentTr) return;
            if (p is not null && p.destroyed) p = null;
            for (var t = p; t != null; t = t.parentTr) if (t == this) { Debug.LogError("Cannot set a transform's parent to one of its children."); return; }
            Vector3 wp = position, wsc = lossyScale; Quaternion wr = rotation;
            var before = EngineLoop.ActiveSet(go);
            var oldScene = root.go.sceneHandle; parentTr?.children.RemoveAll(c => ReferenceEquals(c, this));
            parentTr = p; if (p != null) p.children.Add(this); else go.sceneHandle = oldScene;
            if (worldPositionStays)
            {
                rotation = wr; position = wp;
                var ps = p == null ? Vector3.one : p.lossyScale;
                ls = new Vector3(ps.x != 0 ? wsc.x / ps.x : wsc.x, ps.y != 0 ? wsc.y / ps.y : wsc.y, ps.z != 0 ? wsc.z / ps.z : wsc.z);
            }
            EngineLoop.ActivationChanged(before, EngineLoop.ActiveSet(go));
            EngineLoop.ParentChanged(this);
        }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null; foreach (var c in t.children) if (c.go.name == part) { next = c; break; }
                if (next == null) return null; t = next;
            }
            return t;
        }
        /// <summary>
        /// Enumerates a copy taken when the loop starts, so reparenting children inside the loop
        /// does not skip any of them, whereas Unity walks the live child list by index.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 anchoredPosition { get => new Vector2(localPosition.x, localPosition.y); set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
        public Vector3 anchoredPosition3D { get => localPosition; set => localPosition = value; }
        Vector2 ParentSize => parentTr is RectTransform p ? p.rect.size : Vector2.zero;
        public Rect rect
        {
            get
            {
                var s = Vector2.Scale(ParentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * s.x, -pivot.y * s.y, s.x, s.y);
            }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis; var sd = sizeDelta; sd[i] = size - ParentSize[i] * (anchorMax[i] - anchorMin[i]); sizeDelta = sd;
        }
        internal override void CopyTo(Transform t)
        {
            base.CopyTo(t);
            if (t is RectTransform r) { r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.pivot = pivot; r.sizeDelta = sizeDelta; }
        }
    }
}
