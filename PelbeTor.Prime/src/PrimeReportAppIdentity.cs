/*
 * Builds a version label for PelbeTor Prime, in Spanish when the language is "es" and in English
 * otherwise. Label takes the engine assembly's version and the version of any "PelbeTorPrime"
 * assembly in the same load context, then hands both to Format.
 */
using System.Linq;
using PelbeTor.Core;

namespace PelbeTor.Prime;

internal static class PrimeReportAppIdentity
{
    internal static string Label(string? language = null)
    {
        var engine = typeof(PrimeReports).Assembly;
        var loadContext = System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(engine);
        // With no such assembly, or no load context, the shell version is null and Format leaves
        // it out.
        var shellAssembly = loadContext?.Assemblies.Select(assembly => assembly.GetName()).FirstOrDefault(name =>
            name.Name == "PelbeTorPrime");
        return Format(shellAssembly?.Version, engine.GetName().Version, language ?? UiText.Language);
    }

    internal static string Format(Version? shell, Version? engine, string language)
    {
        var spanish = language == "es";
        var role = spanish ? "motor de informes" : "report engine";
        var engineLabel = engine?.ToString(3) ?? (spanish ? "no identificado" : "unidentified");

        if (shell is null)
            return $"PelbeTor Prime · {role} {engineLabel}";

        var shellLabel = shell.ToString(3);
        // Compares three-part strings, so engine 2.1.0 with shell 2.1.0 yields "PelbeTor Prime
        // 2.1.0".
        return shellLabel == engineLabel ? $"PelbeTor Prime {shellLabel}" : $"PelbeTor Prime {shellLabel} · {role} {engineLabel}";
    }
}
