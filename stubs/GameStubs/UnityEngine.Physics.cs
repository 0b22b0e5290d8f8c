/*
 * Stand-in for the Unity engine's physics: the world is a set of solid axis-aligned boxes, each on
 * a named layer, that the host adds through Engine.AddBox. Raycast and CheckSphere test the boxes
 * whose layer is in the mask; as in the engine, a ray that starts inside a box does not hit it.
 * LayerMask.GetMask numbers layer names in the order they are first named.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        Ignore,
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public struct LayerMask
    {
        private static readonly List<string> Names = new List<string>();

        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
                mask |= 1 << Layer(layerName);
            return mask;
        }

        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        internal static int Layer(string layerName)
        {
            int index = Names.IndexOf(layerName);
            if (index >= 0)
                return index;
            if (Names.Count == 32)
                throw new InvalidOperationException("all 32 layers are named");
            Names.Add(layerName);
            return Names.Count - 1;
        }
    }

    public static class Physics
    {
        internal sealed class Box
        {
            public Vector3 Min;
            public Vector3 Max;
            public int Layer;
        }

        internal static readonly List<Box> Boxes = new List<Box>();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            float nearest = float.PositiveInfinity;
            foreach (var box in Boxes)
            {
                if (InMask(box, layerMask) && Enter(box, origin, d, out float t) && t <= maxDistance)
                    nearest = Math.Min(nearest, t);
            }

            if (float.IsPositiveInfinity(nearest))
                return false;
            hitInfo.point = origin + d * nearest;
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        }

        /// <summary>True when the sphere touches a box: the box's closest point is within radius.</summary>
        public static bool CheckSphere(Vector3 position, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (var box in Boxes)
            {
                if (!InMask(box, layerMask))
                    continue;
                var closest = new Vector3(
                    Mathf.Clamp(position.x, box.Min.x, box.Max.x),
                    Mathf.Clamp(position.y, box.Min.y, box.Max.y),
                    Mathf.Clamp(position.z, box.Min.z, box.Max.z));
                if ((closest - position).sqrMagnitude <= radius * radius)
                    return true;
            }
            return false;
        }

        private static bool InMask(Box box, int layerMask) => (layerMask & (1 << box.Layer)) != 0;

        /// <summary>
        /// Slab test: enter is the distance along the unit direction at which the ray enters the
        /// box. A box behind the ray, or one the ray starts inside, is not entered.
        /// </summary>
        private static bool Enter(Box box, Vector3 origin, Vector3 direction, out float enter)
        {
            float[] o = { origin.x, origin.y, origin.z };
            float[] d = { direction.x, direction.y, direction.z };
            float[] lo = { box.Min.x, box.Min.y, box.Min.z };
            float[] hi = { box.Max.x, box.Max.y, box.Max.z };
            enter = float.NegativeInfinity;
            float exit = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(d[axis]) < 1e-9f)
                {
                    if (o[axis] < lo[axis] || o[axis] > hi[axis])
                        return false;
                    continue;
                }

                float t1 = (lo[axis] - o[axis]) / d[axis];
                float t2 = (hi[axis] - o[axis]) / d[axis];
                enter = Math.Max(enter, Math.Min(t1, t2));
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            return enter <= exit && enter >= 0f;
        }
    }
}
