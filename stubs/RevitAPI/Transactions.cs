// Stand-in for the Revit API (RevitAPI.dll): only what ZensaRen calls.
// Transactions (a rollback restores the element set and parameter values seen at Start), failures, exceptions.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Transactions take a Snapshot of the document at Start, and RollBack puts it back; Commit and
    /// RollBack require the Started status, and Dispose rolls back a transaction left Started.
    /// Transaction also keeps one open transaction per document through Document.OpenTransaction,
    /// and clears the pending failures when it starts and when it ends. At Commit, pending failures
    /// go through the preprocessor: an error left over rolls back, and leftover warnings are added
    /// to Document.Warnings. TransactionStatus here lacks Revit's Pending, Error and Proceed
    /// values.
    /// </summary>
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

    // What a rollback restores: which elements existed, their fields and location, their parameter values, the joins.
    internal sealed class Snapshot
    {
        private readonly Document _doc;
        private readonly List<(Element Element, Element State)> _elements;
        private readonly List<(Parameter, object)> _values;
        private readonly List<(ElementId, ElementId)> _joins;
        internal Snapshot(Document doc)
        {
            _doc = doc;
            _elements = doc.Elements.Select(e => (e, e.State())).ToList();
            _values = _elements.SelectMany(e => e.Element.Params.Values).Select(p => (p, p.Value)).ToList();
            _joins = doc.Joins.ToList();
        }
        internal void Restore()
        {
            _doc.Restore(_elements.Select(e => e.Element));
            foreach (var (e, state) in _elements) e.Restore(state);
            foreach (var (p, v) in _values) p.Value = v;
            _doc.Joins.Clear();
            _doc.Joins.AddRange(_joins);
        }
    }

    public abstract class TransactionBase : IDisposable
    {
        private Snapshot _snapshot;
        protected TransactionBase(Document document, string name) { Document = document; Name = name; }
        internal Document Document { get; }
        public string Name { get; set; }
        internal TransactionStatus Status = TransactionStatus.Uninitialized;
        public bool HasStarted() => Status != TransactionStatus.Uninitialized;
        public bool HasEnded() => Status is TransactionStatus.Committed or TransactionStatus.RolledBack;
        public virtual TransactionStatus Start()
        {
            if (Status != TransactionStatus.Uninitialized) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already been started.");
            _snapshot = new Snapshot(Document);
            return Status = TransactionStatus.Started;
        }
        public virtual TransactionStatus Commit() => End(TransactionStatus.Committed);
        public virtual TransactionStatus RollBack()
        {
            var status = End(TransactionStatus.RolledBack);
            _snapshot.Restore();
            return status;
        }
        protected TransactionStatus End(TransactionStatus status)
        {
            if (Status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started or has already ended.");
            return Status = status;
        }
        public void Dispose() { if (Status == TransactionStatus.Started) RollBack(); }
    }

    public class Transaction : TransactionBase
    {
        private FailureHandlingOptions _options = new();
        public Transaction(Document document, string name) : base(document, name) { }
        public Transaction(Document document) : base(document, null) { }
        public override TransactionStatus Start()
        {
            if (Document.OpenTransaction != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Another transaction is already open.");
            Document.Pending.Clear();
            var status = base.Start();
            Document.OpenTransaction = this;
            return status;
        }
        public TransactionStatus Start(string name) { Name = name; return Start(); }
        public FailureHandlingOptions GetFailureHandlingOptions() => _options.Copy();
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options.Copy();

        // Posted failures go through the preprocessor; warnings left over are kept by the document,
        // an error left unresolved rolls the transaction back.
        public override TransactionStatus Commit()
        {
            var accessor = new FailuresAccessor(Document, Document.Pending.Select(f => new FailureMessageAccessor(f)).ToList());
            // The FailureProcessingResult the preprocessor returns is thrown away here, whereas
            // Revit acts on it.
            if (accessor.Messages.Count > 0) _options.Preprocessor?.PreprocessFailures(accessor);
            Document.Pending.Clear();
            if (accessor.Messages.Any(m => m.GetSeverity() == FailureSeverity.Error)) return RollBack();
            Document.Warnings.AddRange(accessor.Messages.Select(m => m.Message));
            Document.OpenTransaction = null;
            return base.Commit();
        }
        public override TransactionStatus RollBack()
        {
            Document.OpenTransaction = null;
            Document.Pending.Clear();
            return base.RollBack();
        }
    }

    public class TransactionGroup : TransactionBase
    {
        public TransactionGroup(Document document, string name) : base(document, name) { }
        public TransactionGroup(Document document) : base(document, null) { }
        /// <summary>
        /// In Revit, Assimilate merges the group's inner transactions into one undo record; there
        /// is no undo history here, so it is a plain Commit.
        /// </summary>
        public TransactionStatus Assimilate() => Commit();
    }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor;
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        internal FailureHandlingOptions Copy() => (FailureHandlingOptions)MemberwiseClone();
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    /// <summary>
    /// Revit's enum also has ProceedWithRollBack and WaitForUserInput, which a preprocessor cannot
    /// return here.
    /// </summary>
    public enum FailureProcessingResult { Continue, ProceedWithCommit }
    public enum FailureSeverity { Warning, Error }
    public enum FailureResolutionType { UnjoinElements }

    /// <summary>A posted failure. Stand-in: made from its text and severity (Revit makes it from a FailureDefinitionId).</summary>
    public class FailureMessage
    {
        internal readonly List<FailureResolutionType> Resolutions = new();
        private ICollection<ElementId> _failing = new List<ElementId>();
        public FailureMessage(string description, FailureSeverity severity, params FailureResolutionType[] resolutions)
        { Description = description; Severity = severity; Resolutions.AddRange(resolutions); }
        internal string Description { get; }
        internal FailureSeverity Severity { get; }
        public string GetDescriptionText() => Description;
        public FailureSeverity GetSeverity() => Severity;
        public FailureMessage SetFailingElements(ICollection<ElementId> ids) { _failing = ids.ToList(); return this; }
        public ICollection<ElementId> GetFailingElements() => _failing.ToList();
        public bool HasResolutions() => Resolutions.Count > 0;
    }

    public class FailureMessageAccessor
    {
        internal FailureMessageAccessor(FailureMessage message) { Message = message; }
        internal FailureMessage Message { get; }
        internal FailureResolutionType? Current;
        public string GetDescriptionText() => Message.GetDescriptionText();
        public FailureSeverity GetSeverity() => Message.GetSeverity();
        public ICollection<ElementId> GetFailingElementIds() => Message.GetFailingElements();
        public bool HasResolutions() => Message.HasResolutions();
        public bool HasResolutionOfType(FailureResolutionType type) => Message.Resolutions.Contains(type);
        public void SetCurrentResolutionType(FailureResolutionType type)
        {
            if (!HasResolutionOfType(type)) throw new Autodesk.Revit.Exceptions.ArgumentException("The failure has no resolution of this type.");
            Current = type;
        }
    }

    public class FailuresAccessor
    {
        private readonly Document _doc;
        internal readonly List<FailureMessageAccessor> Messages;
        internal FailuresAccessor(Document doc, List<FailureMessageAccessor> messages) { _doc = doc; Messages = messages; }
        public Document GetDocument() => _doc;
        public IList<FailureMessageAccessor> GetFailureMessages() => Messages.ToList();
        public void DeleteWarning(FailureMessageAccessor message)
        {
            if (message.GetSeverity() != FailureSeverity.Warning) throw new Autodesk.Revit.Exceptions.ArgumentException("Only a warning can be deleted.");
            Messages.Remove(message);
        }
        // Resolving by unjoining undoes the joins between the failing elements.
        public void ResolveFailure(FailureMessageAccessor message)
        {
            if (!message.HasResolutions()) throw new Autodesk.Revit.Exceptions.ArgumentException("The failure has no resolution.");
            if ((message.Current ?? message.Message.Resolutions[0]) == FailureResolutionType.UnjoinElements)
            {
                var ids = message.GetFailingElementIds();
                _doc.Joins.RemoveAll(j => ids.Contains(j.First) && ids.Contains(j.Second));
            }
            Messages.Remove(message);
        }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.ApplicationException
    {
        public ApplicationException(string message) : base(message) { }
    }
    public class ArgumentException : ApplicationException { public ArgumentException(string message) : base(message) { } }
    public class InvalidOperationException : ApplicationException { public InvalidOperationException(string message) : base(message) { } }
    public class OperationCanceledException : ApplicationException { public OperationCanceledException(string message) : base(message) { } }
}
