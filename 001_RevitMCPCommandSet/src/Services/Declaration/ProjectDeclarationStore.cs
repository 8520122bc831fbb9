/*
 * Reads and writes the project declaration in the document's Extensible Storage: one DataStorage
 * element carrying an entity of the declaration schema (schema version and the JSON text).
 * FindAll lists every element holding one, Write stores the text on the given element or a new
 * one, and ReadBack reads an element's entity again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace RevitMCPCommandSet.Services.Declaration
{
    /// <summary>
    /// The Revit side of the declaration store; the rules live in <see cref="DeclarationStorePolicy"/>.
    /// </summary>
    public static class ProjectDeclarationStore
    {
        /// <summary>The declaration schema, created on first use.</summary>
        private static Schema GetOrCreateSchema()
        {
            var guid = new Guid(DeclarationStorePolicy.SchemaGuid);
            Schema schema = Schema.Lookup(guid);
            if (schema != null) return schema;
            var builder = new SchemaBuilder(guid);
            builder.SetSchemaName(DeclarationStorePolicy.SchemaName);
            builder.SetVendorId(DeclarationStorePolicy.VendorId);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(DeclarationStorePolicy.FieldSchemaVersion, typeof(int));
            builder.AddSimpleField(DeclarationStorePolicy.FieldDeclarationJson, typeof(string));
            return builder.Finish();
        }

        /// <summary>Every DataStorage element holding a declaration of a schema this reader knows, by id.</summary>
        public static List<StoredDeclaration> FindAll(Document doc, List<string> warnings)
        {
            var found = new List<StoredDeclaration>();
            var schemas = DeclarationStorePolicy.ReaderSchemaGuids
                .Select(g => Schema.Lookup(new Guid(g))).Where(s => s != null).ToList();
            if (schemas.Count == 0) return found;
            foreach (DataStorage ds in new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).Cast<DataStorage>()
                         .OrderBy(d => d.Id.Value))
            {
                foreach (Schema schema in schemas)
                {
                    StoredDeclaration read = null;
                    try { read = Read(ds, schema); }
                    catch (Exception ex) { warnings?.Add("DataStorage " + ds.Id.Value + " could not be read: " + ex.Message); }
                    if (read != null) { found.Add(read); break; }
                }
            }
            return found;
        }

        /// <summary>Stores the text on the given element, or on a new one when it is null; call inside a transaction.</summary>
        public static DataStorage Write(Document doc, DataStorage existing, string json)
        {
            Schema schema = GetOrCreateSchema();
            DataStorage storage = existing ?? DataStorage.Create(doc);
            var entity = new Entity(schema);
            entity.Set(DeclarationStorePolicy.FieldSchemaVersion, DeclarationStorePolicy.SchemaVersion);
            entity.Set(DeclarationStorePolicy.FieldDeclarationJson, json);
            storage.SetEntity(entity);
            return storage;
        }

        /// <summary>Reads the element's declaration again; null when it holds none.</summary>
        public static StoredDeclaration ReadBack(DataStorage storage)
        {
            Schema schema = Schema.Lookup(new Guid(DeclarationStorePolicy.SchemaGuid));
            return schema == null ? null : Read(storage, schema);
        }

        private static StoredDeclaration Read(DataStorage storage, Schema schema)
        {
            Entity entity = storage.GetEntity(schema);
            if (entity == null || !entity.IsValid()) return null;
            return new StoredDeclaration
            {
                Storage = storage,
                SchemaGuid = schema.GUID.ToString(),
                SchemaVersion = entity.Get<int>(DeclarationStorePolicy.FieldSchemaVersion),
                Json = entity.Get<string>(DeclarationStorePolicy.FieldDeclarationJson),
            };
        }
    }
}
