using Autodesk.Revit.DB.Steel;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Structure.StructuralSections;
using WELROVO.BIM.Core;
using WELROVO.BIM.Core.Geometry;
using WELROVO.BIM.Core.Schema;
using WELROVO.BIM.Revit.CustomConnections;
using WELROVO.BIM.Revit.Geometry;
using WELROVO.BIM.Revit.Helpers;
using Serilog;

namespace WELROVO.BIM.Revit.Services;

/// <summary>
/// Creates the site-welded tube-to-tube connections (BCT_MM) that ConnectionsService skips: a custom connection
/// between the tube column and the member cut to sit on its top, with the column's four weld edges resolved on
/// the cut plane. Metric (mm) throughout.
/// </summary>
public class SiteWeldedTubeConnectionBuilder(Document document)
{
    /// <summary>The custom connection type the connections are made of; it carries the definition's name.</summary>
    private const string CustomConnectionTypeName = BctConnection.CxNameValue;

    private const double DefaultWeldSizeMm = 6d;

    private readonly Document _document = document;

    private static ILogger Log => LogProvider.GetLogger(typeof(SiteWeldedTubeConnectionBuilder));

    /// <summary>One weld of the connection: its edge on the cut plane, whether it is made, and its size.</summary>
    internal sealed record WeldSpec(WeldEdge Edge, bool Enabled, double SizeMm);

    /// <summary>
    /// Creates a connection for every dataset connection whose definition is site-welded tube-to-tube and whose
    /// members are in the model, each in its own transaction. Returns them by connection key; connections that
    /// could not be made are logged and left out.
    /// </summary>
    public Dictionary<string, StructuralConnectionHandler> CreateConnections(ConnectionDataSet dataSet, Dictionary<string, ElementId> frameElements)
    {
        var connections = new Dictionary<string, StructuralConnectionHandler>();

        foreach (var (connectionKey, connection) in dataSet.Connections)
        {
            DefinitionEntry? definition = null;
            if (connection.CxDefinitionIdHash is null ||
                dataSet.CxDefinitions?.TryGetValue(connection.CxDefinitionIdHash, out definition) != true ||
                !BctConnection.IsSiteWeldedTubeToTube(definition))
            {
                continue;
            }

            var primary = FindMember(frameElements, connection.PrimaryMemberGuid);
            var secondary = FindMember(frameElements, connection.SecondaryMemberGuid);
            if (primary is null || secondary is null)
            {
                Log.Warning("Site welded tube connection {Key}: member not found ({Primary}, {Secondary}).",
                    connectionKey, connection.PrimaryMemberGuid, connection.SecondaryMemberGuid);
                continue;
            }

            // The column is the vertical member; the other one is cut to sit on its top.
            var (column, member) = IsVertical(primary) ? (primary, secondary) : (secondary, primary);
            if (!IsVertical(column))
            {
                Log.Warning("Site welded tube connection {Key}: neither member is a vertical column.", connectionKey);
                continue;
            }

            var parameters = dataSet.CxAttributeGroups?.GetValueOrDefault(connection.CxAttributeGroupIdHash)?.ConnectionParameters ?? [];
            var handler = CreateConnection(connectionKey, connection, definition!, column, member, parameters);
            if (handler is not null)
            {
                connections[connectionKey] = handler;
            }
        }

        Log.Information("Created {Count} site welded tube connections.", connections.Count);
        return connections;
    }

    /// <summary>
    /// Resolves the welds first, then creates the connection with the IFC GUID and status parameters inside one
    /// transaction, so a failure rolls it back.
    /// </summary>
    private StructuralConnectionHandler? CreateConnection(
        string connectionKey,
        ConnectionEntry connection,
        DefinitionEntry definition,
        FamilyInstance column,
        FamilyInstance member,
        Dictionary<string, JsonValue> parameters)
    {
        IReadOnlyList<WeldSpec> welds;
        try
        {
            welds = ResolveWelds(BuildTubeCutInput(column, member), parameters);
        }
        catch (ArgumentException ex)
        {
            Log.Warning("Site welded tube connection {Key}: {Message}", connectionKey, ex.Message);
            return null;
        }

        using var transaction = new Transaction(_document, $"Site welded tube connection {connectionKey}");
        try
        {
            transaction.Start();

            var handler = StructuralConnectionHandler.Create(_document, new List<ElementId> { column.Id, member.Id }, CustomConnectionTypeName);
            handler.OverrideTypeParams = true;

            foreach (var weld in welds)
            {
                Log.Debug("BCT weld {Number} ({Enabled}, {Size} mm) from {Start} to {End}",
                    weld.Edge.WeldNumber, weld.Enabled ? "made" : "off", weld.SizeMm, weld.Edge.Start, weld.Edge.End);
            }

            handler.get_Parameter(BuiltInParameter.IFC_GUID).Set(GuidHelper.CompressGuid(connectionKey));
            if (connection.CxStatus is { } status)
            {
                handler.get_Parameter(SharedParameterHelper.GetParameterGuidByName(SharedParameterHelper.ConnectionStatusParameterName))?.Set(status.ToString());
            }

            handler.get_Parameter(SharedParameterHelper.GetParameterGuidByName(SharedParameterHelper.ConnectionFramingConditionParameterName))
                ?.Set(definition.CxFramingConditionCategory?.Value?.ToString());

            SteelModelManager.GetInstance()
                .RequestGraphicalUpdateForSteelElements(_document, new HashSet<ElementId> { handler.Id }, new HashSet<ElementId>());

            transaction.Commit();
            return handler;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Site welded tube connection {Key} failed: {Message}", connectionKey, ex.Message);
            if (transaction.GetStatus() == TransactionStatus.Started)
            {
                transaction.RollBack();
            }
            return null;
        }
    }

    /// <summary>
    /// The column axis runs up to the column top; the cut plane passes through that top and holds the member's
    /// length and its horizontal width direction, so a level member gives a level cut.
    /// </summary>
    internal static TubeCutInput BuildTubeCutInput(FamilyInstance column, FamilyInstance member)
    {
        // A vertical column placed at a point runs from that point up to the top of its extents.
        var columnCurve = column.Location is LocationPoint point
            ? Line.CreateBound(point.Point, new XYZ(point.Point.X, point.Point.Y, column.get_BoundingBox(null)!.Max.Z))
            : ((LocationCurve)column.Location!).Curve;
        var memberCurve = ((LocationCurve)member.Location!).Curve;

        var bottom = columnCurve.GetEndPoint(0);
        var top = columnCurve.GetEndPoint(1);
        if (bottom.Z > top.Z)
        {
            (bottom, top) = (top, bottom);
        }

        var memberStart = memberCurve.GetEndPoint(0);
        var memberDirection = (memberCurve.GetEndPoint(1) - memberStart).Normalize();
        var across = XYZ.BasisZ.CrossProduct(memberDirection);
        if (across.IsZeroLength())
        {
            throw new ArgumentException("a vertical member cannot be cut onto a column top.");
        }

        var cutNormal = memberDirection.CrossProduct(across.Normalize()).Normalize();
        var hand = column.HandOrientation;

        return new TubeCutInput
        {
            ColumnAxisPoint = ToVec3Mm(top),
            ColumnAxisDirection = ToVec3((top - bottom).Normalize()),
            ProfileRotation = Math.Atan2(hand.Y, hand.X),
            SectionWidth = ReadSectionMm(column, BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH),
            SectionHeight = ReadSectionMm(column, BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT),
            OuterCornerRadius = column.Symbol?.GetStructuralSection() is StructuralSectionRectangularHSS hss ? JoistToColumnTopRevitConnection.InternalToMm(hss.OuterFillet) : 0d,
            BeamStartPoint = ToVec3Mm(memberStart),
            BeamDirection = ToVec3(memberDirection),
            CutPlanePoint = ToVec3Mm(top),
            CutPlaneNormal = ToVec3(cutNormal)
        };
    }

    /// <summary>
    /// The four weld edges, weld 1 facing the member, each with its Weld1..Weld4 toggle (made unless switched off)
    /// and its Weld1Size..Weld4Size in mm from the attribute group.
    /// </summary>
    internal static IReadOnlyList<WeldSpec> ResolveWelds(TubeCutInput input, Dictionary<string, JsonValue> parameters)
    {
        return WeldEdgeMath.ComputeWeldEdges(input)
            .Select(edge => new WeldSpec(
                edge,
                JoistToColumnTopRevitConnection.ReadBool(parameters, BctConnectionDetector.WeldToggleParameterNames[edge.WeldNumber - 1], true),
                JoistToColumnTopRevitConnection.ReadDouble(parameters, BctConnection.WeldSizeParameterNames[edge.WeldNumber - 1], DefaultWeldSizeMm)))
            .ToList();
    }

    private FamilyInstance? FindMember(Dictionary<string, ElementId> frameElements, string? memberGuid)
    {
        if (string.IsNullOrEmpty(memberGuid))
        {
            return null;
        }

        // Keys hold the compressed and uncompressed forms; a GUID in another spelling is tried compressed.
        if (!frameElements.TryGetValue(memberGuid, out var id) && Guid.TryParse(memberGuid, out var guid))
        {
            frameElements.TryGetValue(GuidHelper.CompressGuid(guid), out id);
        }

        return id is null ? null : _document.GetElement(id) as FamilyInstance;
    }

    private static bool IsVertical(FamilyInstance element)
    {
        return element.Location is LocationPoint ||
               element.Location is LocationCurve location &&
               RevitHelper.IsVertical(location.Curve.GetEndPoint(0), location.Curve.GetEndPoint(1));
    }

    private static double ReadSectionMm(FamilyInstance column, BuiltInParameter parameter)
    {
        var value = column.Symbol?.get_Parameter(parameter);
        return value is null ? 0d : JoistToColumnTopRevitConnection.InternalToMm(value.AsDouble());
    }

    private static Vec3 ToVec3(XYZ vector) => new(vector.X, vector.Y, vector.Z);

    private static Vec3 ToVec3Mm(XYZ point) => new(JoistToColumnTopRevitConnection.InternalToMm(point.X), JoistToColumnTopRevitConnection.InternalToMm(point.Y), JoistToColumnTopRevitConnection.InternalToMm(point.Z));
}
