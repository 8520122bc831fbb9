/*
 * Exception for expected CAD text failures; the command handler returns its message as a failed
 * result.
 */
using System;
using ACadSharp.Entities;
using ACadSharp.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;

namespace RevitMCPCommandSet.Cad;

public sealed class CadTextException:Exception{public CadTextException(string message):base(message){}}
