/*
 * Runs send_code_to_revit, the assistant's execute_revit_code tool. The C# code is compiled here,
 * off Revit's thread (a compile never touches the document), against the loaded assemblies that
 * CompilationAssemblySelector picks; the compiled method then runs in Revit through the handler.
 * Auto mode wraps the run in one transaction, manual mode leaves transactions to the code. Apart
 * from a timeout, the answer is an ExecutionResultInfo, so a compile error or a bad parameter is
 * reported with success false and its message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.UI;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Utils;

namespace RevitMCPCommandSet.Commands.ExecuteDynamicCode
{
    /// <summary>
    /// Compiles C# code and runs it on the open document.
    /// </summary>
    public class ExecuteCodeCommand : NudgingCommandBase
    {
        /// <summary>Compile errors listed in the answer; the rest are only counted.</summary>
        private const int MaxDiagnostics = 10;

        /// <summary>
        /// The code is the body of this method; it sees uiApp, document and parameters and may
        /// return a small plain object.
        /// </summary>
        private const string Prefix =
            "using System;\nusing System.Collections.Generic;\nusing System.Linq;\nusing System.Text;\n" +
            "using Autodesk.Revit.DB;\nusing Autodesk.Revit.UI;\n" +
            "public static class RevitCodeScript\n{\n" +
            "public static object Run(UIApplication uiApp, Document document, object[] parameters)\n{\n";
        private const string Suffix = "\nreturn null;\n}\n}\n";

        private static readonly int PrefixLines = Prefix.Count(c => c == '\n');
        private static readonly ConcurrentDictionary<string, MethodInfo> Compiled = new ConcurrentDictionary<string, MethodInfo>();

        private ExecuteCodeEventHandler _handler => (ExecuteCodeEventHandler)Handler;
        public override string CommandName => "send_code_to_revit";

        public ExecuteCodeCommand(UIApplication uiApp)
            : base(new ExecuteCodeEventHandler(), uiApp) { }

        public override object Execute(JObject parameters, string requestId)
        {
            var result = new ExecutionResultInfo();
            int waitMs;
            bool autoMode;
            object[] arguments;
            try
            {
                string code = parameters?["code"]?.Type == JTokenType.String ? (string)parameters["code"] : null;
                if (string.IsNullOrWhiteSpace(code))
                    throw new ArgumentException("send_code_to_revit requires code: the C# body of a method that sees uiApp, document and parameters and returns a small plain object.");
                string mode = parameters["mode"]?.Type == JTokenType.String ? ((string)parameters["mode"]).ToLowerInvariant() : parameters["mode"] == null ? "auto" : null;
                if (mode != "auto" && mode != "manual")
                    throw new ArgumentException("mode must be \"auto\" (one transaction around the code) or \"manual\" (the code manages its own transactions).");
                autoMode = mode == "auto";
                JToken args = parameters["parameters"];
                if (args != null && args.Type != JTokenType.Array && args.Type != JTokenType.Null)
                    throw new ArgumentException("parameters must be an array.");
                arguments = (args as JArray)?.Select(a => a is JValue v ? v.Value : (object)a.ToString()).ToArray() ?? new object[0];
                waitMs = CommandTimeouts.CodeWaitMs((parameters["timeout_seconds"] as JValue)?.Value, out _);

                // A timed-out call still queued in Revit runs with the handler's parameters when
                // Revit gets to it, so new code must not replace them before then.
                if (Event.IsPending)
                    throw new InvalidOperationException("A previous send_code_to_revit call is still queued in Revit and may still run; check the model, then call again.");
                var clock = Stopwatch.StartNew();
                MethodInfo method = Compile(code, result);
                clock.Stop();
                result.CompileMs = clock.ElapsedMilliseconds;
                if (method == null) return result;

                _handler.SetParameters(method, arguments, autoMode, result);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
                return result;
            }

            // The caller's timeout_seconds is the exact wait; without it the per-command default
            // and the process-wide override apply, as CodeWaitMs already resolved.
            if (!RaiseAndWaitExactly(waitMs))
                return TimedOut("send_code_to_revit timed out");
            return _handler.Result;
        }

        /// <summary>
        /// Compiles the code, or takes it from the cache when the same code was compiled before;
        /// null with the errors in the result when it does not compile.
        /// </summary>
        private static MethodInfo Compile(string code, ExecutionResultInfo result)
        {
            string source = Prefix + code + Suffix;
            string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
            if (Compiled.TryGetValue(key, out MethodInfo cached))
            {
                result.CompileCache = "hit";
                return cached;
            }
            result.CompileCache = "miss";

            var references = CompilationAssemblySelector.Select(AppDomain.CurrentDomain.GetAssemblies())
                .Select(a => MetadataReference.CreateFromFile(a.Location));
            var compilation = CSharpCompilation.Create(
                "RevitCodeScript_" + key.Substring(0, 16),
                new[] { CSharpSyntaxTree.ParseText(source) },
                references,
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: OptimizationLevel.Release));
            using (var image = new MemoryStream())
            {
                var emitted = compilation.Emit(image);
                var errors = emitted.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).ToList();
                result.Warnings.AddRange(emitted.Diagnostics
                    .Where(d => d.Severity == DiagnosticSeverity.Warning && d.Id != "CS0162")
                    .Take(MaxDiagnostics).Select(Describe));
                if (!emitted.Success)
                {
                    result.Success = false;
                    result.ErrorMessage = "The code does not compile:\n" + string.Join("\n", errors.Take(MaxDiagnostics).Select(Describe));
                    result.OmittedDiagnostics = Math.Max(0, errors.Count - MaxDiagnostics);
                    return null;
                }
                Assembly assembly = Assembly.Load(image.ToArray());
                MethodInfo method = assembly.GetType("RevitCodeScript").GetMethod("Run");
                Compiled[key] = method;
                return method;
            }
        }

        /// <summary>A diagnostic with its line counted in the caller's code.</summary>
        private static string Describe(Diagnostic d)
        {
            int line = d.Location.GetLineSpan().StartLinePosition.Line + 1 - PrefixLines;
            return "Line " + line + ": " + d.Id + " " + d.GetMessage();
        }
    }
}
