using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using System;
namespace RevitMCPCommandSet.Utils{public static class ParameterUnitHelper{
/// <summary>Outcome of detecting whether a parameter is length-valued.</summary>
public enum LengthKind{Length,NotLength,Unknown}
/// <summary>Detects whether this parameter holds a length value, using Revit's own type system (ForgeTypeId) rather than a name/unit-label guess. Detection failure is reported as Unknown rather than silently defaulting, letting the caller refuse to write a length-valued parameter by bare number.</summary>
public static LengthKind DetectLength(Parameter param,out string typeDescription){
if(param?.Definition==null){typeDescription="(no Definition available)";return LengthKind.Unknown;}
try{
ForgeTypeId type=param.Definition.GetDataType();
if(type==null||string.IsNullOrEmpty(type.TypeId)){typeDescription="(GetDataType returned an empty ForgeTypeId)";return LengthKind.Unknown;}
typeDescription=type.TypeId;
return type.Equals(SpecTypeId.Length)?LengthKind.Length:LengthKind.NotLength;
}catch(Exception ex){typeDescription="(type detection threw: "+ex.Message+")";return LengthKind.Unknown;}
}
public static double MillimetersToFeet(double mm)=>UnitUtils.ConvertToInternalUnits(mm,UnitTypeId.Millimeters);
public static double FeetToMillimeters(double feet)=>UnitUtils.ConvertFromInternalUnits(feet,UnitTypeId.Millimeters);
/// <summary>Result of one parameter write attempt.</summary>
public struct ParameterWriteOutcome{public bool Success;public string Reason;public bool Cleared;public bool Converted;public double? InputMm;public double? WrittenFeet;}
/// <summary>Sets one parameter from a JSON token, branching by the parameter's real StorageType, and treating a null token as "clear this parameter".</summary>
public static ParameterWriteOutcome ApplyValue(Parameter param,JToken rawValue){
var o=new ParameterWriteOutcome();
if(param==null){o.Success=false;o.Reason="Parameter not found.";return o;}
if(param.IsReadOnly){o.Success=false;o.Reason="Parameter is read-only.";return o;}
bool isNull=rawValue==null||rawValue.Type==JTokenType.Null;
try{
if(isNull){
// Clear the parameter when the caller explicitly passes null.
switch(param.StorageType){
case StorageType.String:param.Set((string)null);break;
case StorageType.Integer:param.Set(0);break;
case StorageType.Double:param.Set(0.0);break;
case StorageType.ElementId:param.Set(ElementId.InvalidElementId);break;
default:o.Success=false;o.Reason="Cannot clear a parameter of StorageType '"+param.StorageType+"'.";return o;
}
o.Success=true;o.Cleared=true;return o;
}
switch(param.StorageType){
case StorageType.String:
o.Success=param.Set(rawValue.Type==JTokenType.String?rawValue.ToObject<string>():rawValue.ToString());
if(!o.Success)o.Reason="Revit rejected the value for this parameter.";
break;
case StorageType.Integer:
int iv;
if(rawValue.Type==JTokenType.Boolean)iv=rawValue.ToObject<bool>()?1:0;
else if(rawValue.Type==JTokenType.Integer||rawValue.Type==JTokenType.Float)iv=(int)Math.Round(rawValue.ToObject<double>());
else if(int.TryParse(rawValue.ToString(),out int parsedInt))iv=parsedInt;
else{o.Success=false;o.Reason="Value '"+rawValue+"' is not a valid integer/boolean for this parameter.";return o;}
o.Success=param.Set(iv);
if(!o.Success)o.Reason="Revit rejected the value for this parameter.";
break;
case StorageType.Double:
double dv;
if(rawValue.Type==JTokenType.Integer||rawValue.Type==JTokenType.Float)dv=rawValue.ToObject<double>();
else if(double.TryParse(rawValue.ToString(),System.Globalization.NumberStyles.Any,System.Globalization.CultureInfo.InvariantCulture,out double parsed))dv=parsed;
else{o.Success=false;o.Reason="Value '"+rawValue+"' is not a valid number for this parameter.";return o;}
// Convert a length from millimeters to feet only when the parameter itself is confirmed length-valued; if that cannot be determined, refuse the write rather than guess.
var kind=DetectLength(param,out string typeDesc);
if(kind==LengthKind.Unknown){
o.Success=false;
o.Reason="Could not determine whether this parameter is length-valued (detected type: "+typeDesc+") - refusing to write it rather than risk a silent wrong-unit value.";
return o;
}
if(kind==LengthKind.Length){
double feet=MillimetersToFeet(dv);
o.Success=param.Set(feet);
if(!o.Success){o.Reason="Revit rejected the value for this parameter.";return o;}
o.Converted=true;o.InputMm=dv;o.WrittenFeet=feet;
}else{
o.Success=param.Set(dv);
if(!o.Success)o.Reason="Revit rejected the value for this parameter.";
}
break;
case StorageType.ElementId:
if(!int.TryParse(rawValue.ToString(),out int elementIdInt)){o.Success=false;o.Reason="Value '"+rawValue+"' is not a valid integer element id.";return o;}
o.Success=param.Set(new ElementId((long)elementIdInt));
if(!o.Success)o.Reason="Revit rejected the value for this parameter.";
break;
default:
o.Success=false;o.Reason="Unsupported StorageType '"+param.StorageType+"' for writing.";
break;
}
}catch(Exception ex){o.Success=false;o.Reason="Parameter.Set threw: "+ex.Message;}
return o;
}
}}
