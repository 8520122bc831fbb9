/*
 * Holds one declaration found in the document: the DataStorage element carrying it, the schema
 * GUID and version it was read under, and its raw text.
 */
using Autodesk.Revit.DB.ExtensibleStorage;

namespace RevitMCPCommandSet.Services.Declaration
{
    /// <summary>
    /// One stored declaration: its DataStorage element (owned by this document, so it
    /// travels with the model), the schema identity it was written under, and the text
    /// body.
    /// </summary>
    public sealed class StoredDeclaration
    {
        public DataStorage Storage { get; set; }
        public string SchemaGuid { get; set; }
        public int SchemaVersion { get; set; }
        public string Json { get; set; }
    }
}
