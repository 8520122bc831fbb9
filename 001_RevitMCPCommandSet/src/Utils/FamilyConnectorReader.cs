/*
 * Reads the connectors a family defines, before any instance of it is placed. The family is opened
 * with Document.EditFamily and its ConnectorElements are read as plain facts (domain,
 * classification, direction, origin and facing in millimetres, shape and size); the family
 * document is then closed without saving. A family that cannot be opened is a read whose
 * Unreadable names why. Each family is read at most once per cache.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>Reads a family's authored connectors into a <see cref="FamilyConnectorRead"/>.</summary>
    public static class FamilyConnectorReader
    {
        private const double FeetToMm = 304.8;

        /// <summary>The symbol's family read once, from the cache when it was read before.</summary>
        public static FamilyConnectorRead Read(Document doc, FamilySymbol symbol, FamilyConnectorCache cache)
        {
            Family family = symbol?.Family;
            if (family == null) return new FamilyConnectorRead { Unreadable = "the family type has no family" };
            long key = family.Id.GetValue();
            if (cache != null && cache.Reads.TryGetValue(key, out var known) && known != null) return known;
            var read = ReadFamily(doc, family, symbol);
            if (cache != null) cache.Reads[key] = read;
            return read;
        }

        private static FamilyConnectorRead ReadFamily(Document doc, Family family, FamilySymbol symbol)
        {
            var read = new FamilyConnectorRead();
            if (family.IsInPlace) { read.Unreadable = "an in-place family cannot be opened"; return read; }
            if (!family.IsEditable) { read.Unreadable = "the family is not editable"; return read; }
            Document familyDoc = null;
            try
            {
                familyDoc = doc.EditFamily(family);
                if (familyDoc == null) { read.Unreadable = "Document.EditFamily returned nothing"; return read; }
                var elements = new FilteredElementCollector(familyDoc).OfClass(typeof(ConnectorElement))
                    .Cast<ConnectorElement>().ToList();
                read.HasNested = new FilteredElementCollector(familyDoc).OfClass(typeof(FamilyInstance)).Any();
                int index = 0;
                foreach (ConnectorElement ce in elements)
                {
                    var fact = new FamilyConnectorFact
                    {
                        Index = index++,
                        Domain = ce.Domain.ToString(),
                        Classification = Safe(() => ce.SystemClassification.ToString()),
                        Direction = Safe(() => ce.Direction.ToString()),
                        OriginMm = ce.Origin == null ? null : new[] { ce.Origin.X * FeetToMm, ce.Origin.Y * FeetToMm, ce.Origin.Z * FeetToMm },
                        Facing = ce.CoordinateSystem?.BasisZ == null ? null
                            : new[] { ce.CoordinateSystem.BasisZ.X, ce.CoordinateSystem.BasisZ.Y, ce.CoordinateSystem.BasisZ.Z }
                    };
                    switch (ce.Shape)
                    {
                        case ConnectorProfileType.Round:
                            fact.Shape = "round"; fact.DiameterMm = ce.Radius * 2.0 * FeetToMm; break;
                        case ConnectorProfileType.Rectangular:
                            fact.Shape = "rect"; fact.WidthMm = ce.Width * FeetToMm; fact.HeightMm = ce.Height * FeetToMm; break;
                        case ConnectorProfileType.Oval:
                            fact.Shape = "oval"; break;
                        default:
                            fact.Shape = "invalid"; break;
                    }
                    read.Connectors.Add(fact);
                }
            }
            catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException || ex is InvalidOperationException || ex is ArgumentException)
            {
                read.Unreadable = "the family could not be opened (" + ex.Message + ")";
            }
            finally
            {
                if (familyDoc != null) familyDoc.Close(false);
            }
            return read;
        }

        private static string Safe(Func<string> read)
        {
            try { return read(); } catch (Exception) { return null; }
        }
    }
}
