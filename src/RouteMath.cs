/*
 * Geometry for canal routes: distances to polylines, segment intersection tests, and turning 2–16
 * control points into a densely sampled path with rounded corners. Compile always runs the legacy
 * compiler first for its checks. It then either returns that result or builds circular fillets of
 * the requested radius and rechecks the denser path for self-intersection. Target converts a
 * terrain height and a distance from the path into the carved height.
 */
using System;
using System.Collections.Generic;

namespace TunnelheimBuildingFix
{
public static class RouteMath
{
    public static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
    public static double Clamp(double v, double a, double b) { return Math.Max(a, Math.Min(b, v)); }
    /// <summary>
    /// Smoothstep 3t²−2t³ on t clamped to 0..1, with zero slope at both ends.
    /// </summary>
    public static double Smooth(double t) { t = Clamp(t, 0, 1); return t * t * (3 - 2 * t); }
    public static double SegmentDistance(RoutePoint p, RoutePoint a, RoutePoint b)
    {
        double dx = b.X - a.X, dz = b.Z - a.Z, d = dx * dx + dz * dz;
        // Projects p onto the segment and clamps to its ends. A segment shorter than 1e-6 is
        // treated as the point a.
        double t = d < 1e-12 ? 0 : Clamp(((p.X - a.X) * dx + (p.Z - a.Z) * dz) / d, 0, 1);
        return RoutePoint.Distance(p, new RoutePoint(a.X + t * dx, a.Z + t * dz));
    }
    /// <summary>
    /// A route with fewer than two points has no segments and yields positive infinity.
    /// </summary>
    public static double Distance(RoutePoint p, RoutePoint[] route)
    {
        double min = double.PositiveInfinity;
        for (int i = 1; i < route.Length; i++) min = Math.Min(min, SegmentDistance(p, route[i - 1], route[i]));
        return min;
    }
    private static double Cross(RoutePoint a, RoutePoint b, RoutePoint c) { return (b.X-a.X)*(c.Z-a.Z)-(b.Z-a.Z)*(c.X-a.X); }
    private static bool Intersects(RoutePoint a, RoutePoint b, RoutePoint c, RoutePoint d)
    {
        double o1=Cross(a,b,c),o2=Cross(a,b,d),o3=Cross(c,d,a),o4=Cross(c,d,b);
        if (o1*o2<0 && o3*o4<0) return true;
        // Counts a strict crossing, or any endpoint lying within 0.01 of the other segment.
        // Touching and near-touching therefore count as intersecting.
        return SegmentDistance(a,c,d)<0.01 || SegmentDistance(b,c,d)<0.01 || SegmentDistance(c,a,b)<0.01 || SegmentDistance(d,a,b)<0.01;
    }
    private static void Line(List<RoutePoint> output, RoutePoint end)
    {
        // Appends points evenly spaced at most 0.5 apart up to end, without repeating the current
        // last point. Example: a 1.2 m gap gives n = 3 steps of 0.4 m.
        RoutePoint start=output[output.Count-1]; int n=Math.Max(1,(int)Math.Ceiling(RoutePoint.Distance(start,end)/0.5));
        for(int i=1;i<=n;i++) output.Add(RoutePoint.Lerp(start,end,(double)i/n));
    }
    public static RoutePoint[] Compile(IList<RoutePoint> points) { return Compile(points,-1); }
    public static RoutePoint[] Compile(IList<RoutePoint> points, double radius)
    {
        // Radius -1 selects the legacy Bézier corners. Otherwise 0..24 m is allowed, and 0 gives
        // sharp corners.
        if (!Finite(radius) || (radius!=-1 && (radius<0 || radius>24))) throw new ArgumentException("Corner radius must be 0-24 m.");
        RoutePoint[] legacy=CompileLegacy(points); if(radius==-1) return legacy;
        var output=new List<RoutePoint>{points[0]};
        for(int i=1;i<points.Count-1;i++)
        {
            RoutePoint p=points[i-1],v=points[i],q=points[i+1]; double d0=RoutePoint.Distance(p,v),d1=RoutePoint.Distance(v,q);
            double ix=(v.X-p.X)/d0,iz=(v.Z-p.Z)/d0,ox=(q.X-v.X)/d1,oz=(q.Z-v.Z)/d1;
            double angle=Math.Acos(Clamp(ix*ox+iz*oz,-1,1));
            if(radius==0 || angle<1e-5){Line(output,v);continue;}
            // The tangent length is radius·tan(angle/2), capped at 0.45 of the shorter leg, and
            // the radius actually used is derived back from it. Example: radius 6 at a 90° turn
            // gives tangent length 6 when both legs are at least 13.33 m. The arc then has
            // ceil(6·1.571/0.25) = 38 steps.
            double factor=Math.Tan(angle/2),desired=Math.Min(radius*factor,Math.Min(d0,d1)*.45),actualRadius=desired/factor;
            RoutePoint a=new RoutePoint(v.X-ix*desired,v.Z-iz*desired),b=new RoutePoint(v.X+ox*desired,v.Z+oz*desired);Line(output,a);
            // The sign of the turn chooses which side of the incoming direction the centre lies on
            // and which way the arc sweeps. The final arc point is set exactly to b to avoid
            // drift.
            double sign=ix*oz-iz*ox>=0?1:-1,cx=a.X-iz*sign*actualRadius,cz=a.Z+ix*sign*actualRadius,start=Math.Atan2(a.Z-cz,a.X-cx);
            int n=Math.Max(2,(int)Math.Ceiling(actualRadius*angle/.25));
            for(int j=1;j<=n;j++){double t=start+sign*angle*j/n;output.Add(j==n?b:new RoutePoint(cx+actualRadius*Math.Cos(t),cz+actualRadius*Math.Sin(t)));}
        }
        Line(output,points[points.Count-1]);
        for(int i=output.Count-1;i>0;i--) if(RoutePoint.Distance(output[i],output[i-1])<1e-7) output.RemoveAt(i);
        if(output.Count>4096) throw new ArgumentException("Rounded path exceeds bounded point count.");
        // Checks every pair of non-adjacent segments. A hit is skipped when output[i] and
        // output[j-1] lie within 0.011 of each other.
        for(int i=1;i<output.Count;i++) for(int j=i+2;j<output.Count;j++) if(Intersects(output[i-1],output[i],output[j-1],output[j])&&RoutePoint.Distance(output[i],output[j-1])>.011) throw new ArgumentException("Rounded path crosses or approaches itself; adjust points/radius.");
        return output.ToArray();
    }
    private static RoutePoint[] CompileLegacy(IList<RoutePoint> points)
    {
        if(points.Count<2||points.Count>16) throw new ArgumentException("Place 2–16 route points.");
        double length=0;
        // Requires finite points at least 2 m apart and a total length of at most 96 m.
        for(int i=0;i<points.Count;i++){if(!Finite(points[i].X)||!Finite(points[i].Z))throw new ArgumentException("Invalid route point.");if(i>0){double d=RoutePoint.Distance(points[i-1],points[i]);if(d<2)throw new ArgumentException("Keep adjacent points at least 2 m apart.");length+=d;}}
        if(length>96)throw new ArgumentException("This first planner supports routes up to 96 m. Plan a separate continuation.");
        for(int i=1;i<points.Count;i++) for(int j=i+2;j<points.Count;j++) if(Intersects(points[i-1],points[i],points[j-1],points[j])) throw new ArgumentException("Route crosses or doubles back onto itself.");
        var output=new List<RoutePoint>{points[0]};
        for(int i=1;i<points.Count-1;i++)
        {
            RoutePoint p=points[i-1],v=points[i],q=points[i+1]; double d0=RoutePoint.Distance(p,v),d1=RoutePoint.Distance(v,q);
            double cos=((v.X-p.X)*(q.X-v.X)+(v.Z-p.Z)*(q.Z-v.Z))/(d0*d1);
            // Rejects turns with a direction cosine below -0.8, roughly any turn sharper than
            // 143°.
            if(cos<-.8)throw new ArgumentException("This turn is too sharp; spread the points around the bend.");
            double r=Math.Min(6,Math.Min(d0,d1)*.25); RoutePoint s=RoutePoint.Lerp(v,p,r/d0),e=RoutePoint.Lerp(v,q,r/d1); Line(output,s);
            int n=Math.Max(4,(int)Math.Ceiling(r*4));
            // Each corner is a quadratic Bézier from s to e with v as control, using an offset of
            // at most 6 m or a quarter of the shorter leg. It is sampled at no fewer than 4 steps.
            for(int j=1;j<=n;j++){double t=(double)j/n;output.Add(RoutePoint.Lerp(RoutePoint.Lerp(s,v,t),RoutePoint.Lerp(v,e,t),t));}
        }
        Line(output,points[points.Count-1]); return output.ToArray();
    }
    public static double Target(double original,double distance,RouteSettings s,double sea)
    {
        // Within half the bottom width the result is sea level minus Depth. Beyond a further
        // BankRun it is the original terrain, with a smooth blend between. Min means terrain is
        // only ever lowered, never raised.
        double floor=sea-s.Depth; return Math.Min(original,floor+(original-floor)*Smooth((distance-s.BottomWidth*.5)/s.BankRun));
    }
}
}
