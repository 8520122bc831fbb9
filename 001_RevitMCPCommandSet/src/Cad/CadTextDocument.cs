/*
 * Plain data passed from the CAD reader to the conversion: one item per accepted text with
 * position, size and rotation in drawing units, and a document with items, warnings and header
 * units.
 */
using System; using System.Collections.Generic;
namespace RevitMCPCommandSet.Cad{public sealed class CadTextItem{public string Text;public string Layer,Handle;public double X,Y,Z,Rotation,Height,Width;public int HorizontalAlignment,VerticalAlignment;public List<string> ContainerLayers=new List<string>();}
public sealed class CadTextDocument{public double UnitToFeet;public List<CadTextItem> Texts=new List<CadTextItem>();public HashSet<string> MixedLayers=new HashSet<string>(StringComparer.OrdinalIgnoreCase);public List<string> Warnings=new List<string>();}
}
