// Stand-in for the Unity engine (UnityEngine.CoreModule): colliders (box, capsule, height field), Physics queries, RaycastHit, LayerMask.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Bounds bounds => GetBounds();
        internal virtual Bounds GetBounds() => new Bounds(transform.position, Vector3.zero);
        internal virtual bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n) { t = 0; n = Vector3.up; return false; }
        internal virtual bool HitsSphere(Vector3 c, float r) => false;
        internal virtual bool HitsBox(Vector3 c, Vector3 half) => false;
        internal override void OnAttached() => Physics.colliders.Add(this);
        internal override void OnRemoved() => Physics.colliders.Remove(this);
        internal bool Queryable => Alive(this) && enabled && go != null && go.activeInHierarchy;
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>
        /// The box is always axis aligned here, and its size is used without the object's rotation
        /// or scale, unlike Unity, whose box collider turns and scales with its object.
        /// </summary>
        internal override Bounds GetBounds() => new Bounds(transform.TransformPoint(center), Shape.Abs(size));
        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n) => Shape.RayBox(bounds, o, d, max, out t, out n);
        internal override bool HitsSphere(Vector3 c, float r) => (bounds.ClosestPoint(c) - c).sqrMagnitude <= r * r;
        internal override bool HitsBox(Vector3 c, Vector3 half) => bounds.Intersects(new Bounds(c, half * 2f));
    }

    // Always upright (rotation ignored): a vertical segment with a radius.
    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        Vector3 C => transform.TransformPoint(center);
        float Half => Math.Max(0f, height / 2f - radius);
        /// <summary>
        /// Radius and height are used as set, without the object's scale, while Unity scales both
        /// with the object; the capsule also always runs along y here, whatever direction Unity
        /// would give it.
        /// </summary>
        internal override Bounds GetBounds() => new Bounds(C, new Vector3(2f * radius, 2f * (Half + radius), 2f * radius));
        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n) => Shape.RayCapsule(C, Half, radius, o, d, max, out t, out n);
        internal override bool HitsSphere(Vector3 c, float r) { var p = C; var q = new Vector3(p.x, Mathf.Clamp(c.y, p.y - Half, p.y + Half), p.z); return (q - c).magnitude <= r + radius; }
        internal override bool HitsBox(Vector3 c, Vector3 half)
        {
            var p = C;
            float dx = Math.Max(0f, Math.Abs(p.x - c.x) - half.x), dz = Math.Max(0f, Math.Abs(p.z - c.z) - half.z);
            float dy = Math.Max(0f, Math.Max((c.y - half.y) - (p.y + Half), (p.y - Half) - (c.y + half.y)));
            return dx * dx + dy * dy + dz * dz <= radius * radius;
        }
    }

    // Solid below y = Height(x, z) inside the xz rectangle Min..Max (world coordinates); NaN is a hole.
    public sealed partial class HeightFieldCollider : Collider
    {
        public Func<float, float, float> Height;
        public Vector2 Min, Max;
        float H(float x, float z) => Height == null || x < Min.x || x > Max.x || z < Min.y || z > Max.y ? float.NaN : Height(x, z);

        internal override Bounds GetBounds()
        {
            float lo = float.PositiveInfinity, hi = float.NegativeInfinity;
            for (int i = 0; i <= 8; i++) for (int j = 0; j <= 8; j++)
                {
                    float h = H(Min.x + (Max.x - Min.x) * i / 8f, Min.y + (Max.y - Min.y) * j / 8f);
                    if (!float.IsNaN(h)) { lo = Math.Min(lo, h); hi = Math.Max(hi, h); }
                }
            if (lo > hi) lo = hi = transform.position.y;
            var b = new Bounds(); b.SetMinMax(new Vector3(Min.x, lo, Min.y), new Vector3(Max.x, hi, Max.y)); return b;
        }

        // Hits where the ray goes from above the surface to at or below it.
        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            t = 0; n = Vector3.up;
            if (Height == null) return false;
            float t0 = 0f, t1 = max;
            if (!Shape.Clip(o.x, d.x, Min.x, Max.x, ref t0, ref t1) || !Shape.Clip(o.z, d.z, Min.y, Max.y, ref t0, ref t1)) return false;
            if (Math.Abs(d.x) < 1e-6f && Math.Abs(d.z) < 1e-6f)
            {
                float h = H(o.x, o.z);
                if (float.IsNaN(h) || d.y >= 0f || o.y < h) return false;
                t = (o.y - h) / -d.y;
                if (t < t0 || t > t1) return false;
            }
            else
            {
                t1 = Math.Min(t1, t0 + 100000f);
                float F(float s) { var p = o + d * s; return p.y - H(p.x, p.z); }
                float prevT = t0, prevF = F(t0);
                bool found = false;
                for (float s = t0; s < t1 && !found;)
                {
                    s = Math.Min(t1, s + 0.1f);
                    float f = F(s);
                    if (prevF > 0f && f <= 0f)
                    {
                        float lo = prevT, hi = s;
                        for (int i = 0; i < 30 && hi - lo > 1e-5f; i++) { float mid = (lo + hi) / 2f, fm = F(mid); if (fm > 0f || float.IsNaN(fm)) lo = mid; else hi = mid; }
                        t = hi; found = true;
                    }
                    prevT = s; prevF = f;
                }
                if (!found) return false;
            }
            var q = o + d * t;
            n = Normal(q.x, q.z);
            return true;
        }

        Vector3 Normal(float x, float z)
        {
            const float e = 0.05f;
            float c = H(x, z), hx1 = H(x + e, z), hx0 = H(x - e, z), hz1 = H(x, z + e), hz0 = H(x, z - e);
            float gx = !float.IsNaN(hx1) && !float.IsNaN(hx0) ? (hx1 - hx0) / (2 * e) : !float.IsNaN(hx1) ? (hx1 - c) / e : !float.IsNaN(hx0) ? (c - hx0) / e : 0f;
            float gz = !float.IsNaN(hz1) && !float.IsNaN(hz0) ? (hz1 - hz0) / (2 * e) : !float.IsNaN(hz1) ? (hz1 - c) / e : !float.IsNaN(hz0) ? (c - hz0) / e : 0f;
            var n = new Vector3(-gx, 1f, -gz).normalized;
            return float.IsNaN(n.x) ? Vector3.up : n;
        }

        // A shape touches the field if, at any point of a small grid over its xz footprint, its
        // lowest y there is below the surface.
        bool Touches(float cx, float cz, float rx, float rz, Func<float, float, float> lowest)
        {
            const int N = 8;
            for (int i = 0; i <= N; i++) for (int j = 0; j <= N; j++)
                {
                    float x = cx - rx + 2f * rx * i / N, z = cz - rz + 2f * rz * j / N, low = lowest(x, z), h = H(x, z);
                    if (!float.IsNaN(low) && !float.IsNaN(h) && low < h) return true;
                }
            return false;
        }
        internal override bool HitsSphere(Vector3 c, float r) => Height != null && Touches(c.x, c.z, r, r, (x, z) =>
        {
            float q = r * r - (x - c.x) * (x - c.x) - (z - c.z) * (z - c.z);
            return q < 0f ? float.NaN : c.y - (float)Math.Sqrt(q);
        });
        internal override bool HitsBox(Vector3 c, Vector3 half) => Height != null && Touches(c.x, c.z, half.x, half.z, (x, z) => c.y - half.y);
    }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public partial struct LayerMask
    {
        /// <summary>
        /// Layer names come from this fixed table, unlike Unity, which reads them from the
        /// project's layer settings. Any other name gives -1, and GetMask leaves it out of the
        /// mask.
        /// </summary>
        static readonly Dictionary<int, string> names = new Dictionary<int, string>
        { [0] = "Default", [4] = "Water", [9] = "character", [10] = "piece", [11] = "terrain", [12] = "static_solid", [13] = "item" };
        public static int NameToLayer(string layerName) { foreach (var p in names) if (p.Value == layerName) return p.Key; return -1; }
        public static int GetMask(params string[] layerNames) { int m = 0; foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }

    public static partial class Physics
    {
        // What QueryTriggerInteraction.UseGlobal means; off here, so the plain overloads skip triggers.
        public static bool queriesHitTriggers { get; set; } = false;
        internal static readonly List<Collider> colliders = new List<Collider>();

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var c in colliders.ToArray())
                if (c.Queryable && (mask & (1 << c.go.layer)) != 0 && (triggers || !c.isTrigger)) yield return c;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var d = direction.normalized;
            var hits = new List<RaycastHit>();
            if (d.sqrMagnitude == 0f || maxDistance < 0f) return hits.ToArray();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if (c.Ray(origin, d, maxDistance, out float t, out Vector3 n) && t <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + d * t, normal = n, distance = t, collider = c });
            return hits.ToArray();
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => RaycastAll(origin, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool any = false;
            foreach (var h in RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (!any || h.distance < hitInfo.distance) { hitInfo = h; any = true; }
            return any;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) => Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => c.HitsSphere(position, radius)).ToArray();
        // Boxes are axis aligned: the orientation is ignored.
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => c.HitsBox(center, Shape.Abs(halfExtents))).ToArray();
    }

    // Ray and shape math shared by the colliders. A ray that starts inside a shape does not hit it.
    static partial class Shape
    {
        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        internal static bool Clip(float o, float d, float lo, float hi, ref float t0, ref float t1)
        {
            if (Math.Abs(d) < 1e-9f) return o >= lo && o <= hi;
            float a = (lo - o) / d, b = (hi - o) / d;
            t0 = Math.Max(t0, Math.Min(a, b)); t1 = Math.Min(t1, Math.Max(a, b));
            return t0 <= t1;
        }

        internal static bool RayBox(Bounds b, Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            t = 0; n = Vector3.up;
            Vector3 lo = b.min, hi = b.max;
            float t0 = float.NegativeInfinity, t1 = float.PositiveInfinity; int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                float li = i == 0 ? lo.x : i == 1 ? lo.y : lo.z, hi_ = i == 0 ? hi.x : i == 1 ? hi.y : hi.z;
                if (Math.Abs(di) < 1e-9f) { if (oi < li || oi > hi_) return false; continue; }
                float a = (li - oi) / di, c = (hi_ - oi) / di;
                if (Math.Min(a, c) > t0) { t0 = Math.Min(a, c); axis = i; }
                t1 = Math.Min(t1, Math.Max(a, c));
            }
            if (axis < 0 || t0 > t1 || t0 < 0f || t0 > max) return false;
            t = t0;
            float s = -Math.Sign(axis == 0 ? d.x : axis == 1 ? d.y : d.z);
            n = axis == 0 ? new Vector3(s, 0, 0) : axis == 1 ? new Vector3(0, s, 0) : new Vector3(0, 0, s);
            return true;
        }

        internal static bool RaySphere(Vector3 c, float r, Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            t = 0; n = Vector3.up;
            var oc = o - c; float b = Vector3.Dot(oc, d), cc = oc.sqrMagnitude - r * r, disc = b * b - cc;
            if (cc < 0f || disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            if (t < 0f || t > max) return false;
            n = (o + d * t - c).normalized;
            return true;
        }

        internal static bool RayCapsule(Vector3 c, float half, float r, Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            t = float.PositiveInfinity; n = Vector3.up;
            var axisPoint = new Vector3(c.x, Mathf.Clamp(o.y, c.y - half, c.y + half), c.z);
            if ((o - axisPoint).sqrMagnitude < r * r) return false;
            float ox = o.x - c.x, oz = o.z - c.z, a = d.x * d.x + d.z * d.z;
            if (a > 1e-12f)
            {
                float b = ox * d.x + oz * d.z, cc = ox * ox + oz * oz - r * r, disc = b * b - a * cc;
                if (disc >= 0f)
                {
                    float s = (-b - (float)Math.Sqrt(disc)) / a, y = o.y + d.y * s;
                    if (s >= 0f && y >= c.y - half && y <= c.y + half) { t = s; n = new Vector3(ox + d.x * s, 0, oz + d.z * s).normalized; }
                }
            }
            foreach (var cap in new[] { c + Vector3.up * half, c - Vector3.up * half })
                if (RaySphere(cap, r, o, d, max, out float s, out Vector3 m) && s < t) { t = s; n = m; }
            return t <= max;
        }
    }
}
