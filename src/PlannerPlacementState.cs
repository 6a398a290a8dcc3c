/*
 * Handles placing guide points one click at a time. Tick reports a placement only on a press that
 * follows a release, so a button already held at Begin places nothing. Placement ends when it is
 * disallowed, cancelled or at the limit.
 */
using System;
using System.Linq;

namespace TunnelheimBuildingFix;

internal sealed class PlannerPlacementState
{
    private bool armed;
    internal bool Active{get;private set;}
    internal void Begin(){Active=true;armed=false;}
    internal void End(){Active=false;armed=false;}
    internal bool Tick(bool allowed,bool leftHeld,bool cancel,bool limit)
    {
        if(!Active)return false;
        if(!allowed||cancel||limit){End();return false;}
        if(!leftHeld){armed=true;return false;}
        if(!armed)return false;
        armed=false;
        return true;
    }
    /// <summary>
    /// A guide is full at 16 points or at 95.999 m of summed segment length.
    /// </summary>
    internal static bool AtLimit(RoutePoint[] points){double length=0;for(int i=1;i<points.Length;i++)length+=RoutePoint.Distance(points[i-1],points[i]);return points.Length>=16||length>=95.999;}
        internal static string RejectNext(RouteDraft draft,RoutePoint next)
    {
        try
        {
            if(AtLimit(draft.Points))return "Guide limit reached; finish this guide or plan a continuation.";
            if(!RouteMath.Finite(next.X)||!RouteMath.Finite(next.Z))return "Invalid target.";
            // An empty string means the point is acceptable. Compiling the preview checks the path
            // geometry, and any exception's innermost message becomes the rejection text.
            RoutePoint[] preview=draft.Points.Concat([next]).ToArray();if(preview.Length>1)RouteMath.Compile(preview,draft.Settings.CornerRadius);
            return "";
        }catch(Exception ex){return ex.GetBaseException().Message;}
    }
}
