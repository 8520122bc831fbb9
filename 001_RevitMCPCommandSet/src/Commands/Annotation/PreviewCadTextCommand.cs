/*
 * Two commands run CAD text work on Revit's API thread: preview takes an import id, and convert
 * takes a preview token plus an optional hide flag. Each one checks its JSON parameters strictly
 * and stores the work as a delegate on its own CadTextHandler. It then raises the guarded external
 * event through the base class and waits. Finally it returns whatever the handler left in Result.
 * The work gets ExecutionCancelled as a callback, so it can poll for cancellation while it runs.
 */
using System;
using System.Linq;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitMCPCommandSet.Cad;
using RevitMCPCommandSet.Security;

namespace RevitMCPCommandSet.Commands.Annotation;

public sealed class PreviewCadTextCommand:ExternalEventCommandBase
{
    public override string CommandName=>"preview_cad_text";
    public PreviewCadTextCommand(UIApplication app):base(new CadTextHandler(),app)
    {
    }
    public override object Execute(JObject parameters,string requestId)
    {
        // Any property other than importId is rejected, and the value must be a JSON integer. For
        // example, {"importId":"5"} fails because it is a string. int.TryParse also rejects values
        // outside int range, such as 3000000000.
        if(parameters==null||parameters.Properties().Any(x=>x.Name!="importId")||
           !(parameters["importId"]?.Type==Newtonsoft.Json.Linq.JTokenType.Integer)||
           !int.TryParse(parameters["importId"].ToString(),out int id)||id<=0)
                throw new ArgumentException("importId must be a positive integer; source paths are not accepted.");
        var handler=(CadTextHandler)Handler;
        // The lambda reads ExecutionCancelled each time it is called, so the conversion sees
        // cancellation that happens after it starts.
        handler.Work=app=>CadTextConversion.Preview(app.ActiveUIDocument.Document,id,()=>ExecutionCancelled,null);
        if(!RaiseAndWaitForCompletion(10000))throw new TimeoutException("CAD command timed out.");
        return handler.Result;
    }
}

public sealed class ConvertCadTextCommand:ExternalEventCommandBase
{
    public override string CommandName=>"convert_cad_text";
    public ConvertCadTextCommand(UIApplication app):base(new CadTextHandler(),app)
    {
    }
    public override object Execute(JObject parameters,string requestId)
    {
        // Only previewToken and hideOriginal are allowed. The token must be a string in hyphenated
        // "D" form, i.e. 8-4-4-4-12 hex digits.
        if(parameters==null||parameters.Properties().Any(x=>x.Name!="previewToken"&&x.Name!="hideOriginal")||
           !(parameters["previewToken"]?.Type==Newtonsoft.Json.Linq.JTokenType.String)||
           !Guid.TryParseExact((string)parameters["previewToken"],"D",out var token))throw new ArgumentException("A valid previewToken is required.");
        if(parameters["hideOriginal"]!=null&&parameters["hideOriginal"].Type!=Newtonsoft.Json.Linq.JTokenType.Boolean)
            throw new ArgumentException("hideOriginal must be boolean.");
        // A missing hideOriginal counts as false.
        bool hide=parameters.Value<bool?>("hideOriginal")==true;
        var handler=(CadTextHandler)Handler;
        handler.Work=app=>CadTextConversion.Convert(app.ActiveUIDocument.Document,token,hide,()=>ExecutionCancelled,null);
        if(!RaiseAndWaitForCompletion(10000))throw new TimeoutException("CAD command timed out.");
        return handler.Result;
    }
}

/// <summary>
/// The command's Execute sets Work before each run, and the guarded handler calls this Execute on
/// Revit's thread.
/// </summary>
internal sealed class CadTextHandler:IExternalEventHandler
{
    public Func<UIApplication,object> Work;public object Result;
    public void Execute(UIApplication app)
    {
        // Result is cleared first, so a run that throws cannot leave the previous run's result
        // behind. Only CadTextException becomes an error object. Other exceptions propagate to the
        // guarded handler, which carries them back to the waiting thread.
        Result=null;
        try{Result=Work(app);}
        catch(CadTextException ex){Result=new{success=false,error=ex.Message};}
    }
    public string GetName()=>"Luma CAD text conversion";
}
