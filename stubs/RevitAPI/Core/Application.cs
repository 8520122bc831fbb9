// Stand-in for Revit's API: the application (version, shared parameter file, documents, events) and Creation.Application.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        internal readonly List<Document> DocumentsInternal = new List<Document>();
        /// <summary>New projects made in this session (Project1, Project2...).</summary>
        internal int NewProjectCountInternal;
        private Autodesk.Revit.Creation.Application _create;

        public Application() { }

        /// <summary>
        /// These are fixed defaults in this stub; Revit reports the version and build of the
        /// running session.
        /// </summary>
        public string VersionNumber { get; internal set; } = "2025";
        public string VersionName => "Autodesk Revit " + VersionNumber;
        public string VersionBuild { get; internal set; } = "25.0.0.0";
        public string Username { get; internal set; } = Environment.UserName;
        /// <summary>
        /// Always true in this stub, whereas Revit returns false once the object is no longer
        /// valid.
        /// </summary>
        public bool IsValidObject => true;

        public string SharedParametersFilename { get; set; } = "";

        /// <summary>Shortest curve Revit accepts (1/256 ft).</summary>
        public double ShortCurveTolerance => Line.ShortCurveTolerance;

        public Autodesk.Revit.Creation.Application Create => _create ?? (_create = new Autodesk.Revit.Creation.Application(this));

        public DocumentSet Documents => new DocumentSet(DocumentsInternal);

        /// <summary>Warnings the stand-in showed at commit (no one dismissed them in a preprocessor).</summary>
        internal readonly List<string> ShownWarnings = new List<string>();
        internal void RecordWarnings(Document doc, IEnumerable<FailureMessage> messages) => ShownWarnings.AddRange(messages.Select(m => m.GetDescriptionText()));

        public DefinitionFile OpenSharedParameterFile()
        {
            if (string.IsNullOrEmpty(SharedParametersFilename)) return null;
            if (!File.Exists(SharedParametersFilename)) return null;
            return DefinitionFile.Load(SharedParametersFilename);
        }

        public IDictionary<string, string> GetLibraryPaths() => new Dictionary<string, string>(LibraryPathsInternal);
        internal readonly Dictionary<string, string> LibraryPathsInternal = new Dictionary<string, string>();

        public Document OpenDocumentFile(string fileName)
        {
            var doc = Document.Open(fileName, this);
            return doc;
        }

        public Document OpenDocumentFile(ModelPath modelPath, OpenOptions openOptions)
        {
            var doc = OpenDocumentFile(ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath));
            // Only the detach choice among the open options is read here; Revit also applies the
            // others, such as audit and worksets configuration.
            if (openOptions != null && openOptions.DetachFromCentralOption != DetachFromCentralOption.DoNotDetach) doc.IsDetached = true;
            return doc;
        }

        public Document NewProjectDocument(string templateFileName) => Document.NewFromTemplate(this, templateFileName);
        /// <summary>
        /// The unit system argument is ignored in this stub, whereas Revit creates the project in
        /// the given imperial or metric units.
        /// </summary>
        public Document NewProjectDocument(UnitSystem unitSystem) => Document.NewFromTemplate(this);

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;
        public event EventHandler<DocumentSynchronizingWithCentralEventArgs> DocumentSynchronizingWithCentral;

        internal void RaiseDocumentChanged(Document doc, Transaction tx)
        {
            DocumentChanged?.Invoke(this, new DocumentChangedEventArgs(doc, tx.Name, tx.Added, tx.Modified, tx.Deleted));
        }

        internal void RaiseDocumentOpened(Document doc) => DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(doc));
        internal void RaiseDocumentClosed(Document doc) => DocumentClosed?.Invoke(this, new DocumentClosedEventArgs(doc));
    }

    public partial class ControlledApplication
    {
        internal ControlledApplication(Application app) { ApplicationInternal = app; }
        internal Application ApplicationInternal { get; }
        public string VersionNumber => ApplicationInternal.VersionNumber;
        public string VersionName => ApplicationInternal.VersionName;
        public string VersionBuild => ApplicationInternal.VersionBuild;
        public string SharedParametersFilename { get => ApplicationInternal.SharedParametersFilename; set => ApplicationInternal.SharedParametersFilename = value; }

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged { add => ApplicationInternal.DocumentChanged += value; remove => ApplicationInternal.DocumentChanged -= value; }
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened { add => ApplicationInternal.DocumentOpened += value; remove => ApplicationInternal.DocumentOpened -= value; }
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed { add => ApplicationInternal.DocumentClosed += value; remove => ApplicationInternal.DocumentClosed -= value; }
    }

    /// <summary>The application's open documents.</summary>
    public class DocumentSet : IEnumerable<Document>
    {
        private readonly List<Document> _items;
        internal DocumentSet(IEnumerable<Document> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator<Document> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}

namespace Autodesk.Revit.Creation
{
    public partial class Application
    {
        internal Application(Autodesk.Revit.ApplicationServices.Application app) { App = app; }
        internal Autodesk.Revit.ApplicationServices.Application App { get; }

        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categories) => new InstanceBinding(categories);
        public InstanceBinding NewInstanceBinding() => new InstanceBinding(new CategorySet());
        public TypeBinding NewTypeBinding(CategorySet categories) => new TypeBinding(categories);
        public TypeBinding NewTypeBinding() => new TypeBinding(new CategorySet());
    }

    public partial class Document
    {
        internal Document(Autodesk.Revit.DB.Document doc) { Doc = doc; }

        /// <summary>The model this creation object adds to (for the other areas' New* partials).</summary>
        internal Autodesk.Revit.DB.Document Doc { get; }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public partial class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document _doc;
        private readonly List<ElementId> _added, _modified, _deleted;
        private readonly string _name;

        internal DocumentChangedEventArgs(Document doc, string name, IEnumerable<ElementId> added, IEnumerable<ElementId> modified, IEnumerable<ElementId> deleted)
        {
            _doc = doc; _name = name;
            _added = added.ToList(); _deleted = deleted.ToList();
            _modified = modified.Where(i => !_deleted.Contains(i)).ToList();
            _added.RemoveAll(_deleted.Contains);
        }

        public Document GetDocument() => _doc;
        public ICollection<ElementId> GetAddedElementIds() => _added.ToList();
        public ICollection<ElementId> GetModifiedElementIds() => _modified.ToList();
        public ICollection<ElementId> GetAddedElementIds(ElementFilter filter) => _added.Where(i => filter.PassesFilter(_doc, i)).ToList();
        public ICollection<ElementId> GetModifiedElementIds(ElementFilter filter) => _modified.Where(i => filter.PassesFilter(_doc, i)).ToList();
    }

    public partial class DocumentOpenedEventArgs : EventArgs
    {
        internal DocumentOpenedEventArgs(Document doc) { Document = doc; }
        public Document Document { get; }
        /// <summary>
        /// Always Succeeded in this stub; Revit reports Failed or Cancelled when the open did not
        /// succeed.
        /// </summary>
        public RevitAPIEventStatus Status => RevitAPIEventStatus.Succeeded;
    }

    public partial class DocumentClosedEventArgs : EventArgs
    {
        internal DocumentClosedEventArgs(Document doc) { DocumentId = doc.GetHashCode(); }
        public int DocumentId { get; }
        public RevitAPIEventStatus Status => RevitAPIEventStatus.Succeeded;
    }

    public partial class DocumentSynchronizingWithCentralEventArgs : EventArgs
    {
        internal DocumentSynchronizingWithCentralEventArgs(Document doc, string comments) { Document = doc; Comments = comments; }
        public Document Document { get; }
        public string Comments { get; }
        public bool IsCancelled() => Cancelled;
        internal bool Cancelled;
        public void Cancel() => Cancelled = true;
    }

    public enum RevitAPIEventStatus { Failed = -1, Succeeded = 0, Cancelled = 1 }
}
