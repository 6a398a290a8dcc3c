/*
 * Holds a canal guide as a grid of terrain heights that has been lowered along a route, plus the
 * draft-editing, storage and confirmation logic around it. RouteDraft edits control points and
 * bumps Revision on every change. Prepare builds an empty RouteSurface stamped with that revision;
 * the caller fills each node through Set and hands the surface back to Confirm, which rejects it
 * if the draft changed meanwhile. RouteGuideStore saves, loads and archives a confirmed surface
 * per identity. The two confirmation classes snapshot identity and revision so that a later action
 * runs only if nothing changed in between.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TunnelheimBuildingFix
{
[Serializable]
public sealed class RouteSurface
{
    public int Version=1,NX,NZ,Revision; public double Step=.5,X0,Z0,Sea;
    public RouteSettings Settings=new RouteSettings(); public RoutePoint[] Controls=new RoutePoint[0]; public RoutePoint[] Path=new RoutePoint[0];
    public double[] Original=new double[0],Heights=new double[0];
    /// <summary>
    /// Sizes the grid around the compiled path plus a margin of half the bottom width plus the bank
    /// run plus 2 m, snapped down to the 0.5 m lattice. Example: a path spanning X 0..10 with
    /// BottomWidth 4 and BankRun 3 gives margin 7, minX -7 and nx = ceil(24*2)+1 = 49. The factor 2
    /// matches Step 0.5. Heights start at zero until Set is called for each node.
    /// </summary>
    public static RouteSurface Prepare(IList<RoutePoint> controls,RouteSettings settings,double sea,int revision)
    {
        settings.Validate(); if(!RouteMath.Finite(sea))throw new ArgumentException("Invalid sea level.");
        var compiled=RouteMath.Compile(controls,settings.CornerRadius);
        double minX=compiled[0].X,maxX=minX,minZ=compiled[0].Z,maxZ=minZ;foreach(var p in compiled){minX=Math.Min(minX,p.X);maxX=Math.Max(maxX,p.X);minZ=Math.Min(minZ,p.Z);maxZ=Math.Max(maxZ,p.Z);}
        double margin=settings.BottomWidth/2+settings.BankRun+2;minX=Math.Floor((minX-margin)*2)/2;minZ=Math.Floor((minZ-margin)*2)/2;
        int nx=(int)Math.Ceiling((maxX+margin-minX)*2)+1,nz=(int)Math.Ceiling((maxZ+margin-minZ)*2)+1;
        if((long)nx*nz>80000)throw new ArgumentException("Route preview is too large; split it into shorter plans.");
        return new RouteSurface{X0=minX,Z0=minZ,NX=nx,NZ=nz,Sea=sea,Revision=revision,Settings=settings.Copy(),Controls=new List<RoutePoint>(controls).ToArray(),Path=compiled,Original=new double[nx*nz],Heights=new double[nx*nz]};
    }
    /// <summary>
    /// Nodes are stored row-major: index i is column i%NX and row i/NX.
    /// </summary>
    public RoutePoint Node(int i){return new RoutePoint(X0+(i%NX)*Step,Z0+(i/NX)*Step);}
    public void Set(int i,double original)
    {
        if(!RouteMath.Finite(original))throw new ArgumentException("Terrain not loaded; move closer or shorten the plan.");
        // The carved height depends on the node's distance to the compiled Path, so Path and
        // Settings must be final before any Set call.
        Original[i]=original;Heights[i]=RouteMath.Target(original,RouteMath.Distance(Node(i),Path),Settings,Sea);
    }
    public void Validate()
    {
        // Checks the header and array shapes. Only version 1 with 0.5 m steps and at most 80000
        // nodes is accepted.
        if(Version!=1||Step!=.5||NX<2||NZ<2||(long)NX*NZ>80000||!RouteMath.Finite(X0)||!RouteMath.Finite(Z0)||!RouteMath.Finite(Sea)||Original==null||Heights==null||Heights.Length!=NX*NZ||Original.Length!=NX*NZ)throw new ArgumentException("Invalid or incompatible saved guide.");
        // Recompiles the stored controls and requires the saved Path to match point for point
        // within 1e-8. It then recomputes every height from Original within 1e-7, so a saved
        // surface is accepted only if it can be exactly reproduced.
        Settings.Validate();var compiled=RouteMath.Compile(Controls,Settings.CornerRadius);if(Path==null||Path.Length!=compiled.Length)throw new ArgumentException("Invalid guide route.");
        for(int i=0;i<compiled.Length;i++)if(RoutePoint.Distance(compiled[i],Path[i])>1e-8)throw new ArgumentException("Guide route differs from controls.");
        for(int i=0;i<Heights.Length;i++)if(!RouteMath.Finite(Heights[i])||!RouteMath.Finite(Original[i])||Math.Abs(Heights[i]-RouteMath.Target(Original[i],RouteMath.Distance(Node(i),Path),Settings,Sea))>1e-7)throw new ArgumentException("Invalid guide surface.");
    }
    public double Height(double x,double z)
    {
        // Bilinear interpolation over the node grid. Clamping the cell index to NX-2 and NZ-2 lets
        // points on the far edge use the last cell. For example, gx = NX-1 gives i = NX-2 and fx =
        // 1.
        double gx=(x-X0)/Step,gz=(z-Z0)/Step;if(gx<0||gz<0||gx>NX-1||gz>NZ-1)throw new ArgumentException("Outside confirmed guide.");
        int i=Math.Min(NX-2,(int)gx),j=Math.Min(NZ-2,(int)gz);double fx=gx-i,fz=gz-j;
        double a=Heights[j*NX+i],b=Heights[j*NX+i+1],c=Heights[(j+1)*NX+i],d=Heights[(j+1)*NX+i+1];return (a+(b-a)*fx)*(1-fz)+(c+(d-c)*fx)*fz;
    }
    public double SlopeBound(double x,double z,double radius)
    {
        // Covers every cell touched by the square of half-size radius around (x,z). Keeping right
        // and back below the last index keeps the +1 neighbour reads in range.
        int left=(int)Math.Floor((x-radius-X0)/Step),right=(int)Math.Floor((x+radius-X0)/Step),front=(int)Math.Floor((z-radius-Z0)/Step),back=(int)Math.Floor((z+radius-Z0)/Step);
        if(left<0||front<0||right>=NX-1||back>=NZ-1)throw new ArgumentException("Cut reaches guide edge.");
        double worst=0;
        for(int zz=front;zz<=back;zz++)for(int xx=left;xx<=right;xx++)
        {
            double a=Heights[zz*NX+xx],b=Heights[zz*NX+xx+1],c=Heights[(zz+1)*NX+xx],d=Heights[(zz+1)*NX+xx+1];
            // Steepness per cell is the larger of its two edge differences on each axis, divided
            // by Step, then combined as a vector length. The worst cell over the square is
            // returned.
            double sx=Math.Max(Math.Abs(b-a),Math.Abs(d-c))/Step,sz=Math.Max(Math.Abs(c-a),Math.Abs(d-b))/Step;worst=Math.Max(worst,Math.Sqrt(sx*sx+sz*sz));
        }
        return worst;
    }
    public bool TryCut(double x,double z,double exposed,out double centerY,out double radius){return TryCut(x,z,exposed,CanalCutLimits.Default,out centerY,out radius);}
    /// <summary>
    /// Tries the candidate radii in the order CanalCutLimits.Radii yields them and returns the
    /// first that fits. A candidate must lie wholly inside the excavated band around Path. Its
    /// centre is raised so the sphere clears the local slope by 0.03 m, and never below exposed. It
    /// is rejected if its bottom would not reach at least 0.08 m below exposed.
    /// </summary>
    public bool TryCut(double x,double z,double exposed,double size,out double centerY,out double radius)
    {
        CanalCutLimits.Validate(size);centerY=radius=0;if(!RouteMath.Finite(exposed))return false;
        double excavatedWidth=Settings.BottomWidth/2+Settings.BankRun;
        foreach(double candidate in CanalCutLimits.Radii(size))
        {
            if(RouteMath.Distance(new RoutePoint(x,z),Path)+candidate>excavatedWidth)continue;
            double terrain=Height(x,z),slope=SlopeBound(x,z,candidate);double desired=Math.Max(terrain+candidate*Math.Sqrt(1+slope*slope)+.03,exposed);
            if(desired-candidate>=exposed-.08)continue;
            centerY=desired;radius=candidate;return true;
        }
        return false;
    }
}
public sealed class RouteDraft
{
    public RouteSettings Settings=new RouteSettings{CornerRadius=6};
    private readonly List<RoutePoint> points=new List<RoutePoint>();
    public RouteSurface Confirmed { get; private set; }
    public int Revision { get; private set; }
    public RoutePoint[] Points { get { return points.ToArray(); } }
    public bool IsContinuationDraft { get; private set; }
    /// <summary>
    /// A continuation keeps its first two points, the old endpoint and the aligned starter, fixed.
    /// </summary>
    public int LockedStartCount { get { return IsContinuationDraft ? 2 : 0; } }

    /// <summary>
    /// Seeds the draft with the confirmed path's last point and a point 2.5 m further along the
    /// last segment's direction. The new route therefore leaves tangent to the old one. Settings
    /// are copied from the confirmed guide.
    /// </summary>
    public void BeginContinuation()
    {
        if(Confirmed==null)throw new InvalidOperationException("No confirmed guide to continue.");
        if(IsContinuationDraft)throw new InvalidOperationException("A continuation draft already exists; cancel or confirm it first.");
        Confirmed.Validate();
        RoutePoint[] path=Confirmed.Path;
        RoutePoint end=path[path.Length-1],previous=path[path.Length-2];
        double length=RoutePoint.Distance(previous,end);if(length<1e-7)throw new InvalidOperationException("Endpoint direction unavailable.");
        double suggestedLength=2.5;
        var suggestion=new RoutePoint(end.X+(end.X-previous.X)/length*suggestedLength,end.Z+(end.Z-previous.Z)/length*suggestedLength);
        points.Clear();points.Add(end);points.Add(suggestion);Settings=Confirmed.Settings.Copy();IsContinuationDraft=true;Revision++;
    }
    /// <summary>
    /// Rejecting after == 0 in a continuation stops a point from being inserted between the two
    /// locked starter points. An index past the end appends.
    /// </summary>
    public void Add(RoutePoint p,int after=-1){if(IsContinuationDraft&&after==0)throw new InvalidOperationException("Keep the aligned starter segment intact.");if(points.Count==16)throw new ArgumentException("At most 16 points.");if(!RouteMath.Finite(p.X)||!RouteMath.Finite(p.Z))throw new ArgumentException("Invalid point.");if(after<0)points.Add(p);else points.Insert(Math.Min(points.Count,after+1),p);Revision++;}
    public void Move(int i,RoutePoint p){if(i<LockedStartCount)throw new InvalidOperationException("Continuation join points are locked; cancel or clear this draft to replan.");if(!RouteMath.Finite(p.X)||!RouteMath.Finite(p.Z))throw new ArgumentException("Invalid point.");points[i]=p;Revision++;}
    public void Remove(int i){if(i<LockedStartCount)throw new InvalidOperationException("Continuation join points are locked.");points.RemoveAt(i);Revision++;}
    public void ChangeSettings(RouteSettings s){s.Validate();Settings=s.Copy();Revision++;}
    /// <summary>
    /// A continuation needs at least one point beyond the two locked ones. The surface is stamped
    /// with the current Revision so Confirm can detect later edits.
    /// </summary>
    public RouteSurface Prepare(double sea){if(IsContinuationDraft&&points.Count<3)throw new InvalidOperationException("Add the next endpoint after the aligned starter before previewing.");return RouteSurface.Prepare(points,Settings,sea,Revision);}
    public void Confirm(RouteSurface surface){surface.Validate();if(surface.Revision!=Revision)throw new ArgumentException("Draft changed; preview again.");Confirmed=surface;IsContinuationDraft=false;}
    /// <summary>
    /// Validates before adopting the surface, then reloads its controls and settings into the
    /// draft.
    /// </summary>
    public void Load(RouteSurface surface){surface.Validate();Confirmed=surface;Restore();}
    public void Restore(){IsContinuationDraft=false;points.Clear();if(Confirmed!=null){points.AddRange(Confirmed.Controls);Settings=Confirmed.Settings.Copy();}Revision++;}
    public void ClearDraft(){IsContinuationDraft=false;points.Clear();Revision++;}
    public void DeleteConfirmed(){IsContinuationDraft=false;Confirmed=null;points.Clear();Revision++;}
}
public sealed class GuideDeleteResult
{
    public string RecoveryPath { get; internal set; } = "";
    public string Warning { get; internal set; } = "";
}
public static class RouteGuideStore
{
    /// <summary>
    /// Identity is limited to ASCII letters, digits, '-' and '_' and at most 96 characters, so the
    /// resulting file always sits directly in root.
    /// </summary>
    public static string ActivePath(string root,string identity)
    {
        if(string.IsNullOrEmpty(identity)||identity.Length>96||identity.Any(c=>!((c>='a'&&c<='z')||(c>='A'&&c<='Z')||(c>='0'&&c<='9')||c=='-'||c=='_')))throw new ArgumentException("Invalid world/character guide identity.");
        return Path.Combine(Path.GetFullPath(root),identity+".guide");
    }
    /// <summary>
    /// Returns false when the path or its folder is missing. It throws when the path is a directory
    /// instead of reporting it as absent.
    /// </summary>
    private static bool HasFile(string path)
    {
        try
        {
            if((File.GetAttributes(path)&FileAttributes.Directory)!=0)throw new IOException("Guide path is not a file.");
            return true;
        }
        catch(FileNotFoundException){return false;}
        catch(DirectoryNotFoundException){return false;}
    }
    public static void Save(string root,string identity,RouteSurface surface)
    {
        // Writes the full encoding to a .tmp file first, then swaps it in. An existing file is
        // kept as .previous by File.Replace. The first time a file whose int at byte 4 is 1 is
        // overwritten by one whose int there is 2, the old file is also copied once to
        // .v1-before-rounded.
        string path=ActivePath(root,identity);byte[] data=RouteCodec.Encode(surface,identity);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temporary=path+".tmp";File.WriteAllBytes(temporary,data);
        if(HasFile(path)){byte[] previousBytes=File.ReadAllBytes(path);string migrationBackup=path+".v1-before-rounded";if(data.Length>8&&BitConverter.ToInt32(data,4)==2&&previousBytes.Length>8&&BitConverter.ToInt32(previousBytes,4)==1&&!File.Exists(migrationBackup))File.Copy(path,migrationBackup);File.Replace(temporary,path,path+".previous");} else File.Move(temporary,path);
    }
    public static RouteSurface Load(string root,string identity)
    {
        // A missing file and one over 1,400,000 bytes get the same message. The size cap is
        // checked before any bytes are read.
        string path=ActivePath(root,identity);FileInfo info=new FileInfo(path);if(!info.Exists||info.Length>1400000)throw new IOException("No saved guide for this world and character.");
        return RouteCodec.Decode(File.ReadAllBytes(path),identity);
    }
    /// <summary>
    /// The exact compatible file is preserved in the character-scoped Deleted
    /// folder as a recovery point; companion helper files are archived best-effort.
    /// </summary>
    public static GuideDeleteResult Delete(string root,string identity,RouteDraft draft)
    {
        if(draft==null)throw new ArgumentNullException("draft");
        string path=ActivePath(root,identity);GuideDeleteResult result=new GuideDeleteResult();string recoveryBase=null;
        // The recovery name stem (UTC timestamp plus GUID under Deleted/identity) is created on
        // first use only. The main file and its companions therefore share one stem, and no folder
        // is made when nothing is archived.
        Func<string> recoveryFile=delegate
        {
            if(recoveryBase==null)
            {
                string folder=Path.Combine(Path.GetDirectoryName(path),"Deleted",identity);Directory.CreateDirectory(folder);
                recoveryBase=Path.Combine(folder,DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff")+"-"+Guid.NewGuid().ToString("N"));
            }
            return recoveryBase;
        };
        // The main file is moved before the draft is cleared. If the move throws, the draft keeps
        // its confirmed guide. When no file exists the draft is still cleared.
        if(HasFile(path)){string recovery=recoveryFile()+".guide";File.Move(path,recovery);result.RecoveryPath=recovery;}
        draft.DeleteConfirmed();
        // Companion files are archived under the same stem with their suffix. A failure only sets
        // Warning and does not stop the remaining suffixes.
        foreach(string suffix in new[]{".previous",".tmp",".v1-before-rounded"})
        {
            try{if(HasFile(path+suffix))File.Move(path+suffix,recoveryFile()+suffix);}
            catch(IOException){result.Warning="An inactive recovery file could not be archived; it will not be loaded.";}
            catch(UnauthorizedAccessException){result.Warning="An inactive recovery file could not be archived; it will not be loaded.";}
        }
        return result;
    }
}
public sealed class GuideDeleteConfirmation
{
    private string identity="";
    private int revision;
    public bool IsPending { get; private set; }
    public void Begin(string currentIdentity,int currentRevision){identity=currentIdentity;revision=currentRevision;IsPending=true;}
    /// <summary>
    /// True only while pending and while both identity and revision still equal the values captured
    /// by Begin.
    /// </summary>
    public bool Matches(string currentIdentity,int currentRevision){return IsPending&&identity==currentIdentity&&revision==currentRevision;}
    public void Cancel(){IsPending=false;identity="";}
}

public sealed class GuideContinuationConfirmation
{
    private string identity="";
    private int revision;
    private RouteSurface source;
    public bool Pending { get; private set; }
    public void Begin(string id,int rev,RouteSurface guide)
    {
        if(guide==null)throw new InvalidOperationException("No confirmed guide to continue.");
        identity=id;revision=rev;source=guide;Pending=true;
    }
    /// <summary>
    /// Also requires the very same surface instance, so reloading or replacing the guide
    /// invalidates a pending continuation even if identity and revision match.
    /// </summary>
    public bool Matches(string id,int rev,RouteSurface guide){return Pending&&identity==id&&revision==rev&&ReferenceEquals(source,guide);}
    public void Cancel(){Pending=false;identity="";source=null;}
}
}
