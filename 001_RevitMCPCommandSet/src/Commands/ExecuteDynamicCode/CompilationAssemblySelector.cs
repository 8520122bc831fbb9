/*
 * Picks one loaded assembly per simple name for script compilation, skipping dynamic assemblies
 * and those without a file location.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace RevitMCPCommandSet.Commands.ExecuteDynamicCode
{
    internal static class CompilationAssemblySelector
    {
        public static IEnumerable<Assembly> Select(IEnumerable<Assembly> assemblies)
        {
            // Names are grouped ignoring case; the highest version wins, and a tie on version goes
            // to the path that sorts first ignoring case.
            return assemblies
                .Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location))
                .GroupBy(a => a.GetName().Name, System.StringComparer.OrdinalIgnoreCase)
                .Select(g => g
                    .OrderByDescending(a => a.GetName().Version)
                    .ThenBy(a => a.Location, System.StringComparer.OrdinalIgnoreCase)
                    .First());
        }
    }
}
