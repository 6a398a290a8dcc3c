using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace TunnelheimBuildingFix;
internal static class CompatibilityGuard {
 /// <summary>
 /// Looks only at static methods, public or not, with exactly these parameter types. The return
 /// type must match exactly, and if names are given the parameter names must match in order. On any
 /// mismatch it throws instead of patching against a different signature. A null type throws before
 /// any lookup.
 /// </summary>
 internal static MethodInfo Require(Type type,string name,Type result,Type[] parameters,string[]? names=null){var method=type==null?throw new InvalidOperationException("Missing required type for "+name):type.GetMethod(name,BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static,null,parameters,null);if(method==null||!method.IsStatic||method.ReturnType!=result||names!=null&&!method.GetParameters().Select(p=>p.Name).SequenceEqual(names))throw new InvalidOperationException("Unsupported method contract: "+type.FullName+"."+name);return method;}
}
