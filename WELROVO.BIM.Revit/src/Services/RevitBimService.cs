/*
 * Implements the core's IBimService inside Revit: exports the active model to IFC in a fresh temp
 * folder, reads connection JSON into a dataset to count, validate, create or remove connections,
 * and builds structural elements from stick-model parts. Each method that receives connection JSON
 * passes it through DataUtility.GetJsonString first, and the handlers receive that cleaned text.
 * Handlers report back through callbacks assigned just before each awaited call, so a callback
 * holds the locals of the most recent call. Failures are reported as an ErrorResult on OnError
 * together with a false result.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using WELROVO.BIM.Core;
using WELROVO.BIM.Core.Core;
using WELROVO.BIM.Core.Data;
using WELROVO.BIM.Core.Schema;
using WELROVO.BIM.Core.Utility;
using WELROVO.BIM.Revit.Handlers;
using WELROVO.BIM.Revit.Helpers;
using Nice3point.Revit.Toolkit;
using Serilog;

namespace WELROVO.BIM.Revit.Services;

/// <summary>
/// The Revit host behind the core's view model. Its type name carries "Revit", which is how the
/// view model tells the host apart.
/// </summary>
public class RevitBimService : IBimService
{
    private static ILogger Log => LogProvider.GetLogger(typeof(RevitBimService));

    /// <summary>Revit internal units are feet; stick-model coordinates are millimetres.</summary>
    private const double MillimetresPerFoot = 304.8;

    /// <summary>
    /// One handler instance serves every call, so each callback assigned to it below replaces the
    /// one from the previous call.
    /// </summary>
    private readonly ExportHandler _exportHandler = new();
    private readonly SteelElementsHandler _steelElementsHandler = new();
    private readonly ConnectionHandler _connectionHandler = new();
    /// <summary>
    /// Runs a lambda with the UIApplication and hands back its int result; stick-model import and
    /// the missing-connection count both use it.
    /// </summary>
    private readonly AsyncEventHandler<int> _countHandler = new();

    public Action<int> PercentageComplete { get; set; }

    public event Action<string> ActiveModelChanged;

    public event Action<ErrorResult> OnError;

    public RevitBimService()
    {
        // The lambda reads PercentageComplete at each report, so a value assigned after
        // construction still receives export progress.
        _exportHandler.ExportProgress = percent => PercentageComplete?.Invoke(percent);
        Context.UiApplication.ViewActivated += (_, args) =>
        {
            // Fires only when the document title changes between views; switching views within one
            // model is ignored, while a first view (no previous view) compares against null and
            // fires.
            if (args.Document.Title != args.PreviousActiveView?.Document.Title)
                ActiveModelChanged?.Invoke(args.Document.Title);
        };
    }

    public string GetActiveModelName() => Context.ActiveDocument?.Title ?? string.Empty;

    public async Task<string> ExportIfc(IProgress<(int Percentage, string Status)> progress, IfcExportOptions options)
    {
        // Each export gets its own folder, Temp/ObneTix/<32 hex digits>, so exporting a model with
        // the same name twice never overwrites a file.
        var folder = Path.Combine(Path.GetTempPath(), "ObneTix", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // With no active document the name is empty and the file is just ".ifc".
        var ifcFilePath = Path.Combine(folder, GetActiveModelName() + ".ifc");

        progress?.Report((0, "Exporting IFC..."));
        var exported = await _exportHandler.ExportIfc(ifcFilePath, options);
        progress?.Report((100, exported ? "Exported" : "Export failed"));
        // Empty when the handler reports failure, or when it reports success but no file was
        // written.
        return exported && File.Exists(ifcFilePath) ? ifcFilePath : string.Empty;
    }

    public ConnectionStatistics GetConnectionStatistics(string json)
    {
        var dataSet = ReadDataSet(DataUtility.GetJsonString(json));
        if (dataSet == null) return ConnectionStatistics.Empty;

        var connections = dataSet.Connections.Values.ToList();
        // A connection counts here only if its definition hash resolves to a definition flagged
        // framing-condition-only; a connection with a missing hash or an unknown definition is
        // left out.
        var framingConditionOnly = connections.Count(connection =>
            connection.CxDefinitionIdHash != null &&
            dataSet.CxDefinitions != null &&
            dataSet.CxDefinitions.TryGetValue(connection.CxDefinitionIdHash, out var definition) &&
            ConnectionStatisticsHelper.IsFramingConditionOnly(definition.CxNumber, definition.CxFramingConditionCategory));

        // Statuses other than Kept and Unverified appear only in the total.
        return new ConnectionStatistics(
            connections.Count,
            connections.Count(c => c.CxStatus == ObneTixStatusEnum.Kept),
            connections.Count(c => c.CxStatus == ObneTixStatusEnum.Unverified),
            framingConditionOnly);
    }

    public async Task<bool> ValidateJson(string json, IProgress<(int Current, int Total, int Percentage, string Operation)> progress)
    {
        var dataSet = ReadDataSet(DataUtility.GetJsonString(json));
        // Data without definitions is treated the same as unreadable data.
        if (dataSet?.CxDefinitions == null)
        {
            OnError?.Invoke(new ErrorResult(ErrorType.InvalidConnections));
            return false;
        }

        var total = dataSet.Connections.Count;
        progress?.Report((0, total, 0, "Validating"));

        var membersMissing = false;
        // The handler sets this local while Verify runs; it is read only after the await.
        _steelElementsHandler.FoundNoElements = found => membersMissing = found;
        await _steelElementsHandler.Verify(dataSet);
        // Checks run in order (members, connection types, already-connected members); the first
        // failure reports one error and stops.
        if (membersMissing)
        {
            OnError?.Invoke(new ErrorResult(ErrorType.MemberNotFound));
            return false;
        }

        var missingTypes = await _connectionHandler.ValidateConnections(dataSet);
        if (missingTypes.Count > 0)
        {
            Log.Warning("Missing connection types: {Types}", string.Join(", ", missingTypes));
            OnError?.Invoke(new ErrorResult(ErrorType.ExplodedConnections, missingTypes.Count));
            return false;
        }

        var alreadyConnected = await _connectionHandler.ValidateConnectedMembers(dataSet);
        if (alreadyConnected.Count > 0)
        {
            OnError?.Invoke(new ErrorResult(ErrorType.DuplicateConnections, alreadyConnected.Count));
            return false;
        }

        progress?.Report((0, total, 0, "Validated"));
        return true;
    }

    public async Task<int> RemoveAppliedConnections(string json, IProgress<(int Current, int Total, int Percentage, string Operation)> progress)
    {
        var clean = DataUtility.GetJsonString(json);
        // The data is parsed a second time only to get the progress total; unreadable data gives a
        // total of 0, and the percentage then stays 0.
        ReportProgressTo(progress, ReadDataSet(clean)?.Connections.Count ?? 0, "Removing");
        return await _connectionHandler.RemoveConnections(clean);
    }

    public async Task<bool> Import(string json, IProgress<(int Current, int Total, int Percentage, string Operation)> progress)
    {
        var clean = DataUtility.GetJsonString(json);
        var dataSet = ReadDataSet(clean);
        if (dataSet == null)
        {
            OnError?.Invoke(new ErrorResult(ErrorType.InvalidConnections));
            return false;
        }

        var duplicates = 0;
        // Both callbacks must be set before CreateConnections runs, or its reports are lost.
        ReportProgressTo(progress, dataSet.Connections.Count, "Creating");
        _connectionHandler.DuplicateConnectionsCount = count => duplicates = count;

        try
        {
            await _connectionHandler.CreateConnections(clean);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Creating connections failed");
            OnError?.Invoke(new ErrorResult(ErrorType.ConnectionCreationFailed, dataSet.Connections.Count));
            return false;
        }

        // Duplicates are checked only after creation, and this method removes nothing that was
        // already created.
        if (duplicates > 0)
        {
            OnError?.Invoke(new ErrorResult(ErrorType.DuplicateConnections, duplicates));
            return false;
        }

        // Success is confirmed against the model itself: every dataset key must now appear on some
        // connection element.
        var failed = await CountMissingConnections(dataSet);
        if (failed > 0)
        {
            OnError?.Invoke(new ErrorResult(ErrorType.ConnectionCreationFailed, failed));
            return false;
        }

        return true;
    }

    public async Task<bool> ImportStickModelCsv(string csvFilePath, IProgress<(int Percentage, string Status)> progress)
    {
        progress?.Report((0, "Reading CSV..."));
        var partsJson = JsonUtility.ConvertCsvToJson<SteelFrameModel, SteelFrameModelMap>(csvFilePath);
        return await ImportStickModelFromProject(partsJson, Path.GetFileNameWithoutExtension(csvFilePath), progress);
    }

    public async Task<bool> ImportStickModelFromProject(string partsJson, string projectName, IProgress<(int Percentage, string Status)> progress)
    {
        // A null result from deserialising is treated as an empty list.
        var parts = JsonUtility.Deserialize<List<SteelFrameModel>>(partsJson) ?? new List<SteelFrameModel>();
        if (parts.Count == 0)
        {
            progress?.Report((100, "No parts to import."));
            return false;
        }

        var created = await _countHandler.RaiseAsync(application =>
        {
            var document = application.ActiveUIDocument.Document;
            // All family symbols are collected once and shared by every part.
            var symbols = new FilteredElementCollector(document)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .ToList();

            // A single transaction covers every part, so the parts are committed together at the
            // end.
            using var transaction = new Transaction(document, $"Import stick model {projectName}");
            transaction.Start();
            var count = 0;
            for (var index = 0; index < parts.Count; index++)
            {
                var part = parts[index];
                // Millimetres to feet, e.g. 6096 mm / 304.8 = 20 ft.
                var start = new XYZ(part.StartX, part.StartY, part.StartZ) / MillimetresPerFoot;
                var end = new XYZ(part.EndX, part.EndY, part.EndZ) / MillimetresPerFoot;
                // The first symbol whose name matches the profile, ignoring case; null when none
                // matches, and it is still passed on to CreateStructuralElement.
                var symbol = symbols.FirstOrDefault(s => string.Equals(s.Name, part.Profile, StringComparison.OrdinalIgnoreCase));
                // An inactive symbol is activated inside the open transaction before anything is
                // placed with it.
                if (symbol is { IsActive: false }) symbol.Activate();
                // The level is chosen from the lower end of the part.
                var level = RevitHelper.GetNearestLevel(document, Math.Min(start.Z, end.Z));
                var type = RevitHelper.IsVertical(start, end) ? StructuralType.Column : StructuralType.Beam;

                if (RevitHelper.CreateStructuralElement(document, symbol, level, start, end, type) != null)
                    count++;
                else
                    Log.Warning("Part {Part} was not created", part);

                // Whole-number percentage, e.g. part 3 of 4 gives 3 * 100 / 4 = 75.
                progress?.Report(((index + 1) * 100 / parts.Count, $"Imported {index + 1} / {parts.Count} parts"));
            }
            transaction.Commit();
            return count;
        });

        progress?.Report((100, $"Imported {created} of {parts.Count} parts into {projectName}."));
        // True only when every part was created.
        return created == parts.Count;
    }

    /// <summary>
    /// Reads sanitised connection data (DataUtility.GetJsonString); null when it cannot be read.
    /// </summary>
    private static ConnectionDataSet? ReadDataSet(string? clean)
    {
        try
        {
            // Null or empty text gives null without attempting to deserialise; a deserialising
            // exception is logged and also gives null.
            return string.IsNullOrEmpty(clean) ? null : JsonUtility.Deserialize<ConnectionDataSet>(clean);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Connection data could not be read");
            return null;
        }
    }

    private void ReportProgressTo(IProgress<(int Current, int Total, int Percentage, string Operation)> progress, int total, string operation)
    {
        // Percentage of the current connection, e.g. 5 of 20 gives 25; a total of 0 gives 0
        // instead of dividing by zero.
        _connectionHandler.CurrentConnectionNumber = current => progress?.Report((current, total, total == 0 ? 0 : current * 100 / total, operation));
    }

    /// <summary>
    /// Counts dataset connections that no connection element in the model carries the IFC GUID of.
    /// </summary>
    private async Task<int> CountMissingConnections(ConnectionDataSet dataSet)
    {
        return await _countHandler.RaiseAsync(application =>
        {
            var document = application.ActiveUIDocument.Document;
            // IFC GUID strings of the model's connection elements; an element without the
            // parameter adds null.
            var present = new FilteredElementCollector(document)
                .OfCategory(BuiltInCategory.OST_StructConnections)
                .WhereElementIsNotElementType()
                .Select(element => element.get_Parameter(BuiltInParameter.IFC_GUID)?.AsString())
                .ToHashSet();
            // Dataset keys are uncompressed GUIDs, so each is compressed before lookup; a key that
            // Guid.Parse cannot read throws FormatException.
            return dataSet.Connections.Keys.Count(key => !present.Contains(GuidHelper.CompressGuid(key)));
        });
    }
}
