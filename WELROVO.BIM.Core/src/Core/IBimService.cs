using WELROVO.BIM.Core.Data;

namespace WELROVO.BIM.Core.Core;

/// <summary>
/// What the view model asks of the host application (Revit, Tekla). The host's type name tells
/// the view model which host it runs in.
/// </summary>
public interface IBimService
{
    /// <summary>Export progress in percent; assigned as well as combined by callers.</summary>
    Action<int> PercentageComplete { get; set; }

    /// <summary>Raised with the new model name when the active model changes.</summary>
    event Action<string> ActiveModelChanged;

    /// <summary>Raised when validating or applying connection data fails.</summary>
    event Action<ErrorResult> OnError;

    string GetActiveModelName();

    /// <summary>Exports the active model and returns the IFC file path, or empty on failure.</summary>
    Task<string> ExportIfc(IProgress<(int Percentage, string Status)> progress, IfcExportOptions options);

    ConnectionStatistics GetConnectionStatistics(string json);

    /// <summary>False when the data cannot be applied; the reason is raised through OnError.</summary>
    Task<bool> ValidateJson(string json, IProgress<(int Current, int Total, int Percentage, string Operation)> progress);

    /// <summary>Removes connections applied before from the same data; returns how many.</summary>
    Task<int> RemoveAppliedConnections(string json, IProgress<(int Current, int Total, int Percentage, string Operation)> progress);

    Task<bool> Import(string json, IProgress<(int Current, int Total, int Percentage, string Operation)> progress);

    Task<bool> ImportStickModelCsv(string csvFilePath, IProgress<(int Percentage, string Status)> progress);

    Task<bool> ImportStickModelFromProject(string partsJson, string projectName, IProgress<(int Percentage, string Status)> progress);
}
