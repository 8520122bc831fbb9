/*
 * Runs compiled code on the active document for send_code_to_revit. In auto mode the call runs in
 * one transaction whose failures are captured as text; an exception or a failed commit rolls it
 * back. In manual mode the code runs as it is. The returned object is written into the result as
 * JSON (a string is kept as it is).
 */
using System;
using System.Reflection;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using RevitMCPCommandSet.Services;
using RevitMCPCommandSet.Utils;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Commands.ExecuteDynamicCode
{
    public class ExecuteCodeEventHandler : IExternalEventHandler, IWaitableExternalEventHandler, ICompletionReset
    {
        private readonly ManualResetEvent _done = new ManualResetEvent(false);
        private MethodInfo _method;
        private object[] _arguments;
        private bool _autoMode;

        /// <summary>The answer of the last run.</summary>
        public ExecutionResultInfo Result { get; private set; }

        public void SetParameters(MethodInfo method, object[] arguments, bool autoMode, ExecutionResultInfo result)
        {
            _method = method;
            _arguments = arguments;
            _autoMode = autoMode;
            Result = result;
        }

        public void Execute(UIApplication app)
        {
            var result = Result;
            try
            {
                Document document = app.ActiveUIDocument?.Document;
                if (document == null)
                    throw new InvalidOperationException("No document is open in Revit.");
                object value;
                if (_autoMode)
                {
                    var failures = new CapturingFailurePreprocessor();
                    using (var transaction = new Transaction(document, "send_code_to_revit"))
                    {
                        transaction.Start();
                        var options = transaction.GetFailureHandlingOptions();
                        options.SetFailuresPreprocessor(failures);
                        transaction.SetFailureHandlingOptions(options);
                        try
                        {
                            value = Invoke(app, document);
                        }
                        catch
                        {
                            transaction.RollBack();
                            throw;
                        }
                        TransactionStatus status = transaction.Commit();
                        result.Failures.AddRange(failures.Messages);
                        if (status != TransactionStatus.Committed)
                            throw new InvalidOperationException("Revit rolled back the transaction; nothing was changed.");
                    }
                }
                else
                {
                    value = Invoke(app, document);
                }
                result.Result = value == null ? null : value as string ?? JsonConvert.SerializeObject(value,
                    new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore, MaxDepth = 8 });
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
            }
            finally
            {
                _done.Set();
            }
        }

        /// <summary>Calls the compiled method; an exception of the code itself comes out unwrapped.</summary>
        private object Invoke(UIApplication app, Document document)
        {
            try
            {
                return _method.Invoke(null, new object[] { app, document, _arguments });
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                throw ex.InnerException;
            }
        }

        public bool WaitForCompletion(int timeoutMilliseconds = 10000)
        {
            return _done.WaitOne(timeoutMilliseconds);
        }

        public void ResetCompletion()
        {
            _done.Reset();
        }

        public string GetName() => "Run code";
    }
}
