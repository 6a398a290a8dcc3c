/*
 * Serializes a route surface to bytes and back. The layout is magic, format, identity, revision,
 * grid size and origin, settings, control points, then an Original and Heights pair for each cell.
 * Format 1 is written when CornerRadius is -1 and leaves the radius out, and format 2 stores it.
 * Decode rebuilds Path from the control points and never reads it from the data.
 */
using System;
using System.IO;
using System.Text;

namespace TunnelheimBuildingFix;

public static class RouteCodec
{
    private const int Magic=0x47434854;
    public static byte[] Encode(RouteSurface s,string identity)
    {
        // The identity must be 1 to 96 characters, and Decode rejects data whose stored identity
        // does not match the one it is given.
        s.Validate();if(identity==null||identity.Length<1||identity.Length>96)throw new ArgumentException("Invalid guide identity");
        using var m=new MemoryStream();using var w=new BinaryWriter(m,Encoding.UTF8,true);
        w.Write(Magic);w.Write(s.Settings.CornerRadius==-1d?1:2);w.Write(identity);w.Write(s.Revision);w.Write(s.NX);w.Write(s.NZ);w.Write(s.X0);w.Write(s.Z0);w.Write(s.Step);w.Write(s.Sea);
        w.Write(s.Settings.BottomWidth);w.Write(s.Settings.Depth);w.Write(s.Settings.BankRun);if(s.Settings.CornerRadius!=-1d)w.Write(s.Settings.CornerRadius);
        w.Write(s.Controls.Length);foreach(var p in s.Controls){w.Write(p.X);w.Write(p.Z);}for(int i=0;i<s.Heights.Length;i++){w.Write(s.Original[i]);w.Write(s.Heights[i]);}return m.ToArray();
    }
    public static RouteSurface Decode(byte[] bytes,string identity)
    {
        if(bytes==null||bytes.Length>1_400_000||bytes.Length<100)throw new ArgumentException("Invalid guide size.");
        using var m=new MemoryStream(bytes,false);using var r=new BinaryReader(m,Encoding.UTF8);int magic=r.ReadInt32(),format=r.ReadInt32();
        // A wrong magic, an unknown format or another identity all produce the same error.
        if(magic!=Magic||format is not 1 and not 2||r.ReadString()!=identity)throw new ArgumentException("Wrong guide version/world/character.");
        var s=new RouteSurface{Revision=r.ReadInt32(),NX=r.ReadInt32(),NZ=r.ReadInt32(),X0=r.ReadDouble(),Z0=r.ReadDouble(),Step=r.ReadDouble(),Sea=r.ReadDouble()};
        s.Settings=new(){BottomWidth=r.ReadDouble(),Depth=r.ReadDouble(),BankRun=r.ReadDouble(),CornerRadius=format==2?r.ReadDouble():-1};
        // The limits are 2 to 16 control points and at least 2 by 2 cells, with no more than
        // 80,000 cells in total. The product is computed as long so it cannot overflow.
        int n=r.ReadInt32();if(n<2||n>16||s.NX<2||s.NZ<2||(long)s.NX*s.NZ>80_000)throw new ArgumentException("Invalid guide bounds.");
        s.Controls=new RoutePoint[n];for(int i=0;i<n;i++)s.Controls[i]=new(r.ReadDouble(),r.ReadDouble());
        s.Path=RouteMath.Compile(s.Controls,s.Settings.CornerRadius);
        int count=s.NX*s.NZ;
        // Each cell holds two doubles, or 16 bytes. For example, NX=100 and NZ=50 give 5,000
        // cells, so exactly 80,000 bytes must remain.
        if(m.Length-m.Position!=(long)count*16)throw new ArgumentException("Truncated or extra guide data.");
        s.Original=new double[count];s.Heights=new double[count];for(int i=0;i<count;i++){s.Original[i]=r.ReadDouble();s.Heights[i]=r.ReadDouble();}s.Validate();return s;
    }
}
