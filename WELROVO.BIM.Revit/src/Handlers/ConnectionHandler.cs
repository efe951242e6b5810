/*
 * Creates, removes and checks steel structural connections in the active Revit document from a
 * connection data set, running each model step inside Revit's API context through
 * AsyncEventHandler instances. The checks compare the data set with existing connection instances,
 * by their member IFC GUIDs, and with loaded connection types, by normalised name. Creation runs
 * in three steps that must stay in this order: one event builds connections for entries not yet in
 * the model, a second makes the steel model run its delayed tasks, and a third modifies the
 * created connections. Progress from ConnectionsService is passed on to the public callbacks.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Steel;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using WELROVO.BIM.Core.Schema;
using WELROVO.BIM.Core.Utility;
using WELROVO.BIM.Revit.Helpers;
using WELROVO.BIM.Revit.Services;
using Nice3point.Revit.Toolkit;


namespace WELROVO.BIM.Revit.Handlers;

public class ConnectionHandler {

    /// <summary>
    /// Progress callbacks, called from inside the Revit API callback while connections are created
    /// or removed; any that are left null are skipped.
    /// </summary>
    public Action<int> CurrentConnectionNumber { get; set; }
    public Action<int> PercentageComplete { get; set; }
    public Action<string> ProgressMessage { get; set; }
    public Action<int> DuplicateConnectionsCount { get; set; }

    // Holds the raw JSON
    private string _rawJson;

    // Holds the callback for ready flow
    public Action _onReadyCallback;
    private readonly AsyncEventHandler<bool> _asyncEventHandler;
    /// <summary>
    /// Each result type has its own handler: this one returns the dictionary of created
    /// connections, and the count handler returns the number deleted.
    /// </summary>
    private readonly AsyncEventHandler<Dictionary<string, StructuralConnectionHandler>> _asyncEventHandlerConnections;

    private readonly AsyncEventHandler<int> _asyncEventHandlerCount;
    /// <summary>
    /// ValidateConnections leaves type names in this list out of its check against loaded
    /// connection types; the comparison is exact and happens before normalisation.
    /// </summary>
    private readonly List<string> _customConnectionTypes = ["Site welded Tube to Tube"];

    public ConnectionHandler() {
        _asyncEventHandler = new AsyncEventHandler<bool>();
        _asyncEventHandlerConnections = new AsyncEventHandler<Dictionary<string, StructuralConnectionHandler>>();
        _asyncEventHandlerCount = new AsyncEventHandler<int>();
    }

    /// <summary>
    /// Returns the primary-plus-secondary GUID keys of data set connections whose member pair is
    /// already joined by a connection in the model; the list is filled inside the event and
    /// returned after the event completes.
    /// </summary>
    public async Task<List<string>> ValidateConnectedMembers(ConnectionDataSet dataSet) {
        var alreadyConnectedMembers = new List<string>();
        
        var document = Context.ActiveDocument;

        await _asyncEventHandler.RaiseAsync((application) => {
            var steelElements = new FilteredElementCollector(document)
                .OfCategory(BuiltInCategory.OST_StructConnections)
                .WhereElementIsNotElementType().ToList();

            // With no connection instances the event ends early and the empty list is returned.
            if (steelElements.Count == 0)
                return false;

            // A connection on one member, such as a base plate, joins no pair and is passed over;
            // index 0 and 1 are taken below.
            var steelConnectionHandlers = steelElements.Select(x => ((StructuralConnectionHandler)x).GetConnectedElementIds()).ToList();

            var revitConnectedMembersGuids = new List<string>();

            foreach (var steelConnection in steelConnectionHandlers.Where(ids => ids.Count >= 2))
            {
                var connectedMemberGuid1 = GuidHelper.UncompressGuid(document?.GetElement(steelConnection[0])?.get_Parameter(BuiltInParameter.IFC_GUID)?.AsString());
                var connectedMemberGuid2 = GuidHelper.UncompressGuid(document?.GetElement(steelConnection[1])?.get_Parameter(BuiltInParameter.IFC_GUID)?.AsString());
                // The key joins the two uncompressed member GUIDs in the order the connection
                // reports them, so a data set pair matches only when its primary and secondary
                // come in that same order.
                revitConnectedMembersGuids.Add($"{connectedMemberGuid1}{connectedMemberGuid2}");
            }

            foreach (var connection in dataSet.Connections)
            {
                var cxConnectedMembersGuid = $"{connection.Value.PrimaryMemberGuid}{connection.Value.SecondaryMemberGuid}";
                // A pair that appears more than once in the data set adds its key once for each
                // appearance.
                if (revitConnectedMembersGuids.Contains(cxConnectedMembersGuid))
                {
                    alreadyConnectedMembers.Add(cxConnectedMembersGuid);
                }
            }
            return true;
        });

        return alreadyConnectedMembers;
    }


    /// <summary>
    /// Returns the normalised names of connection types that the data set uses but the document has
    /// not loaded.
    /// </summary>
    public async Task<List<string>> ValidateConnections(ConnectionDataSet dataSet)
    {
        var missingConnectionTypes = new List<string>();
        var document = Context.ActiveDocument;
        
        await _asyncEventHandler.RaiseAsync((application) =>
        {
            var foundTypesSelector = new FilteredElementCollector(document)
                .OfCategory(BuiltInCategory.OST_StructConnections)
                .WhereElementIsElementType();

            // Names are upper-cased and have their spaces removed, so "Base Plate" and "BASEPLATE"
            // compare equal; missing names are reported in this same form.
            var foundTypes = foundTypesSelector.Select(x => x.Name.ToUpperInvariant().Replace(" ", "")).ToList();

            foreach (var keyValue in dataSet.CxDefinitions) {
                var definition = keyValue.Value;
                switch (keyValue.Value.CxName) {
                    default:
                        // Definitions without a name are passed over.
                        if (definition.CxName != null) {
                            var type = RevitHelper.GetConnectionName(definition.CxName?.Value.ToString());
                            // Check if is another other names
                            if (_customConnectionTypes.Contains(type)) break;

                            type = type.ToUpperInvariant().Replace(" ", "");
                            if (!foundTypes.Contains(type))
                            {
                                // A missing type used by several definitions is added once for
                                // each definition.
                                missingConnectionTypes.Add(type);
                            }
                        }
                        break;
                }
            }
            return true;
        });
        return missingConnectionTypes;
    }

    /// <summary>
    /// Forces synchronous execution, ends delayed propagation and runs pending delayed tasks for
    /// the document inside the API context; the result is always true.
    /// </summary>
    private async Task<bool> WaitForProcessing(Autodesk.Revit.DB.Document document, Dictionary<string, StructuralConnectionHandler> connections) {
        
        await _asyncEventHandler.RaiseAsync(application =>
        {
            SteelModelManager.GetInstance().GetModelCallback().SetForceSyncExecution(document, true);
            SteelModelManager.GetInstance().GetModelCallback().DelayedPropagationEnded(document);
            SteelModelManager.GetInstance().GetModelCallback().ExecuteDelayedTask(document);
            var processing = SteelModelManager.GetInstance().GetModelCallback().IsAnyTaskInProgress(document);
            return true;
        });
        return true;
    }

    /// <summary>
    /// Deserialises the JSON inside the API event and deletes the connections it lists, returning
    /// the service's count; if deserialisation gives null, the result is 0 and the steel model
    /// callback is never touched.
    /// </summary>
    public async Task<int> RemoveConnections(string rawJson)
    {
        var document = Context.ActiveDocument;

        var deletedConnectionsCount = await _asyncEventHandlerCount.RaiseAsync((application) => {
            var dataSet = JsonUtility.Deserialize<ConnectionDataSet>(rawJson);
            if (dataSet == null) return 0;
            SteelModelManager.GetInstance().GetModelCallback().SetForceSyncExecution(document, true);

            int total = dataSet.Connections.Count;
            var service = new ConnectionsService(document);
            service.CurrentConnectionNumber += (number) => {
                // The percentage is taken against all listed connections, so connection 5 of 20
                // reports 25; a zero total reports nothing.
                if (!number.HasValue || total == 0) return;
                CurrentConnectionNumber?.Invoke(number.Value);
                PercentageComplete?.Invoke((int)((double)number.Value / total * 100));
            };
            service.ProgressMessage += (message) => {
                if (message != null) ProgressMessage?.Invoke(message);
                return;
            };
            var deletedConnections = service.DeleteConnections(dataSet);
            // After deletion the model data is saved and delayed work is flushed within the same
            // event.
            SteelModelManager.GetInstance().GetModelCallback().SaveModelData(document);
            SteelModelManager.GetInstance().GetModelCallback().DelayedPropagationEnded(document);
            SteelModelManager.GetInstance().GetModelCallback().ExecuteDelayedTask(document);
            return deletedConnections;
        });
        return deletedConnectionsCount;
    }

    /// <summary>
    /// Entry point for creating the connections described by rawJson.
    /// </summary>
    public async Task<bool> CreateConnections(string rawJson)
    {

        var document = Context.ActiveDocument;

        // First step: creates connections for the entries not yet in the model and returns them
        // keyed by connection key.
        var createdStructuralConnections = await _asyncEventHandlerConnections.RaiseAsync((application) => {
            SteelModelManager.GetInstance().GetModelCallback().SetForceSyncExecution(document, true);
            var dataSet = JsonUtility.Deserialize<ConnectionDataSet>(rawJson);
            int inputConnections = dataSet.Connections.Count;

            // Find existing connections
            var existingStructuralConnectionHandlers = new FilteredElementCollector(document)
                .WhereElementIsNotElementType()
                .OfCategory(BuiltInCategory.OST_StructConnections);
            // Existing connection instances are keyed by their uncompressed IFC GUID, so a data
            // set connection whose key equals one of these counts as already present.
            var existingConnectionsGuids = existingStructuralConnectionHandlers.ToDictionary(
                x => GuidHelper.UncompressGuid(x.get_Parameter(BuiltInParameter.IFC_GUID).AsString()).ToString(),
                x => ((StructuralConnectionHandler)x)
            );

            var existingConnectionsGuidsList = existingConnectionsGuids.Keys.ToList();

            var newDataSet = new ConnectionDataSet() {
                Connections = dataSet.Connections,
                CxDefinitions = dataSet.CxDefinitions,
                CxAttributeGroups = dataSet.CxAttributeGroups
            };
            // Filter connections from dataset
            newDataSet.Connections = newDataSet.Connections.Where(x => !existingConnectionsGuidsList.Contains(x.Key)).ToDictionary(x => x.Key, x => x.Value);

            // For example, 10 input connections with 3 already present leaves 7 to create and
            // reports 3; when none are present the callback is not called.
            int duplicateConnectionsCount = inputConnections- newDataSet.Connections.Count;
            if (duplicateConnectionsCount > 0) DuplicateConnectionsCount?.Invoke(duplicateConnectionsCount);

            // Proceed with connection creation
            var service = new ConnectionsService(document);
            var siteWeldedTubeConnectionBuilder = new SiteWeldedTubeConnectionBuilder(document);
            service.CurrentConnectionNumber += (number) => {
                if (!number.HasValue) return;
                // The percentage is taken against the full input count, duplicates included.
                var percent = (int)((double)number.Value / dataSet.Connections.Count * 100);
                CurrentConnectionNumber?.Invoke(number.Value);
                PercentageComplete?.Invoke(percent);
            };
            service.ProgressMessage += (message) => {
                ProgressMessage?.Invoke(message);
            };
            // Both builders get a fresh map of framing elements by IFC GUID; site-welded tube
            // connections are merged in afterwards and replace any entry with the same key.
            var connections = service.CreateSteelConnections(newDataSet, FramingHelper.GetFrameElementsByIfcGuid(document), "temp_output_connections.rvt");
            var siteWeldedTubeConnections = siteWeldedTubeConnectionBuilder.CreateConnections(newDataSet, FramingHelper.GetFrameElementsByIfcGuid(document));

            foreach(var siteWeldedTubeConnection in siteWeldedTubeConnections)
            {
                connections[siteWeldedTubeConnection.Key] = siteWeldedTubeConnection.Value;
            }

            // Status parameters are updated from the full data set, including the entries skipped
            // as already existing.
            service.UpdateStatusParameters(dataSet, existingConnectionsGuids);
            SteelModelManager.GetInstance().GetModelCallback().SaveModelData(document);

            SteelModelManager.GetInstance().GetModelCallback().AfterReplaceDummyParents(document);

            var calculationsFinished = connections.All(c => !SteelModelManager.GetInstance().GetModelCallback().IsElementCalculating(document, c.Value.Id));

            SteelModelManager.GetInstance().GetModelCallback().DelayedPropagationEnded(document);
            SteelModelManager.GetInstance().GetModelCallback().ExecuteDelayedTask(document);
            var processing = SteelModelManager.GetInstance().GetModelCallback().IsAnyTaskInProgress(document);
            return connections;
        });

        Console.WriteLine("Waiting for processing to complete...");
        // This second step runs only after the first event has returned, so delayed steel tasks
        // for the new connections are executed before those connections are modified.
        await WaitForProcessing(document, createdStructuralConnections);
        Console.WriteLine("Done waiting");
        // Third step: the JSON is parsed again because the first step's data set was local to its
        // callback; the created connections are modified against the full data set, and the status
        // is always true.
        var status = await _asyncEventHandler.RaiseAsync((application) =>
        {
            var dataSet = JsonUtility.Deserialize<ConnectionDataSet>(rawJson);

            var service = new ConnectionsService(document);
            service.CurrentConnectionNumber += (number) => {
                if (!number.HasValue) return;
                if (dataSet == null) return;
                var percent = (int)((double)number.Value / dataSet.Connections.Count * 100);
                CurrentConnectionNumber?.Invoke(number.Value);
                PercentageComplete?.Invoke(percent);
            };
            service.ProgressMessage += (message) => {
                if (message != null) ProgressMessage?.Invoke(message);
                return;
            };

            service.ModifySteelConnections(
                createdStructuralConnections,
                dataSet,
                "output_connections.rvt",
                true,
                false,
                true
            );
            return true;
        });
        return status;
    }
}
