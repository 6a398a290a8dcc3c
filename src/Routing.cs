/*
 * Plans a canal route over terrain and carves a target height surface around it. RouteDraft
 * collects up to 16 control points and settings. RouteMath.Compile turns the points into a path
 * sampled at least every 0.5 m, with rounded bends. RouteSurface.Prepare sizes a 0.5 m grid around
 * that path, and Set fills each node's original and carved height. A surface is accepted only
 * while its revision equals the draft's. RouteCodec and RouteGuideStore persist one surface per
 * identity and archive it on delete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TunnelheimBuildingFix {
public static class RouteCodec {
 /// <summary>
 /// Written first and compared on decode, so data without this header is rejected before anything
 /// else is read.
 /// </summary>
 const int Magic=0x47434854;
 /// <summary>
 /// The write order must match Decode field for field. Path is never stored, because Decode
 /// rebuilds it from the controls. Original and height values are written as interleaved pairs per
 /// node.
 /// </summary>
 public static byte[] Encode(RouteSurface s,string identity){
  s.Validate(); if(identity==null||identity.Length<1||identity.Length>96)throw new ArgumentException("Invalid guide identity");
  // The inner writer is disposed before ToArray, which flushes it. leaveOpen keeps the stream
  // usable for that call.
  using(var ms=new MemoryStream()){ using(var w=new BinaryWriter(ms,Encoding.UTF8,true)){w.Write(Magic);w.Write(1);w.Write(identity);
   w.Write(s.Revision);w.Write(s.NX);w.Write(s.NZ);w.Write(s.X0);w.Write(s.Z0);w.Write(s.Step);w.Write(s.Sea);
   w.Write(s.Settings.BottomWidth);w.Write(s.Settings.Depth);w.Write(s.Settings.BankRun);w.Write(s.Controls.Length);
   foreach(var p in s.Controls){w.Write(p.X);w.Write(p.Z);} for(int i=0;i<s.Heights.Length;i++){w.Write(s.Original[i]);w.Write(s.Heights[i]);}}
   return ms.ToArray();}
 }
 public static RouteSurface Decode(byte[] bytes,string identity){
  // The largest valid grid is 80000 nodes × 16 bytes = 1,280,000 bytes, which fits under this cap
  // with room for the header.
  if(bytes==null||bytes.Length>1400000||bytes.Length<100)throw new ArgumentException("Invalid guide size.");
  using(var ms=new MemoryStream(bytes,false)) using(var r=new BinaryReader(ms,Encoding.UTF8)){
   // The stored identity must equal the caller's, so a guide saved for another identity fails
   // here.
   if(r.ReadInt32()!=Magic||r.ReadInt32()!=1||r.ReadString()!=identity)throw new ArgumentException("Wrong guide version/world/character.");
   var s=new RouteSurface{Revision=r.ReadInt32(),NX=r.ReadInt32(),NZ=r.ReadInt32(),X0=r.ReadDouble(),Z0=r.ReadDouble(),Step=r.ReadDouble(),Sea=r.ReadDouble()};
   s.Settings=new RouteSettings{BottomWidth=r.ReadDouble(),Depth=r.ReadDouble(),BankRun=r.ReadDouble()};
   // The counts are checked before any array is allocated. The long multiply keeps a huge NX×NZ
   // from overflowing past the 80000 check.
   int c=r.ReadInt32(); if(c<2||c>16||s.NX<2||s.NZ<2||s.NX*(long)s.NZ>80000)throw new ArgumentException("Invalid guide bounds.");
   s.Controls=new RoutePoint[c]; for(int i=0;i<c;i++)s.Controls[i]=new RoutePoint(r.ReadDouble(),r.ReadDouble()); s.Path=RouteMath.Compile(s.Controls);
   // Exactly NX×NZ pairs of doubles must remain. For example, NX=10 and NZ=20 require exactly 3200
   // bytes, so both short and padded data fail.
   int n=s.NX*s.NZ; if(ms.Length-ms.Position!=n*16L)throw new ArgumentException("Truncated or extra guide data.");
   // Validate recomputes every height from its original, so any stored height that disagrees with
   // the settings and path is rejected.
   s.Original=new double[n];s.Heights=new double[n];for(int i=0;i<n;i++){s.Original[i]=r.ReadDouble();s.Heights[i]=r.ReadDouble();} s.Validate();return s;
  }
 }
}
[Serializable] public struct RoutePoint{public double X,Z;public RoutePoint(double x,double z){X=x;Z=z;}public static RoutePoint Lerp(RoutePoint a,RoutePoint b,double t)=>new RoutePoint(a.X+(b.X-a.X)*t,a.Z+(b.Z-a.Z)*t);public static double Distance(RoutePoint a,RoutePoint b)=>Math.Sqrt((a.X-b.X)*(a.X-b.X)+(a.Z-b.Z)*(a.Z-b.Z));}
/// <summary>
/// Ranges: width 2–32, depth 0.5–10, blend 2–24. NaN or infinity fails as well. Copy gives each
/// holder its own instance, so later edits don't leak into a stored surface.
/// </summary>
[Serializable] public sealed class RouteSettings{public double BottomWidth=14,Depth=3,BankRun=8;public RouteSettings Copy()=>new RouteSettings{BottomWidth=BottomWidth,Depth=Depth,BankRun=BankRun};public void Validate(){if(!RouteMath.Finite(BottomWidth)||BottomWidth<2||BottomWidth>32||!RouteMath.Finite(Depth)||Depth<.5||Depth>10||!RouteMath.Finite(BankRun)||BankRun<2||BankRun>24)throw new ArgumentException("Width 2–32 m, depth 0.5–10 m, bank blend 2–24 m per side.");}}
public static class RouteMath{
 /// <summary>
 /// Smooth is 0 for t≤0, 1 for t≥1, and 0.5 at t=0.5, with zero slope at both ends.
 /// </summary>
 public static bool Finite(double v)=>!double.IsNaN(v)&&!double.IsInfinity(v);public static double Clamp(double v,double a,double b)=>Math.Max(a,Math.Min(b,v));public static double Smooth(double t){t=Clamp(t,0,1);return t*t*(3-2*t);}
 /// <summary>
 /// Projects p onto the segment and clamps the projection to the endpoints. A segment shorter than
 /// 1e-6 m is treated as the point a.
 /// </summary>
 public static double SegmentDistance(RoutePoint p,RoutePoint a,RoutePoint b){double dx=b.X-a.X,dz=b.Z-a.Z,l=dx*dx+dz*dz;double u=l<1e-12?0:Clamp(((p.X-a.X)*dx+(p.Z-a.Z)*dz)/l,0,1);return RoutePoint.Distance(p,new RoutePoint(a.X+u*dx,a.Z+u*dz));}
 /// <summary>
 /// Returns positive infinity when the route has fewer than two points.
 /// </summary>
 public static double Distance(RoutePoint p,RoutePoint[] route){double best=double.PositiveInfinity;for(int i=1;i<route.Length;i++)best=Math.Min(best,SegmentDistance(p,route[i-1],route[i]));return best;}
 /// <summary>
 /// Segments count as intersecting when they strictly cross (opposite cross-product signs on both),
 /// or when any endpoint lies within 0.01 m of the other segment. The second test catches touching
 /// and collinear overlaps.
 /// </summary>
 static double Cross(RoutePoint a,RoutePoint b,RoutePoint c)=>(b.X-a.X)*(c.Z-a.Z)-(b.Z-a.Z)*(c.X-a.X);static bool Intersects(RoutePoint a,RoutePoint b,RoutePoint c,RoutePoint d){double c1=Cross(a,b,c),c2=Cross(a,b,d),c3=Cross(c,d,a),c4=Cross(c,d,b);if(c1*c2<0&&c3*c4<0)return true;return SegmentDistance(a,c,d)<.01||SegmentDistance(b,c,d)<.01||SegmentDistance(c,a,b)<.01||SegmentDistance(d,a,b)<.01;}
 /// <summary>
 /// Appends n evenly spaced points, ending exactly at end; the start is already in the output. For
 /// example, 1.2 m gives n=3 steps of 0.4 m.
 /// </summary>
 static void Line(List<RoutePoint> output,RoutePoint end){var start=output[output.Count-1];int n=Math.Max(1,(int)Math.Ceiling(RoutePoint.Distance(start,end)/.5));for(int i=1;i<=n;i++)output.Add(RoutePoint.Lerp(start,end,i/(double)n));}
 public static RoutePoint[] Compile(IList<RoutePoint> points){
  if(points.Count<2||points.Count>16)throw new ArgumentException("Place 2–16 route points.");double length=0;
  for(int i=0;i<points.Count;i++){if(!Finite(points[i].X)||!Finite(points[i].Z))throw new ArgumentException("Invalid route point.");if(i>0){double d=RoutePoint.Distance(points[i-1],points[i]);if(d<2)throw new ArgumentException("Keep adjacent points at least 2 m apart.");length+=d;}}
  if(length>96)throw new ArgumentException("This first planner supports routes up to 96 m. Plan a separate continuation.");
  // j starts at i+2, so neighbouring segments that share a vertex are never compared.
  for(int i=1;i<points.Count;i++)for(int j=i+2;j<points.Count;j++)if(Intersects(points[i-1],points[i],points[j-1],points[j]))throw new ArgumentException("Route crosses or doubles back onto itself.");
  var output=new List<RoutePoint>{points[0]};
  // angle is the cosine between the incoming and outgoing directions. Below -0.8, the route
  // reverses by more than about 143°. Example: legs of 10 m and 40 m give r=2.5. The bend starts
  // 2.5 m before b and ends 2.5 m after it, traced as a quadratic curve through b with max(4,
  // ceil(10))=10 samples. Because r is at most a quarter of each leg, bends at the two ends of one
  // leg never overlap.
  for(int i=1;i<points.Count-1;i++){var a=points[i-1];var b=points[i];var c=points[i+1];double la=RoutePoint.Distance(a,b),lb=RoutePoint.Distance(b,c);double angle=((b.X-a.X)*(c.X-b.X)+(b.Z-a.Z)*(c.Z-b.Z))/(la*lb);if(angle<-.8)throw new ArgumentException("This turn is too sharp; spread the points around the bend.");double r=Math.Min(6,Math.Min(la,lb)*.25);var s=RoutePoint.Lerp(b,a,r/la);var e=RoutePoint.Lerp(b,c,r/lb);Line(output,s);int n=Math.Max(4,(int)Math.Ceiling(r*4));for(int k=1;k<=n;k++){double t=k/(double)n;output.Add(RoutePoint.Lerp(RoutePoint.Lerp(s,b,t),RoutePoint.Lerp(b,e,t),t));}}
  Line(output,points[points.Count-1]);return output.ToArray();
 }
 /// <summary>
 /// The channel floor c is sea minus depth. It holds within half the bottom width and blends back
 /// to the original over BankRun. Min means terrain is only ever lowered. Example: sea 10, depth 3
 /// (c=7), width 14, run 8, original 12, distance 11 give t=0.5 and a height of 9.5.
 /// </summary>
 public static double Target(double original,double distance,RouteSettings s,double sea){double c=sea-s.Depth;return Math.Min(original,c+(original-c)*Smooth((distance-s.BottomWidth*.5)/s.BankRun));}
}
[Serializable] public sealed class RouteSurface{
 /// <summary>
 /// Original and Heights are row-major, with node index j*NX+i. Validate requires Step to be 0.5.
 /// </summary>
 public int Version=1,NX,NZ,Revision;public double X0,Z0,Step=.5,Sea;public RouteSettings Settings=new RouteSettings();public RoutePoint[] Controls=new RoutePoint[0],Path=new RoutePoint[0];public double[] Original=new double[0],Heights=new double[0];
 public static RouteSurface Prepare(IList<RoutePoint> controls,RouteSettings settings,double sea,int revision){
  settings.Validate();if(!RouteMath.Finite(sea))throw new ArgumentException("Invalid sea level.");var path=RouteMath.Compile(controls);
  double minX=path[0].X,maxX=minX,minZ=path[0].Z,maxZ=minZ;foreach(var p in path){minX=Math.Min(minX,p.X);maxX=Math.Max(maxX,p.X);minZ=Math.Min(minZ,p.Z);maxZ=Math.Max(maxZ,p.Z);}
  // The margin covers the full bank width plus 2 m, and the minimum is snapped down to a 0.5 m
  // multiple. Example: path X 0..10 with margin 17 gives minX=-17 and nx=ceil(44*2)+1=89 nodes.
  double margin=settings.BottomWidth*.5+settings.BankRun+2;minX=Math.Floor((minX-margin)*2)/2;minZ=Math.Floor((minZ-margin)*2)/2;int nx=(int)Math.Ceiling((maxX+margin-minX)*2)+1,nz=(int)Math.Ceiling((maxZ+margin-minZ)*2)+1;if(nx*(long)nz>80000)throw new ArgumentException("Route preview is too large; split it into shorter plans.");
  // Heights stay zero until Set is called for each node. Settings and controls are copied.
  return new RouteSurface{X0=minX,Z0=minZ,NX=nx,NZ=nz,Sea=sea,Revision=revision,Settings=settings.Copy(),Controls=new List<RoutePoint>(controls).ToArray(),Path=path,Original=new double[nx*nz],Heights=new double[nx*nz]};
 }
 public RoutePoint Node(int i)=>new RoutePoint(X0+(i%NX)*Step,Z0+(i/NX)*Step);
 /// <summary>
 /// A non-finite original height means terrain was unavailable, and it is rejected so no node gets
 /// a NaN target.
 /// </summary>
 public void Set(int i,double original){if(!RouteMath.Finite(original))throw new ArgumentException("Terrain not loaded; move closer or shorten the plan.");Original[i]=original;Heights[i]=RouteMath.Target(original,RouteMath.Distance(Node(i),Path),Settings,Sea);}
 public void Validate(){
  if(Version!=1||Step!=.5||NX<2||NZ<2||NX*(long)NZ>80000||!RouteMath.Finite(X0)||!RouteMath.Finite(Z0)||!RouteMath.Finite(Sea)||Original==null||Heights==null||Heights.Length!=NX*NZ||Original.Length!=NX*NZ)throw new ArgumentException("Invalid or incompatible saved guide.");
  // The stored path must match a recompile of the controls to within 1e-8 m, point for point.
  Settings.Validate();var expectedPath=RouteMath.Compile(Controls);if(Path==null||Path.Length!=expectedPath.Length)throw new ArgumentException("Invalid guide route.");for(int i=0;i<expectedPath.Length;i++)if(RoutePoint.Distance(expectedPath[i],Path[i])>1e-8)throw new ArgumentException("Guide route differs from controls.");
  for(int i=0;i<Heights.Length;i++)if(!RouteMath.Finite(Heights[i])||!RouteMath.Finite(Original[i])||Math.Abs(Heights[i]-RouteMath.Target(Original[i],RouteMath.Distance(Node(i),Path),Settings,Sea))>1e-7)throw new ArgumentException("Invalid guide surface.");
 }
 /// <summary>
 /// Bilinear interpolation between the four surrounding nodes. Clamping to NX-2 and NZ-2 lets a
 /// point on the far edge use the last cell with u or v equal to 1.
 /// </summary>
 public double Height(double x,double z){double gx=(x-X0)/Step,gz=(z-Z0)/Step;if(gx<0||gz<0||gx>NX-1||gz>NZ-1)throw new ArgumentException("Outside confirmed guide.");int i=Math.Min(NX-2,(int)gx),j=Math.Min(NZ-2,(int)gz);double u=gx-i,v=gz-j;double a=Heights[j*NX+i],b=Heights[j*NX+i+1],c=Heights[(j+1)*NX+i],d=Heights[(j+1)*NX+i+1];return (a+(b-a)*u)*(1-v)+(c+(d-c)*u)*v;}
 /// <summary>
 /// Scans every cell touching the square of half-side radius. Per cell, the larger of the two edge
 /// differences along each axis bounds the gradient there, and the maximum over all cells is
 /// returned. All of those cells must lie inside the grid.
 /// </summary>
 public double SlopeBound(double x,double z,double radius){int a=(int)Math.Floor((x-radius-X0)/Step),b=(int)Math.Floor((x+radius-X0)/Step),c=(int)Math.Floor((z-radius-Z0)/Step),d=(int)Math.Floor((z+radius-Z0)/Step);if(a<0||c<0||b>=NX-1||d>=NZ-1)throw new ArgumentException("Cut reaches guide edge.");double bound=0;for(int j=c;j<=d;j++)for(int i=a;i<=b;i++){double p=Heights[j*NX+i],px=Heights[j*NX+i+1],pz=Heights[(j+1)*NX+i],pxz=Heights[(j+1)*NX+i+1];double gx=Math.Max(Math.Abs(px-p),Math.Abs(pxz-pz))/Step,gz=Math.Max(Math.Abs(pz-p),Math.Abs(pxz-px))/Step;bound=Math.Max(bound,Math.Sqrt(gx*gx+gz*gz));}return bound;}
 /// <summary>
 /// Uses a default size of 0.75.
 /// </summary>
 public bool TryCut(double x,double z,double exposed,out double centerY,out double radius){return TryCut(x,z,exposed,0.75,out centerY,out radius);}
 /// <summary>
 /// Radii are tried in the order CanalCutLimits.Radii yields them, skipping any whose reach passes
 /// the outer bank edge. The centre sits r·sqrt(1+slope²)+0.03 above the ground, raised to exposed
 /// if lower. A radius is accepted only if its lowest point lies more than 0.08 below exposed. If
 /// no radius qualifies, or exposed is not finite, both outputs stay 0 and the result is false.
 /// </summary>
 public bool TryCut(double x,double z,double exposed,double size,out double centerY,out double radius){CanalCutLimits.Validate(size);centerY=radius=0;if(!RouteMath.Finite(exposed))return false;double bank=Settings.BottomWidth*.5+Settings.BankRun;foreach(double r in CanalCutLimits.Radii(size)){if(RouteMath.Distance(new RoutePoint(x,z),Path)+r>bank)continue;double ground=Height(x,z),slope=SlopeBound(x,z,r);double c=Math.Max(ground+r*Math.Sqrt(1+slope*slope)+.03,exposed);if(!(c-r>=exposed-.08)){centerY=c;radius=r;return true;}}return false;}
}
public sealed class RouteDraft{
 /// <summary>
 /// Revision increases on every edit, and Prepare stamps it onto the surface it builds.
 /// </summary>
 readonly List<RoutePoint> points=new List<RoutePoint>();public RouteSettings Settings=new RouteSettings();public RouteSurface Confirmed{get;private set;}public int Revision{get;private set;}
 public RoutePoint[] Points=>points.ToArray();
 /// <summary>
 /// after is the index to insert behind; values past the end append.
 /// </summary>
 public void Add(RoutePoint p,int after=-1){if(points.Count==16)throw new ArgumentException("At most 16 points.");if(!RouteMath.Finite(p.X)||!RouteMath.Finite(p.Z))throw new ArgumentException("Invalid point.");if(after<0)points.Add(p);else points.Insert(Math.Min(points.Count,after+1),p);Revision++;}
 public void Move(int i,RoutePoint p){if(!RouteMath.Finite(p.X)||!RouteMath.Finite(p.Z))throw new ArgumentException("Invalid point.");points[i]=p;Revision++;}public void Remove(int i){points.RemoveAt(i);Revision++;}
 public void ChangeSettings(RouteSettings s){s.Validate();Settings=s.Copy();Revision++;}public RouteSurface Prepare(double sea)=>RouteSurface.Prepare(points,Settings,sea,Revision);
 /// <summary>
 /// A surface prepared before any later edit has an older revision and is refused.
 /// </summary>
 public void Confirm(RouteSurface surface){surface.Validate();if(surface.Revision!=Revision)throw new ArgumentException("Draft changed; preview again.");Confirmed=surface;}
 public void Load(RouteSurface surface){surface.Validate();Confirmed=surface;Restore();}
 /// <summary>
 /// The revision changes even when nothing is confirmed, which invalidates any preview in progress.
 /// </summary>
 public void Restore(){points.Clear();if(Confirmed!=null){points.AddRange(Confirmed.Controls);Settings=Confirmed.Settings.Copy();}Revision++;}
 public void ClearDraft(){points.Clear();Revision++;}
 public void DeleteConfirmed(){Confirmed=null;points.Clear();Revision++;}
}
/// <summary>
/// An empty string means no active file was moved, or that no warning was raised.
/// </summary>
public sealed class GuideDeleteResult {
 public string RecoveryPath {get;internal set;} = "";
 public string Warning {get;internal set;} = "";
}
public static class RouteGuideStore {
 public static string ActivePath(string root,string identity){
  // Only ASCII letters, digits, '-' and '_' are allowed, so the identity cannot add path
  // separators or dots to the file name.
  if (string.IsNullOrEmpty(identity) || identity.Length > 96 || identity.Any(c => !((c>='a'&&c<='z') || (c>='A'&&c<='Z') || (c>='0'&&c<='9') || c=='-' || c=='_')))
   throw new ArgumentException("Invalid world/character guide identity.");
  return Path.Combine(Path.GetFullPath(root), identity + ".guide");
 }
 /// <summary>
 /// A missing file or folder returns false, and a directory at the path throws. Any other I/O error
 /// propagates.
 /// </summary>
 static bool HasFile(string path) {
  try {
   if ((File.GetAttributes(path) & FileAttributes.Directory) != 0) throw new IOException("Guide path is not a file.");
   return true;
  } catch (FileNotFoundException) {
   return false;
  } catch (DirectoryNotFoundException) {
   return false;
  }
 }
 public static void Save(string root,string identity,RouteSurface surface){
  string path=ActivePath(root,identity); byte[] bytes=RouteCodec.Encode(surface,identity); Directory.CreateDirectory(Path.GetDirectoryName(path));
  // The bytes are written to a temp file first. An existing guide is replaced with its old copy
  // kept as .previous; otherwise the temp file is simply moved into place.
  string temp=path+".tmp"; File.WriteAllBytes(temp,bytes); if(HasFile(path))File.Replace(temp,path,path+".previous"); else File.Move(temp,path);
 }
 public static RouteSurface Load(string root,string identity){
  // The size is checked before reading, so an oversized file is never loaded into memory.
  string path=ActivePath(root,identity); var info=new FileInfo(path); if(!info.Exists||info.Length>1400000)throw new IOException("No saved guide for this world and character.");
  return RouteCodec.Decode(File.ReadAllBytes(path),identity);
 }
 public static GuideDeleteResult Delete(string root,string identity,RouteDraft draft){
  if(draft==null)throw new ArgumentNullException(nameof(draft));
  string path=ActivePath(root,identity);
  var result=new GuideDeleteResult();
  string recoveryBase=null;
  // Creates the archive folder and a unique base name (UTC time plus a GUID) only on first use.
  // Every file moved in one delete shares that base.
  Func<string> EnsureRecoveryBase=()=>{
   if(recoveryBase==null){
    string archive=Path.Combine(Path.GetDirectoryName(path),"Deleted",identity);
    Directory.CreateDirectory(archive);
    recoveryBase=Path.Combine(archive,DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff")+"-"+Guid.NewGuid().ToString("N"));
   }
   return recoveryBase;
  };
  // If moving the active guide throws, the method stops before the draft is cleared.
  if(HasFile(path)) {
   string recovery=EnsureRecoveryBase()+".guide";
   File.Move(path,recovery);result.RecoveryPath=recovery;
  }
  draft.DeleteConfirmed();
  // Failures while archiving .previous or .tmp only set Warning, because the active guide is
  // already gone.
  foreach(string suffix in new[]{".previous",".tmp"}) {
   try {
    if(HasFile(path+suffix))File.Move(path+suffix,EnsureRecoveryBase()+suffix);
   } catch(IOException){
    result.Warning="An inactive recovery file could not be archived; it will not be loaded.";
   } catch(UnauthorizedAccessException){
    result.Warning="An inactive recovery file could not be archived; it will not be loaded.";
   }
  }
  return result;
 }
}
/// <summary>
/// Remembers the identity and revision seen when deletion was requested. Matches fails if either
/// has changed since Begin, or after Cancel.
/// </summary>
public sealed class GuideDeleteConfirmation {
 public bool IsPending {get;private set;}
 string identity = "";
 int revision;
 public void Begin(string currentIdentity,int currentRevision){
  identity=currentIdentity;revision=currentRevision;IsPending=true;
 }
 public bool Matches(string currentIdentity,int currentRevision)
  =>IsPending&&identity==currentIdentity&&revision==currentRevision;
 public void Cancel(){IsPending=false;identity="";}
}
}
