// Stands in for the ACadSharp package (ACadSharp.Entities): the entities an ASCII DXF holds, with the fields readers use.
using System;
using System.Collections.Generic;
using System.Text;
using CSMath;

namespace ACadSharp.Entities
{
    /// <summary>Any drawing entity; entity types without a class here are read as this with their DXF name.</summary>
    public class Entity
    {
        public Layer Layer { get; set; }

        /// <summary>The entity's handle (DXF group 5).</summary>
        public ulong Handle { get; set; }

        /// <summary>DXF group 60 = 1.</summary>
        public bool IsInvisible { get; set; }

        /// <summary>The DXF entity name, such as LINE or DIMENSION.</summary>
        public virtual string ObjectName { get; internal set; }
    }

    /// <summary>A block reference (INSERT) with the attributes that follow it.</summary>
    public class Insert : Entity
    {
        public override string ObjectName { get; internal set; } = "INSERT";

        public BlockRecord Block { get; set; }

        public XYZ InsertPoint { get; set; }

        public double XScale { get; set; } = 1;

        public double YScale { get; set; } = 1;

        public double ZScale { get; set; } = 1;

        /// <summary>Rotation in radians.</summary>
        public double Rotation { get; set; }

        public XYZ Normal { get; set; } = XYZ.AxisZ;

        /// <summary>True for an array insert (MINSERT: more than one row or column).</summary>
        public bool IsMultiple { get; set; }

        /// <summary>The clipping boundary of a clipped insert; null when the insert is not clipped.</summary>
        public object SpatialFilter { get; set; }

        public List<AttributeEntity> Attributes { get; } = new List<AttributeEntity>();
    }

    [Flags]
    public enum AttributeFlags
    {
        None = 0,
        Hidden = 1,
        Constant = 2,
        Verify = 4,
        Preset = 8
    }

    [Flags]
    public enum TextMirrorFlag
    {
        None = 0,
        Backward = 2,
        UpsideDown = 4
    }

    public enum TextHorizontalAlignment
    {
        Left = 0,
        Center = 1,
        Right = 2,
        Aligned = 3,
        Middle = 4,
        Fit = 5
    }

    public enum TextVerticalAlignmentType
    {
        Baseline = 0,
        Bottom = 1,
        Middle = 2,
        Top = 3
    }

    public enum DrawingDirectionType
    {
        LeftToRight = 1,
        TopToBottom = 3,
        ByStyle = 5
    }

    public enum AttachmentPointType
    {
        TopLeft = 1,
        TopCenter = 2,
        TopRight = 3,
        MiddleLeft = 4,
        MiddleCenter = 5,
        MiddleRight = 6,
        BottomLeft = 7,
        BottomCenter = 8,
        BottomRight = 9
    }

    /// <summary>A single-line text (TEXT).</summary>
    public class TextEntity : Entity
    {
        public override string ObjectName { get; internal set; } = "TEXT";

        public string Value { get; set; } = "";

        public XYZ InsertPoint { get; set; }

        public XYZ AlignmentPoint { get; set; }

        public double Height { get; set; }

        /// <summary>Rotation in radians.</summary>
        public double Rotation { get; set; }

        /// <summary>Oblique angle in radians.</summary>
        public double ObliqueAngle { get; set; }

        public TextMirrorFlag Mirror { get; set; }

        public TextHorizontalAlignment HorizontalAlignment { get; set; }

        public TextVerticalAlignmentType VerticalAlignment { get; set; }

        public XYZ Normal { get; set; } = XYZ.AxisZ;
    }

    /// <summary>An attribute value attached to an insert (ATTRIB).</summary>
    public class AttributeEntity : TextEntity
    {
        public override string ObjectName { get; internal set; } = "ATTRIB";

        public string Tag { get; set; }

        public AttributeFlags Flags { get; set; }

        /// <summary>The multiline text of a multiline attribute; null for a single-line one.</summary>
        public MText MText { get; set; }
    }

    /// <summary>An attribute definition inside a block (ATTDEF).</summary>
    public class AttributeDefinition : TextEntity
    {
        public override string ObjectName { get; internal set; } = "ATTDEF";

        public string Tag { get; set; }

        public AttributeFlags Flags { get; set; }
    }

    /// <summary>A multiline text (MTEXT).</summary>
    public class MText : Entity
    {
        public override string ObjectName { get; internal set; } = "MTEXT";

        /// <summary>The text with its formatting codes, as stored.</summary>
        public string Value { get; set; } = "";

        public XYZ InsertPoint { get; set; }

        public double Height { get; set; }

        /// <summary>Reference rectangle width (group 41).</summary>
        public double RectangleWidth { get; set; }

        /// <summary>Rotation in radians.</summary>
        public double Rotation { get; set; }

        public AttachmentPointType AttachmentPoint { get; set; } = AttachmentPointType.TopLeft;

        public DrawingDirectionType DrawingDirection { get; set; } = DrawingDirectionType.LeftToRight;

        public bool HasColumns { get; set; }

        public bool IsAnnotative { get; set; }

        public XYZ Normal { get; set; } = XYZ.AxisZ;

        /// <summary>The text with the formatting codes removed; paragraph breaks become line breaks.</summary>
        public string PlainText => Strip(Value);

        private static string Strip(string value)
        {
            if (string.IsNullOrEmpty(value)) return value ?? "";
            var text = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '{' || c == '}') continue;
                if (c != '\\' || i + 1 >= value.Length)
                {
                    text.Append(c);
                    continue;
                }
                char code = value[++i];
                switch (code)
                {
                    case 'P':
                    case 'X':
                        text.Append('\n');
                        break;
                    case '~':
                        text.Append(' ');
                        break;
                    case '\\':
                    case '{':
                    case '}':
                        text.Append(code);
                        break;
                    case 'S':
                        // Stacked text a^b, a/b or a#b is written out as a/b.
                        int end = value.IndexOf(';', i + 1);
                        if (end < 0) end = value.Length;
                        text.Append(value.Substring(i + 1, end - i - 1).Replace('^', '/').Replace('#', '/'));
                        i = end;
                        break;
                    case 'A': case 'C': case 'c': case 'F': case 'f': case 'H': case 'Q': case 'T': case 'W': case 'p':
                        // Codes with an argument run to the next semicolon.
                        int stop = value.IndexOf(';', i + 1);
                        i = stop < 0 ? value.Length : stop;
                        break;
                    default:
                        // Switches without an argument (\L \l \O \o \K \k \N) add nothing.
                        break;
                }
            }
            return text.ToString();
        }
    }
}
