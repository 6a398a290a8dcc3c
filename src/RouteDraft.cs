/*
 * RoutePoint is a horizontal point with linear interpolation and straight-line distance.
 * RouteSettings holds the channel shape with defaults, copies it and validates its ranges. A
 * CornerRadius of -1 marks legacy mode.
 */
using System;

namespace TunnelheimBuildingFix;

[Serializable]
public struct RoutePoint
{
    public double X,Z;
    public RoutePoint(double x,double z){X=x;Z=z;}
    public static RoutePoint Lerp(RoutePoint a,RoutePoint b,double t)=>new(a.X+(b.X-a.X)*t,a.Z+(b.Z-a.Z)*t);
    public static double Distance(RoutePoint a,RoutePoint b)=>Math.Sqrt((a.X-b.X)*(a.X-b.X)+(a.Z-b.Z)*(a.Z-b.Z));
}

[Serializable]
public sealed class RouteSettings
{
    public double BottomWidth=14,Depth=3,BankRun=8,CornerRadius=-1;
    public RouteSettings Copy()=>new(){BottomWidth=BottomWidth,Depth=Depth,BankRun=BankRun,CornerRadius=CornerRadius};
    public void Validate()
    {
        // Exactly -1 passes as legacy mode. Any other radius must be finite and between 0 and 24.
        if(!RouteMath.Finite(CornerRadius)||(CornerRadius!=-1&&(CornerRadius<0|| CornerRadius>24)))throw new ArgumentException("Corner radius must be 0-24 m, or legacy mode.");
        // Every value must be finite and within its range. NaN fails the Finite check before any
        // comparison is made.
        if(!RouteMath.Finite(BottomWidth)||BottomWidth<2||BottomWidth>32||!RouteMath.Finite(Depth)||Depth<.5||Depth>10||!RouteMath.Finite(BankRun)||BankRun<2||BankRun>24) throw new ArgumentException("Width 2–32 m, depth 0.5–10 m, bank blend 2–24 m per side.");
    }
}
