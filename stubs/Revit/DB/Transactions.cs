// Stand-in for the Revit API (transactions and failure handling), written for this project from the add-in's
// calls; not Autodesk's code.
namespace Autodesk.Revit.DB;

/// <summary>
/// Revit's TransactionStatus also has Pending, Error and Proceed. Commit and RollBack here only
/// return Committed or RolledBack.
/// </summary>
public enum TransactionStatus
{
    Uninitialized,
    Started,
    RolledBack,
    Committed,
}

/// <summary>
/// One open transaction per document. Commit hands posted failures to the failures preprocessor; errors left
/// after it (or a preprocessor asking for it) roll the changes back.
/// </summary>
public class Transaction : IDisposable
{
    private readonly Document _document;
    private readonly FailureHandlingOptions _failureHandlingOptions = new();
    private TransactionStatus _status;

    public Transaction(Document document, string name)
    {
        _document = document;
        Name = name;
    }

    internal string Name { get; }

    public TransactionStatus Start()
    {
        if (_document.OpenTransaction is not null)
            throw new InvalidOperationException($"Transaction '{_document.OpenTransaction.Name}' is still open.");

        _document.OpenTransaction = this;
        _document.ClearUndo();
        _document.Failures.Clear();
        return _status = TransactionStatus.Started;
    }

    public TransactionStatus Commit() => Commit(_failureHandlingOptions);

    public TransactionStatus Commit(FailureHandlingOptions options)
    {
        EnsureStarted();
        if (_document.OpenSubTransactions > 0)
            throw new InvalidOperationException("A sub-transaction is still open.");

        _status = KeepChanges(options) ? TransactionStatus.Committed : TransactionStatus.RolledBack;
        if (_status == TransactionStatus.RolledBack)
            _document.UndoTo(0);
        End();
        return _status;
    }

    public TransactionStatus RollBack()
    {
        EnsureStarted();
        _document.UndoTo(0);
        _document.OpenSubTransactions = 0;
        End();
        return _status = TransactionStatus.RolledBack;
    }

    public TransactionStatus GetStatus() => _status;

    public bool HasStarted() => _status != TransactionStatus.Uninitialized;

    public FailureHandlingOptions GetFailureHandlingOptions() => _failureHandlingOptions.Clone();

    public void Dispose()
    {
        if (_status == TransactionStatus.Started)
            RollBack();
    }

    private bool KeepChanges(FailureHandlingOptions options)
    {
        if (_document.Failures.Count == 0)
            return true;

        if (options.Preprocessor?.PreprocessFailures(new FailuresAccessor(_document)) == FailureProcessingResult.ProceedWithRollBack)
            return false;

        // Warnings left over would be shown to the user; errors left over cancel the transaction.
        return _document.Failures.All(failure => failure.Severity != FailureSeverity.Error);
    }

    private void EnsureStarted()
    {
        if (_status != TransactionStatus.Started || _document.OpenTransaction != this)
            throw new InvalidOperationException($"Transaction '{Name}' has not been started.");
    }

    private void End()
    {
        _document.OpenTransaction = null;
        _document.ClearUndo();
        _document.Failures.Clear();
    }
}

/// <summary>A part of the open transaction that can be rolled back on its own.</summary>
public class SubTransaction : IDisposable
{
    private readonly Document _document;
    private TransactionStatus _status;
    private int _undoMark;

    public SubTransaction(Document document) => _document = document;

    public TransactionStatus Start()
    {
        if (_document.OpenTransaction is null)
            throw new InvalidOperationException("A sub-transaction needs an open transaction.");

        _undoMark = _document.UndoCount;
        _document.OpenSubTransactions++;
        return _status = TransactionStatus.Started;
    }

    public TransactionStatus Commit()
    {
        EnsureStarted();
        _document.OpenSubTransactions--;
        return _status = TransactionStatus.Committed;
    }

    public TransactionStatus RollBack()
    {
        EnsureStarted();
        _document.UndoTo(_undoMark);
        _document.OpenSubTransactions--;
        return _status = TransactionStatus.RolledBack;
    }

    public TransactionStatus GetStatus() => _status;

    public bool HasStarted() => _status != TransactionStatus.Uninitialized;

    public void Dispose()
    {
        // The outer transaction may have ended first (its roll back undoes this part as well).
        if (_status == TransactionStatus.Started && _document.OpenTransaction is not null)
            RollBack();
    }

    private void EnsureStarted()
    {
        if (_status != TransactionStatus.Started || _document.OpenTransaction is null)
            throw new InvalidOperationException("The sub-transaction has not been started.");
    }
}

public class FailureHandlingOptions
{
    internal IFailuresPreprocessor? Preprocessor { get; private set; }

    internal bool ForcedModalHandling { get; private set; } = true;

    public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor)
    {
        Preprocessor = preprocessor;
        return this;
    }

    public FailureHandlingOptions SetForcedModalHandling(bool value)
    {
        ForcedModalHandling = value;
        return this;
    }

    internal FailureHandlingOptions Clone() => (FailureHandlingOptions)MemberwiseClone();
}

public interface IFailuresPreprocessor
{
    FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
}

/// <summary>
/// Revit also has WaitForUserInput. In KeepChanges only ProceedWithRollBack changes the outcome,
/// and ProceedWithCommit acts like Continue.
/// </summary>
public enum FailureProcessingResult
{
    Continue,
    ProceedWithCommit,
    ProceedWithRollBack,
}

/// <summary>
/// Revit's FailureSeverity also has None and DocumentCorruption, which this stub does not define.
/// </summary>
public enum FailureSeverity
{
    Warning,
    Error,
}

/// <summary>Stand-in shape of a failure: a severity and a text, posted with Document.PostFailure.</summary>
public class FailureMessage
{
    public FailureMessage(FailureSeverity severity, string description)
    {
        Severity = severity;
        Description = description;
    }

    internal FailureSeverity Severity { get; }

    internal string Description { get; }
}

public class FailureMessageAccessor
{
    internal FailureMessageAccessor(FailureMessage message) => Message = message;

    internal FailureMessage Message { get; }

    public FailureSeverity GetSeverity() => Message.Severity;
}

/// <summary>The failures of the committing transaction, as the preprocessor sees them.</summary>
public class FailuresAccessor
{
    private readonly Document _document;

    internal FailuresAccessor(Document document) => _document = document;

    public IList<FailureMessageAccessor> GetFailureMessages() =>
        _document.Failures.Select(message => new FailureMessageAccessor(message)).ToList();

    public void DeleteWarning(FailureMessageAccessor failure)
    {
        if (failure.GetSeverity() != FailureSeverity.Warning)
            throw new Autodesk.Revit.Exceptions.ArgumentException("Only warnings can be deleted.");

        _document.Failures.Remove(failure.Message);
    }
}
