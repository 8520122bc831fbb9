// Stands in for the ACadSharp package: the drawing as read from a file (header, layers, blocks, model space).
using System.Collections.Generic;
using ACadSharp.Entities;
using CSMath;

namespace ACadSharp
{
    /// <summary>A drawing: its header, layers, block definitions and the model-space entities.</summary>
    public class CadDocument
    {
        public CadHeader Header { get; } = new CadHeader();

        /// <summary>The model space; its Entities are the drawing's ENTITIES section (paper space left out).</summary>
        public BlockRecord ModelSpace { get; } = new BlockRecord("*Model_Space");

        public Dictionary<string, Layer> Layers { get; } = new Dictionary<string, Layer>(System.StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, BlockRecord> BlockRecords { get; } = new Dictionary<string, BlockRecord>(System.StringComparer.OrdinalIgnoreCase);

        internal Layer Layer(string name)
        {
            name = string.IsNullOrEmpty(name) ? "0" : name;
            if (!Layers.TryGetValue(name, out Layer layer))
            {
                layer = new Layer(name);
                Layers[name] = layer;
            }
            return layer;
        }
    }

    /// <summary>The header variables the readers use.</summary>
    public class CadHeader
    {
        /// <summary>$INSUNITS: the drawing's insertion units.</summary>
        public UnitsType InsUnits { get; set; }
    }

    /// <summary>Insertion-unit codes of the $INSUNITS header variable (codes without a name here are kept by value).</summary>
    public enum UnitsType
    {
        Unitless = 0,
        Inches = 1,
        Feet = 2,
        Millimeters = 4,
        Centimeters = 5,
        Meters = 6
    }

    /// <summary>A layer of the LAYER table.</summary>
    public class Layer
    {
        public Layer(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>A block definition: its BLOCK entity (base point, XREF path) and the entities it holds.</summary>
    public class BlockRecord
    {
        public BlockRecord(string name)
        {
            Name = name;
            BlockEntity = new Block { Name = name };
        }

        public string Name { get; }

        public Block BlockEntity { get; }

        public bool IsDynamic { get; set; }

        public List<Entity> Entities { get; } = new List<Entity>();
    }

    /// <summary>The BLOCK entity that opens a block definition.</summary>
    public class Block
    {
        public string Name { get; set; }

        public XYZ BasePoint { get; set; }

        /// <summary>The path of an external reference; empty for an ordinary block.</summary>
        public string XRefPath { get; set; } = "";
    }
}
