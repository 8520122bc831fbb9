/*
 * Runs Revit's IFC Open-and-Reference import without a compile-time reference to the importer
 * assembly. FindImporterType locates the importer class, either already loaded or beside the Revit
 * API. CreateMethod and ReferenceMethod pick its entry points by name and parameter type names,
 * and ImportInto calls CreateImporter, then ReferenceIFC on the object it returns. IsAvailable
 * repeats the same lookups without importing, and the importer's static log is closed after every
 * import attempt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;

namespace RevitMCPCommandSet.Services.Files
{
    /// <summary>
    /// Revit's IFC Open + Reference import, invoked by reflection on the Revit.IFC.Import assembly.
    /// When the importer or its entry points are missing, this reports so instead of guessing
    /// signatures.
    /// </summary>
    internal static class IfcReferenceImporter
    {
        private const string AssemblyName = "Revit.IFC.Import";
        private const string ImporterTypeName = "Revit.IFC.Import.Importer";
        /// <summary>
        /// Text naming the route taken, built from the assembly name and the two entry points.
        /// </summary>
        internal const string MethodName = AssemblyName + " Importer.CreateImporter + ReferenceIFC (Open, Reference)";

        /// <summary>Whether the importer and both entry points can be found; <paramref name="why"/> says why not.</summary>
        internal static bool IsAvailable(out string why)
        {
            // Any failure in the lookups, such as the assembly failing to load, becomes a false
            // answer with the message placed in why.
            try
            {
                Type importer = FindImporterType();
                if (importer == null)
                {
                    why = "Revit.IFC.Import is not installed with this Revit";
                    return false;
                }
                // Both entry points are needed; finding only one still reports the importer as
                // unusable.
                if (CreateMethod(importer) == null || ReferenceMethod(importer) == null)
                {
                    why = "this Revit's IFC importer has no CreateImporter/ReferenceIFC";
                    return false;
                }
                why = null;
                return true;
            }
            catch (Exception ex)
            {
                why = "the IFC importer could not be loaded (" + ex.Message + ")";
                return false;
            }
        }

        /// <summary>
        /// Creates the importer with the options Action=Open and Intent=Reference and runs
        /// ReferenceIFC into <paramref name="target"/>; the importer's log is closed afterwards.
        /// </summary>
        internal static void ImportInto(Document target, string ifcPath)
        {
            // Repeats the lookups instead of relying on an earlier IsAvailable result, and throws
            // InvalidOperationException when anything is missing.
            Type importer = FindImporterType();
            if (importer == null) throw new InvalidOperationException(AssemblyName + " is not installed with this Revit.");
            MethodInfo create = CreateMethod(importer);
            MethodInfo reference = ReferenceMethod(importer);
            if (create == null || reference == null) throw new InvalidOperationException("This Revit's IFC importer has no CreateImporter/ReferenceIFC.");

            // Passed as the IDictionary third argument that CreateMethod requires.
            IDictionary<string, string> options = new Dictionary<string, string>
            {
                ["Action"] = "Open",
                ["Intent"] = "Reference",
            };
            try
            {
                // CreateImporter is static, hence the null instance; the object it returns is what
                // ReferenceIFC is then called on, with the same document and path.
                object service = Invoke(create, null, target, ifcPath, options);
                if (service == null) throw new InvalidOperationException("The IFC importer did not start.");
                Invoke(reference, service, target, ifcPath);
            }
            finally
            {
                // Runs whether the import succeeded or threw, so the log is closed after a failure
                // as well.
                CloseLog(importer);
            }
        }

        /// <summary>
        /// The importer's class: taken from an already loaded Revit.IFC.Import assembly, or loaded
        /// from the Revit API's folder; null when neither exists.
        /// </summary>
        private static Type FindImporterType()
        {
            // An assembly already in the process, matched by simple name ignoring case, is reused
            // first, so it is not loaded a second time.
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, AssemblyName, StringComparison.OrdinalIgnoreCase));
            if (assembly == null)
            {
                string folder = Path.GetDirectoryName(typeof(Document).Assembly.Location);
                string candidate = string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, AssemblyName + ".dll");
                if (candidate == null || !File.Exists(candidate)) return null;
                // Otherwise the DLL must sit in the folder of the assembly that defines Document;
                // exceptions from LoadFrom pass to the caller.
                assembly = Assembly.LoadFrom(candidate);
            }
            // With throwOnError false, a missing class returns null, which callers handle like a
            // missing assembly.
            return assembly.GetType(ImporterTypeName, throwOnError: false);
        }

        private static MethodInfo CreateMethod(Type importer)
        {
            // Only public static CreateImporter methods whose parameters are named Document,
            // String and IDictionary`2 qualify, and the first match is used.
            return importer.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "CreateImporter" && ParametersAre(m, "Document", "String", "IDictionary`2"));
        }

        private static MethodInfo ReferenceMethod(Type importer)
        {
            return importer.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == "ReferenceIFC" && ParametersAre(m, "Document", "String"));
        }

        /// <summary>
        /// Compares the parameter count and each type's short Name, so namespaces and generic
        /// arguments are not checked: any IDictionary with two type arguments matches
        /// "IDictionary`2".
        /// </summary>
        private static bool ParametersAre(MethodInfo method, params string[] typeNames)
        {
            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length != typeNames.Length) return false;
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].ParameterType.Name != typeNames[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Reflection wraps whatever the importer throws in a TargetInvocationException; the inner
        /// exception is rethrown with its original stack trace.
        /// </summary>
        private static object Invoke(MethodInfo method, object target, params object[] args)
        {
            try
            {
                return method.Invoke(target, args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                // Throw always throws, so the throw after it is never reached; exceptions other
                // than TargetInvocationException pass through unchanged.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        private static void CloseLog(Type importerType)
        {
            try
            {
                // If TheLog or a public parameterless Close is absent, the null-conditional calls
                // do nothing, and any exception is swallowed so closing the log never replaces the
                // import's own outcome.
                object log = importerType.GetProperty("TheLog", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                log?.GetType().GetMethod("Close", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null)?.Invoke(log, null);
            }
            catch (Exception) { }
        }
    }
}
