/*
 * Checks, inside Revit's API context, that both members of every data set connection exist among
 * the framing elements keyed by compressed IFC GUID. The answer goes out only through
 * FoundNoElements: true if any member is missing or the check throws, otherwise false. The
 * returned task value is always false.
 */
using Autodesk.Revit.UI;
using WELROVO.BIM.Core.Schema;
using WELROVO.BIM.Revit.Helpers;

namespace WELROVO.BIM.Revit.Handlers;

public class SteelElementsHandler {
    private AsyncEventHandler<bool> _asyncEventHandler = new();

    public Action<bool> FoundNoElements { get; set; }
    private ConnectionDataSet _dataSet;

    public async Task<bool> Verify(ConnectionDataSet dataSet) {
        await _asyncEventHandler.RaiseAsync(application =>
        {
            var doc = application.ActiveUIDocument.Document;
            try
            {
                var allStructural = FramingHelper.GetFrameElementsByIfcGuid(doc);
                // Member GUIDs are compressed before lookup; one connection whose secondary member
                // is absent is enough to report true.
                if (dataSet.Connections.Any(connection =>
                    !allStructural.ContainsKey(GuidHelper.CompressGuid(connection.Value.PrimaryMemberGuid)) ||
                    !allStructural.ContainsKey(GuidHelper.CompressGuid(connection.Value.SecondaryMemberGuid)))) {
                    FoundNoElements?.Invoke(true);
                    return true;
                }

                FoundNoElements?.Invoke(false);
            }
            catch (Exception ex) {
                Console.WriteLine(ex.StackTrace);
                // Members that could not be checked count as not found.
                FoundNoElements?.Invoke(true);
            }
            return true;
        });
        return false;
    }

}
