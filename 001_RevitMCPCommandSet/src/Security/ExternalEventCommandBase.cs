/*
 * Runs a command's handler on Revit's API thread through an ExternalEvent, with guards around it.
 * The calling thread builds a Pending job holding the cancel callback, the summary and the
 * document last seen active. It publishes the job under _gate, raises the event, and polls the
 * job's Done flag every 100 ms. On Revit's thread, GuardedHandler takes the job, checks the
 * licence, cancellation, the 120-second age limit and that the document is still active. It then
 * asks the user for approval unless the command is a read command or auto-approval is allowed,
 * checks again, and runs the subclass handler. Only one job can be pending at a time. A finally
 * block clears _pending and sets Done, so the waiter always wakes, and any error is rethrown on
 * the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json.Linq;
using RevitMCPSDK.API.Interfaces;

namespace RevitMCPCommandSet.Security;

public abstract class ExternalEventCommandBase:IRevitCommand,IDisposable
{
    /// <summary>
    /// Commands in this set skip the approval dialog. Every other command needs the user to click
    /// Yes unless CanAutoApprove returns true.
    /// </summary>
    static readonly HashSet<string> ReadCommands=new(StringComparer.Ordinal){"get_available_family_types","get_current_view_elements","get_current_view_info","get_selected_elements","ai_element_filter","analyze_model_statistics","export_room_data","get_material_quantities","preview_cad_text"};
    /// <summary>
    /// _activeDocument is volatile because the ViewActivated handler writes it while the calling
    /// thread reads it.
    /// </summary>
    readonly ExternalEvent _event;readonly UIApplication _uiApp;volatile Document _activeDocument;readonly object _gate=new();bool _disposed;
    sealed class Pending
    {
        /// <summary>
        /// Started is set under _gate by Revit's thread. It tells the waiter whether the job can
        /// still be abandoned or must be waited out.
        /// </summary>
        public bool Started;public volatile bool Cancelled;public readonly ManualResetEventSlim Done=new(false);public readonly Stopwatch Age=Stopwatch.StartNew();public Func<bool> Cancel=()=>true;public Exception Error;public string Summary="";public Document Document;
    }
    Pending _pending;
    public abstract string CommandName{get;}
    public abstract object Execute(JObject parameters,string requestId);
    protected IExternalEventHandler Handler{get;}
    /// <summary>
    /// This is also true when no job is pending, so it reads as cancelled outside a run.
    /// </summary>
    protected bool ExecutionCancelled{get{lock(_gate)return _pending==null||_pending.Cancelled||_pending.Age.ElapsedMilliseconds>=120000||_pending.Cancel();}}
    /// <summary>
    /// These defaults make an unconfigured command refuse to run: it counts as cancelled, is
    /// treated as unlicensed and never auto-approves.
    /// </summary>
    public Func<bool> IsCancelled{get;set;}=()=>true;
    public Action<UIApplication> EnsureLicensed{get;set;}=_=>throw new UnauthorizedAccessException("Luma license is required.");
    public Func<bool> CanAutoApprove{get;set;}=()=>false;
    public string RequestSummary{get;set;}="";
    /// <summary>
    /// The document is captured now and refreshed on every view activation. Dispose removes the
    /// subscription.
    /// </summary>
    protected ExternalEventCommandBase(IExternalEventHandler handler,UIApplication uiApp){Handler=handler;_uiApp=uiApp;_activeDocument=uiApp.ActiveUIDocument?.Document;_event=ExternalEvent.Create(new GuardedHandler(this));uiApp.ViewActivated+=CaptureDocument;}
    void CaptureDocument(object sender,ViewActivatedEventArgs args)=>_activeDocument=_uiApp.ActiveUIDocument?.Document;
    sealed class GuardedHandler:IExternalEventHandler
    {
        ExternalEventCommandBase _owner;
        public GuardedHandler(ExternalEventCommandBase owner){_owner=owner;}
        public string GetName()=>"Luma Assistant approved command";
        public void Execute(UIApplication app)
        {
            // If Dispose has already released the job, _pending is null and nothing runs.
            Pending job;lock(_owner._gate){job=_owner._pending;if(job==null)return;job.Started=true;}
            void Check()
            {
                _owner.EnsureLicensed(app);

                // Check runs both before and after the dialog, because the user may take long
                // enough for the job to expire or be cancelled.
                if(job.Cancelled||job.Cancel()||job.Age.ElapsedMilliseconds>=120000)throw new OperationCanceledException("Command expired or connection closed.");
            }
            try
            {
                Check();
                var document=job.Document;
                // The document captured when the event was raised must still be valid and still be
                // the active one.
                void CheckDocument(){if(document==null||!document.IsValidObject||!document.Equals(app.ActiveUIDocument?.Document))throw new OperationCanceledException("Active document changed.");}
                CheckDocument();
                if(!ReadCommands.Contains(_owner.CommandName)&&!_owner.CanAutoApprove())
                {
                    var dialog=new TaskDialog("Luma Assistant — approve model change")
                    {
                        MainInstruction="Allow "+_owner.CommandName+"?",
                        MainContent="Document: "+document.Title+"\nReview the requested parameters in the details before approving.",
                        ExpandedContent=job.Summary,
                        CommonButtons=TaskDialogCommonButtons.Yes|TaskDialogCommonButtons.No,DefaultButton=TaskDialogResult.No
                    };
                    if(dialog.Show()!=TaskDialogResult.Yes)throw new OperationCanceledException("Model change declined.");
                }
                Check();CheckDocument();
                _owner.Handler.Execute(app);
            }
            catch(Exception ex){job.Error=ex;}
            finally{lock(_owner._gate){_owner._pending=null;job.Done.Set();}}
        }
    }
    /// <summary>
    /// Returns only after the job finishes; failures come back as exceptions.
    /// </summary>
    protected bool RaiseAndWaitForCompletion(int timeoutMilliseconds=10000)
    {
        var job=new Pending { Cancel=IsCancelled,Summary=RequestSummary,Document=_activeDocument };
        lock(_gate)
        {
            if(_disposed)throw new OperationCanceledException("Revit command guard is closed.");
            if(_pending!=null)throw new InvalidOperationException("Previous Revit event is still pending; do not retry.");
            // Cancellation is checked before raising, so an already-cancelled request never
            // reaches Revit.
            if(job.Cancel())throw new OperationCanceledException();
            // If Revit refuses the event, _pending is cleared so the next request is not blocked.
            _pending=job;if(_event.Raise()!=ExternalEventRequest.Accepted){_pending=null;throw new InvalidOperationException("Revit cannot accept this command.");}
        }
        while(!job.Done.Wait(100))
            if(job.Cancel()||job.Age.ElapsedMilliseconds>=120000)
            {
                // An unstarted job is abandoned at once but stays in _pending. When the handler
                // later runs, it sees Cancelled, throws, and clears it.
                lock(_gate){job.Cancelled=true;if(!job.Started)throw new OperationCanceledException("Revit command cancelled before execution.");}
                // A started job is in use on Revit's thread, so the waiter blocks until the
                // finally block signals Done.
                job.Done.Wait();
            }
        // Errors captured on Revit's thread, including a declined approval, are rethrown here.
        if(job.Error!=null)throw job.Error;
        return true;
    }

    /// <summary>
    /// Marks any pending job cancelled. An unstarted job is completed with an error and released,
    /// so its waiter wakes. A started job is left to finish under the handler's own checks.
    /// </summary>
    public void Dispose()
    {
        lock(_gate)
        {
            if(_disposed)return;_disposed=true;
            if(_pending!=null)
            {
                _pending.Cancelled=true;
                if(!_pending.Started)
                {
                    _pending.Error=new OperationCanceledException("Revit command guard is closed.");
                    _pending.Done.Set();
                    _pending=null;
                }
            }
        }
        _uiApp.ViewActivated-=CaptureDocument;
        _event.Dispose();
        _activeDocument=null;
    }
}
