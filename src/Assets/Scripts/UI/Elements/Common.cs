/*
 * Static helpers for directional UI navigation. FindSelectable picks the selectable that a move in
 * a given direction should land on. It starts the search from the source's edge, found by
 * GetPointOnRectEdge, and measures each candidate from its nearest point, found by
 * GetClosestPointOnRect. The Pip controls call it instead of Unity's built-in lookup.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.UI.Elements
{
    public static class Common
    {
        /// <summary>
        /// Dividing by the larger absolute component makes that component ±1, which then reaches
        /// half the size from the center. For a 100×50 rect centered at the origin, dir (0.6, 0.8)
        /// becomes (0.75, 1) and lands at (37.5, 25) on the top edge. A zero direction gives the
        /// center.
        /// </summary>
        public static Vector3 GetPointOnRectEdge(RectTransform rect, Vector2 dir)
        {
            if (rect == null) return Vector3.zero;
            if (dir != Vector2.zero) dir /= Mathf.Max(Mathf.Abs(dir.x), Mathf.Abs(dir.y));
            dir = rect.rect.center + Vector2.Scale(rect.rect.size, dir * 0.5f);
            return dir;
        }

        /// <summary>
        /// Clamps each axis separately, so a point inside the rect comes back unchanged.
        /// </summary>
        public static Vector2 GetClosestPointOnRect(Rect rect, Vector2 point)
        {
            var min = rect.min;
            var max = rect.max;
            return new Vector2(Mathf.Clamp(point.x,min.x,max.x), Mathf.Clamp(point.y,min.y,max.y));
        }

        /// <summary>
        /// Scores each candidate ahead of the source as the forward part of the offset divided by
        /// the squared distance, so near, well-aligned targets win. A target 10 units straight
        /// ahead scores 10/100 = 0.1, and one 20 units ahead scores 0.05.
        /// </summary>
        public static Selectable FindSelectable(Selectable source, Selectable[] all, int allCount, Vector3 dir)
        {
            dir = dir.normalized;
            var localDir = Quaternion.Inverse(source.transform.rotation) * dir;
            var pos = GetPointOnRectEdge(source.transform as RectTransform, localDir);
            var srcpos = source.transform.TransformPoint(pos);

            var maxScore = Mathf.NegativeInfinity;
            var maxWrappedScore = Mathf.NegativeInfinity;

            float score = 0;
            // Wrapping needs wrapAround and a mode of exactly Vertical or Horizontal, so Automatic
            // never wraps.
            var wrap = source.navigation.wrapAround && (source.navigation.mode == Navigation.Mode.Vertical || source.navigation.mode == Navigation.Mode.Horizontal);
            Selectable bestPick = null;
            Selectable wrappedPick = null;

            for (int i = 0; i < allCount; i++)
            {
                var sel = all[i];
                if (sel == source) continue;
                if (!sel.isActiveAndEnabled || !sel.IsInteractable() || sel.navigation.mode == Navigation.Mode.None) continue;
                // A catcher that encloses the source is skipped, so leaving its contents never
                // lands back on it.
                if (sel.GetComponent<PipSelectableCatcher>() != null && source.transform.IsChildOf(sel.transform)) continue;

                var rt = sel.transform as RectTransform;

                // Without a RectTransform, the candidate is measured from its pivot.
                var closestPoint = rt != null ? (Vector3)GetClosestPointOnRect(rt.rect, rt.InverseTransformPoint(srcpos)) : Vector3.zero;

                var offset = sel.transform.TransformPoint(closestPoint) - srcpos;

                var raydot = Vector3.Dot(dir, offset);
                // Candidates behind score higher the farther back they are, so a wrap lands at the
                // far end. A candidate whose offset is at a right angle, with a dot product of
                // zero, is never picked.
                if (wrap && raydot < 0)
                {
                    score = -raydot * offset.sqrMagnitude;
                    if (score > maxWrappedScore)
                    {
                        maxWrappedScore = score;
                        wrappedPick = sel;
                    }
                }
                else if (raydot > 0)
                {
                    score = raydot / offset.sqrMagnitude;
                    if (score > maxScore)
                    {
                        maxScore = score;
                        bestPick = sel;
                    }
                }
            }

            // The wrapped pick is used only when nothing lies ahead.
            if (wrap && null == bestPick) return wrappedPick;

            return bestPick;
        }

    }
}
