using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.DocumentManagement;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Steel;
using Autodesk.SteelConnectionsDB;
using WELROVO.BIM.Core;
using WELROVO.BIM.Core.Schema;
using WELROVO.BIM.Revit.CustomConnections;
using WELROVO.BIM.Revit.Enums;
using WELROVO.BIM.Revit.Helpers;
using WELROVO.BIM.Revit.Warnings;
using Serilog;
using Document = Autodesk.Revit.DB.Document;
using Transaction = Autodesk.Revit.DB.Transaction;
using SharedParameterHelper = WELROVO.BIM.Revit.Helpers.SharedParameterHelper;


namespace WELROVO.BIM.Revit.Services;

public class ConnectionsService(Document doc)
{
    private readonly Document _revitDocument = doc;
    private static ILogger Log => LogProvider.GetLogger(typeof(ConnectionsService));

    /// <summary>
    /// Gets or sets an action to report the current connection being processed.
    /// </summary>
    public Action<int?>? CurrentConnectionNumber { get; set; }

    /// <summary>
    /// Gets or sets an action to report a human-readable progress message.
    /// </summary>
    public Action<string>? ProgressMessage { get; set; }

    /// <summary>
    /// Updates the parameters of the filer with the provided attributes.
    /// </summary>
    /// <param name="filer">The filer whose parameters are to be updated.</param>
    /// <param name="attributes">A dictionary of parameter names and their corresponding JSON values.</param>
    private static void UpdateConnectionIFilerParameters(ref Autodesk.AdvanceSteel.ConstructionTypes.IFiler filer, Dictionary<string, JsonValue> attributes)
    {
        foreach (var (parameterName, jsonValue) in attributes)
        {
            try
            {
                switch (jsonValue.Type)
                {
                    case "integer":
                        filer.WriteItem(jsonValue.Value.ToObject<int>(), parameterName);
                        break;
                    case "double":
                        filer.WriteItem(jsonValue.Value.ToObject<double>(), parameterName);
                        break;
                    case "boolean":
                        filer.WriteItem(jsonValue.Value.ToObject<bool>(), parameterName);
                        break;
                    case "string":
                        filer.WriteItem(jsonValue.Value.ToString(), parameterName);
                        break;
                    default:
                        Log.Warning($"Unsupported type '{jsonValue.Type}' for parameter '{parameterName}'");
                        break;
                }
            }
            catch (InvalidOperationException ex)
            {
                Log.Error($"Failed to set parameter '{parameterName}': {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Ensures the ObneTix shared parameters exists on the Steel Connection category
    /// (creates the parameter definitions if they are missing and binds them).
    /// </summary>
    private static void EnsureConnectionParametersExists(Document document)
    {
        var statusGuid = SharedParameterHelper.GetParameterGuidByName("ObneTix_Status");
        var framingGuid = SharedParameterHelper.GetParameterGuidByName("ObneTix_FramingCondition");

        if (SharedParameterElement.Lookup(document, statusGuid) != null &&
            SharedParameterElement.Lookup(document, framingGuid) != null)
        {
            return;
        }

        Autodesk.Revit.ApplicationServices.Application application = document.Application;
        string originalSharedParameters = application.SharedParametersFilename;

        try
        {
            var tempPath = Path.Combine(Path.GetTempPath(), "welrovo_shared_parameters.txt");
            if (!File.Exists(tempPath))
            {
                File.WriteAllText(tempPath, "# This is a Revit shared parameter file.\n# Do not edit manually.\n*META\tVERSION\tMINVERSION\nMETA\t2\t1\n*GROUP\tID\tNAME\n*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\n");
            }

            application.SharedParametersFilename = tempPath;
            DefinitionFile sharedParameterFile = application.OpenSharedParameterFile();
            if (sharedParameterFile == null)
            {
                Log.Warning("Could not open shared parameter file; ObneTix_Status was not created.");
                return;
            }

            DefinitionGroup group = sharedParameterFile.Groups["ObneTix"] ??
                                    sharedParameterFile.Groups.Create("ObneTix");

            ExternalDefinition? statusDefinition = group.Definitions["ObneTix_Status"] as ExternalDefinition;
            if (statusDefinition == null)
            {
                var options = new ExternalDefinitionCreationOptions("ObneTix_Status", SpecTypeId.String.Text)
                {
                    GUID = statusGuid,
                    Visible = true
                };
                statusDefinition = group.Definitions.Create(options) as ExternalDefinition;
            }

            ExternalDefinition? framingDefinition = group.Definitions["ObneTix_FramingCondition"] as ExternalDefinition;
            if (framingDefinition == null)
            {
                var options = new ExternalDefinitionCreationOptions("ObneTix_FramingCondition", SpecTypeId.String.Text)
                {
                    GUID = framingGuid,
                    Visible = true
                };
                framingDefinition = group.Definitions.Create(options) as ExternalDefinition;
            }

            if (framingDefinition == null || statusDefinition == null)
            {
                Log.Warning("Failed to create the ObneTix external definition.");
                return;
            }

            using Transaction transaction = new(document, "Add ObneTix parameters");
            transaction.Start();

            CategorySet categorySet = application.Create.NewCategorySet();
            categorySet.Insert(Category.GetCategory(document, BuiltInCategory.OST_StructConnections));
            InstanceBinding instanceBinding = application.Create.NewInstanceBinding(categorySet);

            if (!document.ParameterBindings.Insert(statusDefinition, instanceBinding, GroupTypeId.Structural))
            {
                document.ParameterBindings.ReInsert(statusDefinition, instanceBinding, GroupTypeId.Structural);
            }

            if (!document.ParameterBindings.Insert(framingDefinition, instanceBinding, GroupTypeId.Structural))
            {
                document.ParameterBindings.ReInsert(framingDefinition, instanceBinding, GroupTypeId.Structural);
            }

            var statusElement = SharedParameterElement.Lookup(document, statusGuid);
            statusElement?.GetDefinition().SetAllowVaryBetweenGroups(document, true);
            var framingElement = SharedParameterElement.Lookup(document, framingGuid);
            framingElement?.GetDefinition().SetAllowVaryBetweenGroups(document, true);

            transaction.Commit();
            Log.Information("ObneTix shared parameters added to the Structural Connection category.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to ensure the ObneTix parameters exists: {Message}", ex.Message);
        }
        finally
        {
            application.SharedParametersFilename = originalSharedParameters;
        }
    }
    
    /// <summary>
    /// Updates status parameters for existing connections based on the CX model predictions.
    /// </summary>
    /// <param name="cxPredictionsDataSet">The dataset containing connection and definitions.</param>
    /// <param name="existingConnections">The dictionary of existing structural connections.</param>
    /// <returns>A dictionary of updated structural connections.</returns>
    public Dictionary<string, StructuralConnectionHandler> UpdateStatusParameters(
        ConnectionDataSet cxPredictionsDataSet,
        Dictionary<string, StructuralConnectionHandler> existingConnections)
    {
        using Transaction transaction = new(_revitDocument, "Update Status Parameters");
        transaction.Start();

        var updatedConnections = new Dictionary<string, StructuralConnectionHandler>();

        foreach (var (cxPredictionsGuid, structuralConnection) in existingConnections)
        {
            try
            {
                if (!cxPredictionsDataSet.Connections.TryGetValue(cxPredictionsGuid, out var connectionData))
                {
                    Log.Warning($"Connection data not found for connection with key: {cxPredictionsGuid}");
                    continue;
                }

                string connectionStatus = connectionData.CxStatus.ToString();
                connectionStatus = char.ToUpper(connectionStatus[0]) + connectionStatus[1..];

                structuralConnection.get_Parameter(SharedParameterHelper.GetParameterGuidByName("ObneTix_Status"))?.Set(connectionStatus);

                DefinitionEntry? definitionEntry = null;
                if (connectionData.CxDefinitionIdHash != null)
                    cxPredictionsDataSet.CxDefinitions.TryGetValue(connectionData.CxDefinitionIdHash, out definitionEntry);
                var framingCondition = "TBD";
                if (definitionEntry != null )
                {
                    framingCondition = definitionEntry.CxFramingConditionCategory?.Value.ToString() ?? "TBD";
                }
                structuralConnection.get_Parameter(SharedParameterHelper.GetParameterGuidByName("ObneTix_FramingCondition"))?.Set(framingCondition);

            }
            catch (Exception ex)
            {
                Log.Error($"Error updating status parameter for connection with key: {cxPredictionsGuid}. Error: {ex.Message}");
                continue;
            }

            updatedConnections.Add(cxPredictionsGuid, structuralConnection);
        }

        transaction.Commit();

        return updatedConnections;
    }


    /// <summary>
    /// Deletes the connections that were previously applied from this dataset, i.e. connections in the Revit
    /// model that originated from a previous run of this addin with the same CX predictions file.
    ///
    /// Matching is performed in two stages:
    /// 1) the IFC GUID of the Standard Part, which stores the CX prediction GUID of the connection, and
    /// 2) the ordered member pair, using the IFC GUIDs of the framing elements.
    /// </summary>
    /// <param name="cxPredictionsDataSet">The dataset containing connection and definitions.</param>
    /// <returns>The number of connections that were deleted.</returns>
    public int DeleteConnections(ConnectionDataSet cxPredictionsDataSet)
    {
        // Member IFC GUIDs of the dataset connections.
        var datasetMemberPairs = new HashSet<string>();
        foreach (var (_, connection) in cxPredictionsDataSet.Connections)
        {
            if (!string.IsNullOrWhiteSpace(connection.PrimaryMemberGuid) &&
                !string.IsNullOrWhiteSpace(connection.SecondaryMemberGuid))
            {
                datasetMemberPairs.Add(MemberPairKey(connection.PrimaryMemberGuid, connection.SecondaryMemberGuid));
            }
        }

        // Dataset keys, accepted in either IFC or Revit GUID format.
        var datasetKeys = new HashSet<string>(cxPredictionsDataSet.Connections.Keys.Select(k => k.ToUpperInvariant()));

        if (datasetMemberPairs.Count == 0 && datasetKeys.Count == 0)
        {
            Log.Information("Dataset contains no connections; nothing to remove.");
            return 0;
        }

        var existingConnections = new FilteredElementCollector(_revitDocument)
            .OfCategory(BuiltInCategory.OST_StructConnections)
            .WhereElementIsNotElementType()
            .OfType<StructuralConnectionHandler>()
            .ToList();

        var elementsToDelete = new List<ElementId>();
        foreach (var existingConnection in existingConnections)
        {
            try
            {
                if (MatchesDataset(existingConnection, datasetKeys, datasetMemberPairs))
                {
                    elementsToDelete.Add(existingConnection.Id);
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"Could not test connection {existingConnection.Id} against the dataset: {ex.Message}");
            }
        }

        if (elementsToDelete.Count == 0)
        {
            Log.Information("No previously applied connections found for this dataset.");
            return 0;
        }

        Log.Information($"Removing {elementsToDelete.Count} previously applied connection(s).");

        var deleted = 0;
        using (Transaction transaction = new(_revitDocument, $"Removing {elementsToDelete.Count} Steel Connections"))
        {
            transaction.Start();
            ProgressMessage?.Invoke("Removing existing connections...");

            var progress = 0;
            foreach (var elementId in elementsToDelete)
            {
                progress += 1;
                try
                {
                    // Separate transaction so a failed deletion does not roll back the whole operation.
                    using SubTransaction subTransaction = new(_revitDocument);
                    subTransaction.Start();
                    _revitDocument.Delete(elementId);
                    subTransaction.Commit();
                    deleted += 1;
                }
                catch (Exception ex)
                {
                    Log.Warning($"Failed to delete connection {elementId}: {ex.Message}");
                }

                CurrentConnectionNumber?.Invoke(progress);
            }

            transaction.Commit();
        }

        Log.Information($"Removed {deleted}/{elementsToDelete.Count} previously applied connection(s).");
        return deleted;
    }

    /// <summary>
    /// Determines whether an existing connection corresponds to this dataset.
    /// Accepts either the connection's own GUID parameter (IFC GUID or the uncompressed Revit GUID) or
    /// the IFC GUID pair of the framing elements it connects.
    /// </summary>
    private bool MatchesDataset(StructuralConnectionHandler connection, HashSet<string> datasetKeys, HashSet<string> memberPairs)
    {
        // 1) The standard part stores the CX GUID of the connection verbatim.
        if (TryReadIfcGuid(connection, out var guid) && datasetKeys.Contains(guid))
        {
            return true;
        }

        // 2) Member pair stored on the connection parameters.
        var primaryGuid = connection.get_Parameter(SharedParameterHelper.GetParameterGuidByName("PrimaryMemberIfcGuid"))?.AsString();
        var secondaryGuid = connection.get_Parameter(SharedParameterHelper.GetParameterGuidByName("SecondaryMemberIfcGuid"))?.AsString();
        if (!string.IsNullOrWhiteSpace(primaryGuid) &&
            !string.IsNullOrWhiteSpace(secondaryGuid) &&
            memberPairs.Contains(MemberPairKey(primaryGuid, secondaryGuid)))
        {
            return true;
        }

        // 3) Fall back to the elements the connection actually connects.
        var connectedIds = connection.GetConnectedElementIds();
        if (connectedIds.Count < 2)
        {
            return false;
        }

        if (!TryReadIfcGuid(_revitDocument.GetElement(connectedIds[0]), out var firstGuid) ||
            !TryReadIfcGuid(_revitDocument.GetElement(connectedIds[1]), out var secondGuid))
        {
            return false;
        }

        return memberPairs.Contains(MemberPairKey(firstGuid, secondGuid));
    }

    /// <summary>
    /// Reads the IFC GUID of an element and normalises it to the uncompressed upper case form used as
    /// the key of the dataset / frame element dictionaries. Returns <c>false</c> if the element does not
    /// carry a valid IFC GUID.
    /// </summary>
    private static bool TryReadIfcGuid(Element? element, out string uncompressed)
    {
        uncompressed = string.Empty;
        var compressed = element?.get_Parameter(BuiltInParameter.IFC_GUID)?.AsString();
        if (compressed == null || compressed.Length != 22)
        {
            return false;
        }

        try
        {
            uncompressed = GuidHelper.UncompressGuid(compressed).ToString().ToUpperInvariant();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the ordered member pair key used to match connections independent of GUID format.
    /// </summary>
    private static string MemberPairKey(string primaryGuid, string secondaryGuid) =>
        $"{primaryGuid.ToUpperInvariant()}|{secondaryGuid.ToUpperInvariant()}";

    /// <summary>
    /// Creates Steel Connections between frame elements based on the provided connection data.
    /// </summary>
    /// <param name="cxPredictionsDataSet">The dataset containing connection and definitions.</param>
    /// <param name="frameElements">The frame elements to connect.</param>
    /// <param name="outputFile">The output file path for the modified Revit model.</param>
    /// <returns>A dictionary of created structural connections.</returns>
    public Dictionary<string, StructuralConnectionHandler> CreateSteelConnections(ConnectionDataSet cxPredictionsDataSet, Dictionary<string, ElementId>? frameElements, string outputFile = "temp_output_connections.rvt")
    {
        // The dictionary to hold the structural connections
        var structuralConnections = new Dictionary<string, StructuralConnectionHandler>();

        // Make sure the ObneTix shared parameters are available on Steel Connections.
        EnsureConnectionParametersExists(_revitDocument);

        if (frameElements == null)
        {
            Log.Information("No frame elements created. Looking for existing frame elements in the model.");
            frameElements = RevitHelper.GetFrameElements(_revitDocument);
        }

        using Transaction transaction = new(_revitDocument, $"Applying {cxPredictionsDataSet.Connections.Count} Steel Connections");

        // Set options to allow modification of parameters
        FailureHandlingOptions failureOptions = transaction.GetFailureHandlingOptions();
        failureOptions.SetForcedModalHandling(false); // Allow non-destructive resolution without popups

        Log.Information($"Applying {cxPredictionsDataSet.Connections.Count} Steel Connections");

        // Start the stopwatch
        Stopwatch stopwatch = Stopwatch.StartNew();

        Stopwatch regenerationstopwatch = Stopwatch.StartNew();
        try
        {
            transaction.Start();

            // Iterate over each connection entry
            foreach (var (cxPredictionsGuid, connectionData) in cxPredictionsDataSet.Connections)
            {
                // Skip site-welded tube-to-tube connections: their members are field-welded (bevel
                // cut + fillet weld), which the parametric Standard Part Description cannot
                // reproduce.
                if (connectionData.CxDefinitionIdHash != null &&
                    cxPredictionsDataSet.CxDefinitions != null &&
                    cxPredictionsDataSet.CxDefinitions.TryGetValue(connectionData.CxDefinitionIdHash, out DefinitionEntry? skipDefinition) &&
                    BctConnection.IsSiteWeldedTubeToTube(skipDefinition))
                {
                    Log.Information("Skipping site-welded tube-to-tube connection: " + cxPredictionsGuid);
                    continue;
                }

                string primaryGuid = connectionData.PrimaryMemberGuid;
                string secondaryGuid = connectionData.SecondaryMemberGuid;
                
                try
                {
                    var firstConnectionKey = cxPredictionsDataSet.Connections.FirstOrDefault().Key;
                    if (firstConnectionKey != null && firstConnectionKey.Length > 45)
                    {
                        if (primaryGuid.Length > 22 && secondaryGuid.Length > 22)
                        {
                            primaryGuid = GuidHelper.CompressGuid(primaryGuid);
                            secondaryGuid = GuidHelper.CompressGuid(secondaryGuid);
                        }
                    }

                    // Get the frame elements to connect
                    if (!frameElements.ContainsKey(primaryGuid))
                    {
                        Log.Warning("Primary member not found in the csv: " + primaryGuid);
                        continue;
                    }

                    if (!frameElements.ContainsKey(secondaryGuid))
                    {
                        Log.Warning("Secondary member not found in the csv: " + secondaryGuid);
                        continue;
                    }

                    frameElements.TryGetValue(primaryGuid, out var firstId);
                    frameElements.TryGetValue(secondaryGuid, out var secondId);

                    if (secondId == null)
                    {
                        continue;
                    }

                    // Define the connection properties
                    var connectionTypeHash = connectionData.CxDefinitionIdHash;

                    string connectionName = "Generic Connection";
                    string connectionType = "Unpredicted";
                    
                    DefinitionEntry? definitionEntry = null;

                    if (connectionTypeHash != null)
                    {
                        // Retrieve the properties for the connection type
                        definitionEntry = cxPredictionsDataSet.CxDefinitions?[connectionTypeHash];

                        connectionName = definitionEntry?.CxName?.Value?.ToString() ?? "Generic Connection";

                        if (connectionData.CxStatus is ObneTixStatusEnum.New or ObneTixStatusEnum.Source)
                        {
                            connectionName = "Generic Connection";
                        }
                        
                        connectionType = definitionEntry?.CxFramingCondition?.Value?.ToString() ?? "Unpredicted";
                    }

                    // Define the connection element name
                    string connectionElementName = RevitHelper.GetConnectionName(connectionName);

                    Log.Information($"Creating connection: {connectionElementName} between Primary: {primaryGuid}, Secondary: {secondaryGuid}");

                    var connectionTypeName = new FilteredElementCollector(_revitDocument)
                        .OfCategory(BuiltInCategory.OST_StructConnections)
                        .WhereElementIsElementType()
                        .Select(x => x.Name.ToUpperInvariant()).ToList();

                    bool isGenericConnectionAvailable = connectionTypeName.Any(x => x.Contains(connectionElementName.ToUpperInvariant()));
                    bool isConnectionTypeAvailable = connectionTypeName.Any(x => x.Contains(connectionType.ToUpperInvariant()));

                    
                    List<ElementId> bothIds = [firstId, secondId];
                    
                    using (SubTransaction oneTransaction = new(_revitDocument))
                    {
                        oneTransaction.Start();
                        StructuralConnectionHandler? createdStructuralConnection = null;
                        // Try to create a not generic connection
                        if (isGenericConnectionAvailable && isConnectionTypeAvailable)
                        {
                            createdStructuralConnection = RevitHelper.CreateSteelConnection(_revitDocument, bothIds, connectionElementName ?? "");
                        }

                        // Fall to a generic connection
                        if (isGenericConnectionAvailable && !isConnectionTypeAvailable)
                        {
                            createdStructuralConnection = RevitHelper.CreateSteelConnection(_revitDocument, bothIds, connectionElementName ?? "");
                        }

                        if (createdStructuralConnection == null)
                        {
                            Log.Warning("Cannot create connection between " + primaryGuid + " and " + secondaryGuid);
                            continue;
                        }

                        // Add to dictionary if successful
                        structuralConnections[cxPredictionsGuid] = createdStructuralConnection;

                        createdStructuralConnection
                            .get_Parameter(BuiltInParameter.IFC_GUID)
                            .Set(GuidHelper.CompressGuid(cxPredictionsGuid));

                        string connectionStatus = connectionData.CxStatus.ToString();
                        connectionStatus = char.ToUpper(connectionStatus[0]) + connectionStatus[1..];

                        createdStructuralConnection.get_Parameter(SharedParameterHelper.GetParameterGuidByName("ObneTix_Status"))?.Set(connectionStatus);
                        if (definitionEntry is not null)
                        {
                            createdStructuralConnection.get_Parameter(SharedParameterHelper.GetParameterGuidByName("ObneTix_FramingCondition"))?.Set(definitionEntry.CxFramingConditionCategory?.Value?.ToString());
                        }

                        oneTransaction.Commit();

                        SteelModelManager.GetInstance().RequestGraphicalUpdateForSteelElements(_revitDocument, new HashSet<ElementId> { createdStructuralConnection.Id }, new HashSet<ElementId>());
                    }

                    
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Operation failed: {Message}", ex.Message);
                    // Skip the current iteration and continue
                    continue;
                }
            }

            // Stop the stopwatch
            stopwatch.Stop();

            TimeSpan ts = stopwatch.Elapsed;
            Log.Information($"Duration: {ts}");

            // Suppress warnings that we don't want to bother the user about.
            transaction.Commit(failureOptions.SetFailuresPreprocessor(new WarningPreSwallowerModel()));

            Log.Information($"Steel connections creation completed. Created: {structuralConnections.Count}, Failed: {cxPredictionsDataSet.Connections.Count - structuralConnections.Count}");

            Log.Information("Regenerating model.");
            regenerationstopwatch.Restart();

            // Regenerate the Model
            transaction.Start();
            SteelModelManager.GetInstance().GetModelCallback().AddFabricationData(_revitDocument, structuralConnections.Values.Where(x=>x.Name.Contains("Generic Connection") is false).Select(x=>x.Id).ToList());
            transaction.Commit();
            Log.Information("Regeneration completed.");
            regenerationstopwatch.Stop();

            TimeSpan regen_ts = regenerationstopwatch.Elapsed;
            Log.Information($"Duration: {regen_ts}");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Operation failed: {Message}", ex.Message);
            transaction.RollBack();
            throw;
        }
        finally
        {
            TransactionStatus tStatus = transaction.GetStatus();
            if (tStatus != TransactionStatus.Committed && tStatus != TransactionStatus.RolledBack)
            {
                transaction.RollBack();
                Log.Error("Can't create connections");
            }

        }

        return structuralConnections;

    }

    /// <summary>
    /// Modifies the Structural Connections in the Revit document based on the provided connection data and options.
    /// </summary>
    /// <param name="createdStructuralConnections">Dictionary of created Structural Connections by the Add-In that don't have the last output file.</param>
    /// <param name="cxPredictionsDataSet">The connection properties used for modification.</param>
    /// <param name="outputFile">Whether to save the modified Steel Connections Model or not.</param>
    /// <param name="modifyExistingConnections">Updates the Steel Connections (that are from the ouput file) according to the properties.</param>
    /// <param name="saveOutput">If output should be saved or not</param>
    /// <param name="runLocally">If script should run locally</param>
    public void ModifySteelConnections(Dictionary<string, StructuralConnectionHandler>? createdStructuralConnections, ConnectionDataSet cxPredictionsDataSet, string outputFile, bool modifyExistingConnections, bool saveOutput = false, bool runLocally = false)
    {
        if (createdStructuralConnections is null || createdStructuralConnections.Count <= 0)
        {
            Log.Information("No Structural Connections Created by the addin. Checking existing connections in the model");
            return;
        }

        Log.Information($"Modifying {createdStructuralConnections.Count} Steel Connections");

        // Start a new transaction for modifying parameters
        using Transaction transaction = new(_revitDocument, $"Modifying {createdStructuralConnections.Count} Steel Connections");

        // Set options to allow modification of parameters
        FailureHandlingOptions failureOptions = transaction.GetFailureHandlingOptions();
        failureOptions.SetForcedModalHandling(false); // Allow non-destructive resolution without popups

        try
        {
            transaction.Start();

            // Adding previously unknown materials to create dictionary with material names

            var plateMaterialNames = cxPredictionsDataSet.CxAttributeGroups.Values.Select(m => m.AdditionalParameters?.PlateMaterial)
                                                .Where(name => !string.IsNullOrWhiteSpace(name))
                                                .Distinct();

            Dictionary<string, ElementId?> materialDictionary = RevitHelper.CreateMaterialDictionary(_revitDocument, [.. plateMaterialNames]);

            using (var openfabricationLocalTransaction = new FabricationTransaction(_revitDocument, false, "Modifying Steel Connections", true))
            {
                try
                {
                    Stopwatch modificationstopwatch = Stopwatch.StartNew();
                    var currProgress = 0;
                    foreach (var (cxPredictionsGuid, structuralConnection) in createdStructuralConnections)
                    {
                        (string primaryMemberId, string secondaryMemberId) = RevitHelper.GetConnectedElements(_revitDocument, structuralConnection);

                        var firstConnectionKey = cxPredictionsDataSet.Connections.Keys.FirstOrDefault();

                        if (firstConnectionKey != null && firstConnectionKey.Length > 45 && primaryMemberId.Length == 22 && secondaryMemberId.Length == 22)
                        {
                            primaryMemberId = GuidHelper.UncompressGuid( primaryMemberId ).ToString();
                            secondaryMemberId = GuidHelper.UncompressGuid( secondaryMemberId ).ToString();
                        }
                        
                        cxPredictionsDataSet.Connections.TryGetValue(cxPredictionsGuid, out var connectionData);

                        if (connectionData is null)
                        {
                            Log.Warning($"Connection: {cxPredictionsGuid} not found for GUIDs: {primaryMemberId}, {secondaryMemberId}");
                            continue;
                        }

                        if (connectionData.CxAttributeGroupIdHash is not null)
                        {

                            cxPredictionsDataSet.CxAttributeGroups.TryGetValue(connectionData.CxAttributeGroupIdHash, out var attr);

                            if (attr == null)
                            {
                                Log.Warning("Attribute group not found: " + connectionData.CxAttributeGroupIdHash);
                                continue;
                            }

                            cxPredictionsDataSet.CxDefinitions.TryGetValue(connectionData.CxDefinitionIdHash, out DefinitionEntry? definition);

                            if (definition == null)
                            {
                                Log.Warning("Definition group not found: " + connectionData.CxDefinitionIdHash);
                                continue;
                            }

                            var reference = new Reference(structuralConnection);
                            var filerObject = GetFilerObject(_revitDocument, reference);
                            if (filerObject == null)
                            {
                                Log.Warning($"FilerObject not found for connection {structuralConnection.Id}");
                                continue;
                            }

                            if (filerObject is not UserAutoConstructionObject userAutoConstructionObject)
                            {
                                Log.Warning($"AS Connection cast failed for connection {structuralConnection.Id}");
                                continue;
                            }

                            var iFiler = userAutoConstructionObject.Save();
                            if (iFiler == null)
                            {
                                Log.Warning($"Failed to save filer for connection {structuralConnection.Id}");
                                continue;
                            }

                            if (modifyExistingConnections)
                            {
                                UpdateConnectionIFilerParameters(ref iFiler, attr.ConnectionParameters);
                            }
                            bool flip = false;
                            if (!runLocally)
                            {
                                GetFlipParameter(structuralConnection, ref iFiler, out flip);
                            }

                            userAutoConstructionObject.Load(iFiler);
                            userAutoConstructionObject.Update();

                            if (attr.AdditionalParameters != null)
                            {
                                if (!runLocally)
                                {
                                    GetFlipParameter(structuralConnection, ref iFiler, out flip);

                                    var plateMaterialName = attr.AdditionalParameters.PlateMaterial;
                                    if (plateMaterialName != null)
                                    {
                                        materialDictionary.TryGetValue(plateMaterialName, out ElementId? foundMaterialId);
                                        UpdatePlateMaterialParameter(_revitDocument, structuralConnection, foundMaterialId);
                                    }

                                    string? weldTypeName = attr.AdditionalParameters.WeldType;
                                    UpdateWeldTypeParameter(_revitDocument, structuralConnection, weldTypeName);
                                }
                            }
                            currProgress++;
                            CurrentConnectionNumber?.Invoke(currProgress);
                        }
                    }

                    modificationstopwatch.Stop();
                    Log.Information($"Duration: {modificationstopwatch.Elapsed}");

                    openfabricationLocalTransaction.Commit();
                    Log.Information($"Steel modification completed. Modified: {createdStructuralConnections.Count}");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Operation failed: {Message}", ex.Message);
                    openfabricationLocalTransaction.CancelTransaction();
                    throw;
                }

                transaction.Commit(failureOptions.SetFailuresPreprocessor(new WarningPreSwallowerModel()));

                Log.Information("Saving model to " + outputFile);

                if (!saveOutput)
                {
                    return;
                }

                var modelPathOutput = ModelPathUtils.ConvertUserVisiblePathToModelPath(outputFile);
                using var saveAsOptions = new SaveAsOptions();
                saveAsOptions.OverwriteExistingFile = true;
                saveAsOptions.MaximumBackups = 1;
                _revitDocument.SaveAs(modelPathOutput, saveAsOptions);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Operation failed: {Message}", ex.Message);
            if (transaction.HasStarted() && transaction.GetStatus() == TransactionStatus.Started)
            {
                transaction.RollBack();
            }
            throw;
        }
    }

    /// <summary>
    /// Updates the location parameters of the structural connection based on its geometry.
    /// </summary>
    /// <param name="structuralConnection">Connection to update.</param>
    /// <param name="secondaryGuid">Secondary member GUID to determine location.</param>
    public void UpdateConnectionLocationParameters(StructuralConnectionHandler structuralConnection, string secondaryGuid, bool flip)
    {
        XYZ connectionOrigin = structuralConnection.GetOrigin();

        LocationCurve? locationCurve = _revitDocument.GetElement(structuralConnection.GetConnectedElementIds()[1])
            .Location as LocationCurve;

        XYZ beamStart = locationCurve?.Curve.GetEndPoint(0);
        XYZ beamEnd = locationCurve?.Curve.GetEndPoint(1);

        XYZ vectorAlongMember;
        XYZ normalVector;

        if (beamStart.DistanceTo(connectionOrigin) < beamStart.DistanceTo(beamEnd))
        {
            vectorAlongMember = new XYZ(beamEnd.X - beamStart.X, beamEnd.Y - beamStart.Y, beamEnd.Z - beamStart.Z);                    // Get a vector along the direction of the member and a normal vector
            normalVector = vectorAlongMember.CrossProduct(new XYZ(0, 0, 1));
        }
        else
        {
            vectorAlongMember = new XYZ(beamStart.X - beamEnd.X, beamStart.Y - beamEnd.Y, beamStart.Z - beamEnd.Z);                     // Get a vector along the direction of the member and a normal vector
            normalVector = vectorAlongMember.CrossProduct(new XYZ(0, 0, -1));
        }


        if (flip)
        {
            normalVector = normalVector.Negate();
        }


        Parameter locationParam = structuralConnection.get_Parameter(SharedParameterHelper.GetParameterGuidByName("Location"));
        locationParam.Set($"{connectionOrigin.X},{connectionOrigin.Y},{connectionOrigin.Z}; {vectorAlongMember.X},{vectorAlongMember.Y},{vectorAlongMember.Z}; {normalVector?.X},{normalVector?.Y},{normalVector?.Z};");
    }

    /// <summary>
    /// Extracts the IFrame GUIDs from the cxPredictions data set.
    /// </summary>
    /// <param name="structuralConnection">Structural connection.</param>
    /// <param name="definitionEntry">CxPredictions CxDefinition entry containing framing conditions.</param>
    public static void UpdateConnectionRevitDefinitionParameters(StructuralConnectionHandler structuralConnection, DefinitionEntry definitionEntry)
    {
        try
        {
            if (definitionEntry.CxFramingCondition?.Value is not null)
            {
                structuralConnection.get_Parameter(SharedParameterHelper.GetParameterGuidByName("FramingCondition")).Set(definitionEntry.CxFramingCondition.Value.ToString());
            }
            if (definitionEntry.CxNumber?.Value is not null)
            {
                structuralConnection.get_Parameter(SharedParameterHelper.GetParameterGuidByName("DefinitionNumber")).Set(int.Parse(definitionEntry.CxNumber.Value.ToString(), CultureInfo.InvariantCulture));
            }
        }
        catch (InvalidOperationException ex)
        {
            Log.Error("Failed to set definition parameters: " + ex.Message);
        }
    }

    /// <summary>
    /// Updates the specified connection parameters using GUIDs from the provided value tuple.
    /// </summary>
    /// <param name="structuralConnection">The structural connection to update.</param>
    /// <param name="valueTuple">A tuple containing the uncompressed and compressed secondary GUIDs.</param>
    public void UpdateConnectionRevitGuidParameters(StructuralConnectionHandler structuralConnection, (string, string) valueTuple)
    {
        try
        {
            (string uncompressedSecondaryGuid, string compressedSecondaryGuid) = valueTuple;

            string primaryMemberRevitGuid = _revitDocument.GetElement(structuralConnection.GetConnectedElementIds()[0]).UniqueId;
            string secondaryMemberRevitGuid = _revitDocument.GetElement(structuralConnection.GetConnectedElementIds()[1]).UniqueId;

            structuralConnection.get_Parameter(Guid.Parse("0103af50-9cb0-49db-a442-916fcb0ac586")).Set(uncompressedSecondaryGuid);     //IFrame_Secondary GUID
            structuralConnection.get_Parameter(Guid.Parse("c4b97e7a-64c1-4206-abe3-3a28e8628d13")).Set(secondaryMemberRevitGuid);      //RevitFrame_Secondary GUID
            structuralConnection.get_Parameter(Guid.Parse("2835a09d-97de-415e-93f3-c80fda03d908")).Set(primaryMemberRevitGuid);        //RevitFrame_Primary GUID
            structuralConnection.get_Parameter(Guid.Parse("1c2628c8-8901-4b02-b6e2-bf56eab9af9d")).Set(_revitDocument.GetElement(structuralConnection.GetConnectedElementIds()[0]).get_Parameter(BuiltInParameter.IFC_GUID)?.AsString());       //IFrame_Primary GUID
        }
        catch (Autodesk.Revit.Exceptions.InvalidObjectException ex)
        {
            Log.Error("Failed to set GUID parameters: " + ex.Message);
        }
    }

    private static void UpdatePlateMaterialParameter(Document revitDocument, StructuralConnectionHandler structuralConnection, ElementId? elementId)
    {
        IEnumerable<Subelement> subelements = structuralConnection.GetSubelements().Where(sub => sub.Category.BuiltInCategory == BuiltInCategory.OST_StructConnectionPlates);

        string materialName = string.Empty;
        if (elementId is not null)
        {
            materialName = revitDocument.GetElement(elementId).Name;
            if (materialName is not null || !string.IsNullOrEmpty(materialName))
            {
                foreach (Subelement sub in subelements)
                {
                    using var val = new ElementIdParameterValue(elementId);
                    sub.SetParameterValue(new ElementId(-1001203L), val);
                }
            }
        }
        else
        {
            foreach (Subelement sub in subelements)
            {
                var parameterId = (sub.GetParameterValue(new ElementId(-1001203L)) as ElementIdParameterValue)?.Value;
                materialName = revitDocument.GetElement(parameterId).Name;
                break;
            }
        }

        structuralConnection.get_Parameter(SharedParameterHelper.GetParameterGuidByName("plate_material")).Set(materialName);
    }
    private static string? GetEnumMemberValue<T>(T value) where T : struct, IConvertible
    {

        MemberInfo? memberInfo = typeof(T)
            .GetTypeInfo()
            .DeclaredMembers
            .SingleOrDefault(x => x.Name == value.ToString());

        return memberInfo?.GetCustomAttribute<System.Runtime.Serialization.EnumMemberAttribute>(false)?.Value;
    }

    /// <summary>
    /// Changes the weld type of the subcomponent of the specified structural connection.
    /// </summary>
    /// <param name="revitDocument">The Revit document.</param>
    /// <param name="structuralConnection">The structural connection.</param>
    /// <param name="weldTypeName">The name of the new weld type.</param>
    public static void UpdateWeldTypeParameter(Document revitDocument, StructuralConnectionHandler structuralConnection, string? weldTypeName)
    {
        var weldSubcomponent = structuralConnection.GetSubelements()
            .Where(sub => sub.Category.BuiltInCategory == BuiltInCategory.OST_StructConnectionWelds);
        if (weldTypeName is null)
        {
            int? weldTypeValue = (weldSubcomponent.FirstOrDefault()?.GetParameterValue(new ElementId(BuiltInParameter.STEEL_WELD_TYPE)) as IntegerParameterValue)?.Value;

            string? oldWeldTypeName = GetEnumMemberValue((WeldType)weldTypeValue.GetValueOrDefault());
            return;
        }
        foreach (Subelement weld in weldSubcomponent)
        {
            if (!Enum.TryParse(weldTypeName, out WeldType parseResult))
            {
                Log.Warning("Weld type '" + weldTypeName + "' not recognized.");
                continue;
            }

            using var val = new IntegerParameterValue((int)parseResult);
            weld.SetParameterValue(new ElementId(BuiltInParameter.STEEL_WELD_TYPE), val);
        }
    }

    private static void GetFlipParameter(StructuralConnectionHandler structuralConnection, ref IFiler ifiler, out bool flip)
    {
        flip = false;
        foreach (var pair in (Dictionary<string, object>)ifiler.GetItems())
        {
            if (pair.Key == "ChangeSide")
            {
                flip = (int)pair.Value == 1;
            }
        }

        return;
    }

    /// <summary>
    /// Tries to get the IFiler object for a given structural connection reference.
    /// </summary>
    /// <param name="doc">Design manager interface.</param>
    /// <param name="eRef">Steel geometry reference.</param>
    /// <returns>Found IFiler object</returns>
    public static FilerObject GetFilerObject(Document doc, Reference eRef)
    {
        FilerObject? handleObj = null;

        Autodesk.AdvanceSteel.DocumentManagement.Document curDoc = DocumentManager.GetCurrentDocument();
        if (curDoc == null)
        {
            return handleObj;
        }
        OpenDatabase curDB = curDoc.CurrentDatabase;
        if (curDB == null)
        {
            return handleObj;
        }
        Guid fUid = SteelElementProperties.GetFabricationUniqueID(doc, eRef);
        handleObj = FilerObject.GetFilerObjectByHandle(curDB.getUidDictionary().GetHandle(fUid));

        return handleObj;
    }

}
