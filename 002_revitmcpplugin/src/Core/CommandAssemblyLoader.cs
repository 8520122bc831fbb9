/*
 * Loads command-set DLLs and keeps one Assembly per full path. The first DLL with a given simple
 * name goes through LoadFrom. Any later path with the same name is read into memory and loaded
 * into its own non-collectible context. That context returns the plugin's SDK, JSON, plugin and
 * Revit API assemblies so types match across contexts, and finds other dependencies in the
 * plugin's context or in the DLL's folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using RevitMCPSDK.API.Interfaces;

namespace revit_mcp_plugin.Core
{
    /// <summary>
    /// Loads one command-set DLL. The first load of an assembly name uses the ordinary
    /// LoadFrom; every later one — a hot reload — gets a byte load in its own
    /// AssemblyLoadContext, so the files of a replaced version are not locked.
    /// </summary>
    internal static class CommandAssemblyLoader
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, Assembly> ByPath =
            new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> NamesLoaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal static Assembly Load(string assemblyPath, ILogger logger)
        {
            // The full path is the cache key, so relative and absolute spellings of one file share
            // an entry, and the dictionary ignores case.
            string full = Path.GetFullPath(assemblyPath);
            lock (Gate)
            {
                Assembly existing;
                // A path that is already loaded returns the cached assembly without reading the
                // file again.
                if (ByPath.TryGetValue(full, out existing))
                {
                    return existing;
                }

                // GetAssemblyName reads the name from the file without loading it; the name
                // decides between LoadFrom and a byte load.
                string name = AssemblyName.GetAssemblyName(full).Name;
                Assembly loaded;
                if (!NamesLoaded.Contains(name))
                {
                    loaded = Assembly.LoadFrom(full);
                }
                else
                {
                    // A second file with a name already loaded, such as the same command set from
                    // another versions\ folder, goes to its own context instead of LoadFrom.
                    loaded = ByteAssemblyLoader.Load(full);
                    logger.Info("Loaded {0} by bytes from {1} (another copy is already loaded).",
                                name, Path.GetDirectoryName(full));
                }

                ByPath[full] = loaded;
                // Both caches are updated only after a load succeeds, so a throwing load caches
                // nothing and the next call tries the same route again.
                NamesLoaded.Add(name);
                return loaded;
            }
        }
    }

    /// <summary>
    /// Byte-loads a command-set DLL (and its .pdb when one sits beside it) into a fresh
    /// context. Assemblies with a stable identity are forwarded from the plugin's context
    /// instead of being duplicated: commands must see the same IRevitCommand type as the
    /// plugin, the same Newtonsoft.Json and the same plugin types. The Revit API dlls are
    /// forwarded too. Every other dependency comes from the plugin's context when it is
    /// already loaded there, else from beside the command set, else from the plugin's
    /// context.
    /// </summary>
    internal static class ByteAssemblyLoader
    {
        /// <summary>
        /// The counter only gives each context a distinct name; Interlocked keeps the names unique
        /// across threads.
        /// </summary>
        private static int _count;

        internal static Assembly Shared(string simpleName)
        {
            switch (simpleName)
            {
                case "RevitMCPSDK": return typeof(IRevitCommand).Assembly;
                case "Newtonsoft.Json": return typeof(Newtonsoft.Json.Linq.JObject).Assembly;
                case "RevitMCPPlugin": return typeof(ByteAssemblyLoader).Assembly;
                case "RevitAPI": return typeof(Autodesk.Revit.DB.Document).Assembly;
                case "RevitAPIUI": return typeof(Autodesk.Revit.UI.UIApplication).Assembly;
                default: return null;
            }
        }

        private static byte[] ReadPdb(string dllPath)
        {
            string pdb = Path.ChangeExtension(dllPath, ".pdb");
            return File.Exists(pdb) ? File.ReadAllBytes(pdb) : null;
        }

        internal static Assembly Load(string dllPath)
        {
            // The plugin's own load context becomes the one used for lookups, and Default is used
            // when GetLoadContext finds none.
            var plugin = System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(typeof(ByteAssemblyLoader).Assembly)
                         ?? System.Runtime.Loader.AssemblyLoadContext.Default;
            var context = new CommandSetContext(
                "gardetec-commandset-" + Interlocked.Increment(ref _count),
                Path.GetDirectoryName(dllPath),
                plugin);
            return context.LoadBytes(dllPath);
        }

        private sealed class CommandSetContext : System.Runtime.Loader.AssemblyLoadContext
        {
            private readonly string _dir;
            private readonly System.Runtime.Loader.AssemblyLoadContext _plugin;

            internal CommandSetContext(string name, string dir, System.Runtime.Loader.AssemblyLoadContext plugin)
                : base(name, isCollectible: false)
            {
                _dir = dir;
                _plugin = plugin;
            }

            internal Assembly LoadBytes(string dllPath)
            {
                byte[] pdb = ReadPdb(dllPath);
                // The whole file is read into memory before loading, so the file on disk is not
                // held open after the load ends.
                using (var dll = new MemoryStream(File.ReadAllBytes(dllPath)))
                using (var pdbStream = pdb != null ? new MemoryStream(pdb) : null)
                {
                    return LoadFromStream(dll, pdbStream);
                }
            }

            protected override Assembly Load(AssemblyName wanted)
            {
                Assembly shared = ByteAssemblyLoader.Shared(wanted.Name);
                if (shared != null)
                {
                    return shared;
                }

                // An assembly already loaded in the plugin's context is reused as-is.
                foreach (Assembly asm in _plugin.Assemblies)
                {
                    AssemblyName n = asm.GetName();
                    // A request with no version accepts any loaded copy; otherwise the versions
                    // must match exactly, and a mismatch falls through to the DLL's folder.
                    if (string.Equals(n.Name, wanted.Name, StringComparison.OrdinalIgnoreCase)
                        && (wanted.Version == null || n.Version == wanted.Version))
                    {
                        return asm;
                    }
                }

                string local = Path.Combine(_dir, wanted.Name + ".dll");
                if (File.Exists(local))
                {
                    // A dependency found beside the DLL is byte-loaded into this same context, so
                    // its own references also come back through this method.
                    return LoadBytes(local);
                }

                // Fall back to the plugin's context, like the runtime's default resolution.
                try
                {
                    return _plugin.LoadFromAssemblyName(wanted);
                }
                catch (Exception)
                {
                    // Returning null hands resolution back to the runtime's default lookup.
                    return null;
                }
            }
        }
    }
}
