using System;
using System.Linq;
using System.Reflection;

namespace TunnelheimBuildingFix;

/// <summary>
/// Resolves upstream static methods by their exact signature and rejects
/// any mismatch before a dependent patch is applied.
/// </summary>
internal static class CompatibilityGuard
{
    // Match every parameter/return type exactly: names and ordering alone are
    // not a safe contract against a different upstream build.
    internal static MethodInfo Require(Type type, string name, Type result, Type[] parameters, string[] names = null)
    {
        // A null type means the upstream class was not found; failing here names the method that
        // needed it.
        if (type == null) throw new System.InvalidOperationException("Missing required type for " + name);
        var method = type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, parameters, null);
        // When names are given, parameter names must also match in order.
        if (method == null || !method.IsStatic || method.ReturnType != result || (names != null && !method.GetParameters().Select(p => p.Name).SequenceEqual(names))) throw new System.InvalidOperationException("Unsupported method contract: " + type.FullName + "." + name);
        return method;
    }
}
