// The example host: starts the stand-in world with both plugins, then reads commands from
// standard input, one a line (see README).
using System;
using System.IO;

string config = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "tunnelheim-host-config");
System.Console.WriteLine("Config folder: " + config);
var session = new HostSession(config);
string line;
while ((line = System.Console.ReadLine()) != null)
{
    System.Console.WriteLine("> " + line);
    try { if (!session.Execute(line)) break; }
    catch (Exception e) { System.Console.WriteLine("Host command failed: " + e.GetBaseException().Message); }
}
