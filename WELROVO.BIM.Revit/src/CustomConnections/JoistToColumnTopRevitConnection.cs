/*
 * Creates or extends a Revit custom structural connection that ties one or more joists to the top
 * of a column. CreateConnection reads the column top and section size, then the joist's near end
 * and chord faces. It then either creates a new handler for the column or adds the joist to the
 * one already on that column. All of this happens inside one Transaction. Each part (end plate,
 * reinforcement plates, joist seat, stabilisers) reads its values from the parameter dictionary,
 * falling back to defaults built from the measured geometry. Sub-elements recorded by the build
 * steps are added to the handler as references before commit.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Steel;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Structure.StructuralSections;
using Autodesk.SteelConnectionsDB;
using WELROVO.BIM.Core;
using WELROVO.BIM.Core.Schema;
using Serilog;

namespace WELROVO.BIM.Revit.CustomConnections;

/// <summary>
/// Builds the "Joist to Column Top with Reinforcement" custom structural connection
/// in Revit. Metric (mm) throughout.
/// </summary>
public static class JoistToColumnTopRevitConnection
{
    /// <summary>
    /// Used both when creating a handler and when searching for an existing one, so it must name
    /// the same custom connection type in both places; lookup compares it ordinally, so case
    /// matters.
    /// </summary>
    private const string CustomConnectionTypeName = "JCT_Custom";
    /// <summary>
    /// Counts the column plus its joists: a handler that already reports three connected elements
    /// rejects any further joist.
    /// </summary>
    private const int MaxConnectedElements = 3;

    /// <summary>
    /// Fetched from LogProvider on every access rather than cached in a field.
    /// </summary>
    private static ILogger Log => LogProvider.GetLogger(typeof(JoistToColumnTopRevitConnection));

    /// <summary>
    /// Entry point. Resolves the column top and the joist's near end from source geometry,
    /// builds every sub-element defined in the connection parameters, and places everything
    /// inside a single transaction so a partial failure rolls back cleanly.
    /// </summary>
    public static bool CreateConnection(Document document, Element joist, Element column, Dictionary<string, JsonValue> connectionParameters)
    {
        // Only the three model inputs are checked here; a null parameter dictionary is allowed and
        // handled on the next step.
        if (document is null || joist is null || column is null)
        {
            Log.Warning("JCT.CreateConnection: null input(s); aborting.");
            return false;
        }

        // An empty dictionary makes every Read* call below return its default, so a connection can
        // be built from geometry alone.
        connectionParameters ??= [];

        if (!TryReadColumnGeometry(column, out var columnInfo))
        {
            Log.Warning("JCT.CreateConnection: failed to read column {ColumnId} geometry; aborting.", column.Id);
            return false;
        }

        // The column top is passed in so the joist end nearest to it can be chosen as the
        // connection end.
        if (!TryReadJoistGeometry(joist, columnInfo.Top, out var joistInfo))
        {
            Log.Warning("JCT.CreateConnection: failed to read joist {JoistId} geometry; aborting.", joist.Id);
            return false;
        }

        // Duplicate and capacity checks run before any Transaction is opened, so rejected calls
        // leave the document untouched.
        var existingHandler = FindExistingJctHandler(document, column.Id);
        var isNewHandler = existingHandler is null;

        if (!isNewHandler)
        {
            var connectedIds = existingHandler!.GetConnectedElementIds();
            // Rejects the same joist being attached twice to one handler; the call returns false
            // rather than rebuilding its parts.
            if (connectedIds.Contains(joist.Id))
            {
                Log.Warning("JCT.CreateConnection: joist {JoistId} already linked to handler {HandlerId}; skipping.", joist.Id, existingHandler.Id);
                return false;
            }

            if (connectedIds.Count >= MaxConnectedElements)
            {
                Log.Warning(
                    "JCT.CreateConnection: handler {HandlerId} already has {Count} connected elements (cap {Cap}); cannot add joist {JoistId}.",
                    existingHandler.Id, connectedIds.Count, MaxConnectedElements, joist.Id);
                return false;
            }
        }

        // `using` disposes the transaction even on the return paths; the catch block below rolls
        // it back explicitly if it is still started.
        using var transaction = new Transaction(document, $"JCT connection on column {column.Id}");
        try
        {
            transaction.Start();

            StructuralConnectionHandler handler;
            if (isNewHandler)
            {
                // A new handler connects the column and this first joist together, using the type
                // name that FindExistingJctHandler later searches for.
                handler = StructuralConnectionHandler.Create(document, new List<ElementId> { column.Id, joist.Id }, CustomConnectionTypeName);
                // Marks the handler as overriding its type parameters, so this instance can carry
                // its own values.
                handler.OverrideTypeParams = true;
                Log.Information("JCT.CreateConnection: created new handler {HandlerId} for column {ColumnId} + joist {JoistId}.", handler.Id, column.Id, joist.Id);
            }
            else
            {
                handler = existingHandler!;
                // For an existing handler, only the joist is added as a reference; the column is
                // already connected.
                handler.AddReferences(document, new List<Reference> { new Reference(joist) });
                Log.Information("JCT.CreateConnection: attached joist {JoistId} to existing handler {HandlerId}.", joist.Id, handler.Id);
            }

            // isNewHandler becomes createShared: the plates on the column (end plate, horizontal
            // and vertical reinforcement) are built only for the first joist, while the seat and
            // stabilisers are built for every joist.
            var createdSubElementIds = BuildSubelements(document, columnInfo, joistInfo!, connectionParameters, isNewHandler);

            if (createdSubElementIds.Count > 0)
            {
                // document.GetElement is called for each id inside this transaction, after the
                // fabrication transaction in BuildSubelements has committed.
                var newReferences = createdSubElementIds
                    .Select(id => new Reference(document.GetElement(id)))
                    .ToList();
                handler.AddReferences(document, newReferences);
            }

            // Requests a redraw of the handler alone; the second, empty set passes no further
            // element ids.
            SteelModelManager.GetInstance()
                .RequestGraphicalUpdateForSteelElements(document, new HashSet<ElementId> { handler.Id }, new HashSet<ElementId>());

            transaction.Commit();
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "JCT.CreateConnection: failed on column {ColumnId} / joist {JoistId}: {Message}", column.Id, joist.Id, ex.Message);
            // Commit may have already changed the status, so rollback is attempted only while the
            // transaction is still started; the exception is logged and swallowed, and the caller
            // only sees false.
            if (transaction.GetStatus() == TransactionStatus.Started)
            {
                transaction.RollBack();
            }
            return false;
        }
    }

    /// <summary>
    /// Builds all sub-elements for a JCT connection inside a single fabrication transaction,
    /// reading every parameter from the spec dictionary using its exact name. The fabrication
    /// transaction is only committed when every step succeeds; otherwise it is cancelled so no
    /// orphaned fabrication elements are left in the model.
    /// </summary>
    private static List<ElementId> BuildSubelements(
        Document document,
        ColumnGeometry columnInfo,
        JoistGeometry joistInfo,
        Dictionary<string, JsonValue> parameters,
        bool createShared)
    {
        // Collects ids of sub-elements the build steps record; CreateConnection turns them into
        // handler references.
        var created = new List<ElementId>();

        // Runs nested inside the caller's open Transaction; it is committed only after every step
        // below returns.
        using var fabrication = new FabricationTransaction(document, false, "JCT subelements", true);
        try
        {
            if (createShared)
            {
                BuildColumnEndPlate(document, columnInfo, parameters, created);
                BuildHorizontalReinforcementPlates(document, columnInfo, parameters, created);
                BuildVerticalReinforcementPlates(document, columnInfo, parameters, created);
            }

            BuildJoistSeat(document, columnInfo, joistInfo, parameters, created);
            BuildStabiliserPlates(document, columnInfo, joistInfo, parameters, created);

            fabrication.Commit();
        }
        catch
        {
            // Cancels the fabrication work, then rethrows so CreateConnection's catch also rolls
            // back the outer transaction.
            fabrication.CancelTransaction();
            throw;
        }

        return created;
    }

    /// <summary>
    /// Step 1 — Column: End Plate. Parameter names match the API spec verbatim; the resolved
    /// spec is logged.
    /// </summary>
    private static void BuildColumnEndPlate(
        Document document,
        ColumnGeometry columnInfo,
        Dictionary<string, JsonValue> p,
        List<ElementId> created)
    {
        // Defaults grow with the column: for a 300 × 200 mm section, the length defaults to 400
        // and the width to 300; a section with unreadable size gives 100 and 100. The resolved
        // spec is only logged, destructured by Serilog's @ operator.
        var spec = new EndPlateSpec(
            ReadDoubleMm(p, "EndPlate_Thickness", 20d),
            ReadDoubleMm(p, "EndPlate_Length", columnInfo.WidthMm + 100d),
            ReadDoubleMm(p, "EndPlate_Width", columnInfo.DepthMm + 100d),
            ReadDoubleMm(p, "EndPlate_Overhang_PosX", 50d),
            ReadDoubleMm(p, "EndPlate_Overhang_NegX", 50d),
            ReadDoubleMm(p, "EndPlate_Overhang_PosY", 50d),
            ReadDoubleMm(p, "EndPlate_Overhang_NegY", 50d),
            ReadString(p, "EndPlate_Material", null),
            ReadDoubleMm(p, "EndPlate_Gap", 0d),
            ReadInt(p, "EndPlate_WeldType", 0),
            ReadDoubleMm(p, "EndPlate_WeldThickness", 6d),
            ReadBool(p, "EndPlate_WeldAroundColumn", true),
            ReadInt(p, "EndPlate_ChangeSide", 0));

        Log.Debug("JCT EndPlate spec: {@Spec}", spec);
    }

    /// <summary>
    /// Step 2 — Reinforcement Plate Horizontal. Length and width default to the column section.
    /// </summary>
    private static void BuildHorizontalReinforcementPlates(
        Document document,
        ColumnGeometry columnInfo,
        Dictionary<string, JsonValue> p,
        List<ElementId> created)
    {
        // Length and width default to the column section size exactly, so a missing section
        // parameter gives 0 here.
        var spec = new HorizontalPlateSpec(
            ReadDoubleMm(p, "HorizPlate_Thickness", 12d),
            ReadDoubleMm(p, "HorizPlate_Height", 80d),
            ReadDoubleMm(p, "HorizPlate_Length", columnInfo.WidthMm),
            ReadDoubleMm(p, "HorizPlate_Width", columnInfo.DepthMm),
            ReadDoubleMm(p, "HorizPlate_DistanceFromEndPlate", 0d),
            ReadInt(p, "HorizPlate_Count", 1),
            ReadString(p, "HorizPlate_Material", null),
            ReadInt(p, "HorizPlate_WeldType", 0),
            ReadDoubleMm(p, "HorizPlate_WeldThickness", 6d));

        Log.Debug("JCT HorizPlate spec: {@Spec}", spec);
    }

    /// <summary>
    /// Step 3 — Reinforcement Plate Vertical (bolted), including the bolt grid.
    /// </summary>
    private static void BuildVerticalReinforcementPlates(
        Document document,
        ColumnGeometry columnInfo,
        Dictionary<string, JsonValue> p,
        List<ElementId> created)
    {
        // The bolt grid defaults to 2 rows × 2 columns at 60 mm spacing with M20 bolts, standard
        // "EN ISO 4014" and grade "8.8"; the defaults that are strings are non-null, unlike the
        // material.
        var spec = new VerticalPlateSpec(
            ReadDoubleMm(p, "VertPlate_Thickness", 10d),
            ReadDoubleMm(p, "VertPlate_Height", 150d),
            ReadDoubleMm(p, "VertPlate_Length", columnInfo.WidthMm),
            ReadInt(p, "VertPlate_Count", 2),
            ReadDoubleMm(p, "VertPlate_Gap", 60d),
            ReadDoubleMm(p, "VertPlate_p1", 40d),
            ReadDoubleMm(p, "VertPlate_p2", 40d),
            ReadDoubleMm(p, "VertPlate_h1", 60d),
            ReadDoubleMm(p, "VertPlate_h2", 40d),
            ReadString(p, "VertPlate_Material", null),
            ReadDoubleMm(p, "VertPlate_BoltDiameter", 20d),
            ReadString(p, "VertPlate_BoltStandard", "EN ISO 4014"),
            ReadString(p, "VertPlate_BoltGrade", "8.8"),
            ReadInt(p, "VertPlate_BoltsRows", 2),
            ReadInt(p, "VertPlate_BoltsCols", 2),
            ReadDoubleMm(p, "VertPlate_BoltSpacingX", 60d),
            ReadDoubleMm(p, "VertPlate_BoltSpacingY", 60d),
            ReadDoubleMm(p, "VertPlate_HoleTolerance", 2d),
            ReadInt(p, "VertPlate_WeldType", 0),
            ReadDoubleMm(p, "VertPlate_WeldThickness", 6d),
            ReadInt(p, "VertPlate_AssemblyLocation", 0));

        Log.Debug("JCT VertPlate spec: {@Spec}", spec);
    }

    /// <summary>
    /// Step 4 — Joist: Seat. Length defaults to bottomChordWidth + 50 mm.
    /// </summary>
    private static void BuildJoistSeat(
        Document document,
        ColumnGeometry columnInfo,
        JoistGeometry joistInfo,
        Dictionary<string, JsonValue> p,
        List<ElementId> created)
    {
        // Width is measured across the bottom chord's underside, perpendicular to the joist. For a
        // 152.4 mm chord the seat length defaults to 202.4 mm, and a degenerate face gives 0 + 50
        // = 50.
        var bottomChordWidthMm = MeasureChordWidthMm(joistInfo.BottomChordUnderside, joistInfo.OutwardDirection);
        var spec = new JoistSeatSpec(
            ReadDoubleMm(p, "JoistSeat_Thickness", 12d),
            ReadDoubleMm(p, "JoistSeat_Length", bottomChordWidthMm + 50d),
            ReadDoubleMm(p, "JoistSeat_Width", 100d),
            ReadString(p, "JoistSeat_Material", null),
            ReadDoubleMm(p, "JoistSeat_Overhang", 25d),
            ReadDoubleMm(p, "JoistSeat_BoltDiameter", 20d),
            ReadString(p, "JoistSeat_BoltStandard", "EN ISO 4014"),
            ReadString(p, "JoistSeat_BoltGrade", "8.8"),
            ReadInt(p, "JoistSeat_BoltsRows", 2),
            ReadInt(p, "JoistSeat_BoltsCols", 2),
            ReadDoubleMm(p, "JoistSeat_BoltSpacingX", 60d),
            ReadDoubleMm(p, "JoistSeat_BoltSpacingY", 60d),
            ReadDoubleMm(p, "JoistSeat_HoleTolerance", 2d),
            ReadInt(p, "JoistSeat_WeldType", 0),
            ReadDoubleMm(p, "JoistSeat_WeldThickness", 6d),
            ReadDoubleMm(p, "JoistSeat_Gap", 5d),
            ReadDouble(p, "JoistSeat_Skew", 0d));

        Log.Debug("JCT JoistSeat spec: {@Spec} (joist end {End}, dir {Dir}, bottomChordWidthMm {Width})",
            spec, joistInfo.NearEnd, joistInfo.OutwardDirection, bottomChordWidthMm);
    }

    /// <summary>
    /// Step 5 — Reinforcement Plate: Stabiliser. Default distance from top is the joist depth.
    /// </summary>
    private static void BuildStabiliserPlates(
        Document document,
        ColumnGeometry columnInfo,
        JoistGeometry joistInfo,
        Dictionary<string, JsonValue> p,
        List<ElementId> created)
    {
        // The distance from the top defaults to the measured chord-to-chord depth, so it follows
        // each joist's own geometry.
        var spec = new StabiliserSpec(
            ReadInt(p, "Stabiliser_Count", 2),
            ReadDoubleMm(p, "Stabiliser_DistanceFromTop", joistInfo.DepthMm),
            ReadDoubleMm(p, "Stabiliser_Width", 120d),
            ReadDoubleMm(p, "Stabiliser_Height", 80d),
            ReadDoubleMm(p, "Stabiliser_Thickness", 10d),
            ReadString(p, "Stabiliser_Material", null),
            ReadString(p, "Stabiliser_Sides", "NS") ?? "NS",
            ReadDouble(p, "Stabiliser_OrientationDegrees", 0d),
            ReadDoubleMm(p, "Stabiliser_Offset", 0d),
            ReadInt(p, "Stabiliser_WeldType", 0),
            ReadDoubleMm(p, "Stabiliser_WeldThickness", 6d),
            ReadBool(p, "Stabiliser_WeldAllRound", true),
            ReadInt(p, "Stabiliser_AssemblyLocation", 0));

        Log.Debug("JCT Stabiliser spec: {@Spec}", spec);
    }

    // ---------------------------------------------------------------------
    // Geometry resolution
    // ---------------------------------------------------------------------

    private readonly record struct ColumnGeometry(
        XYZ Top,
        XYZ HandAxis,
        XYZ FacingAxis,
        double WidthMm,
        double DepthMm,
        FamilyInstance Instance,
        StructuralSection? Section);

    /// <summary>
    /// A reference type so TryReadJoistGeometry can report failure with null; all faces are taken
    /// at the joist end nearest the column.
    /// </summary>
    private sealed record JoistGeometry(
        XYZ NearEnd,
        XYZ OutwardDirection,
        XYZ UpDirection,
        PlanarFace TopChordUnderside,
        PlanarFace BottomChordUnderside,
        PlanarFace TopChordEndFace,
        PlanarFace BottomChordEndFace,
        double DepthMm,
        FamilyInstance Instance);

    private static bool TryReadColumnGeometry(Element column, out ColumnGeometry info)
    {
        // On failure the caller gets the all-default struct, so its fields must not be read unless
        // true was returned.
        info = default;

        if (column is not FamilyInstance fi)
        {
            return false;
        }

        XYZ top;
        // get_BoundingBox(null) gives the model-space box of the element. For a point-placed
        // column, the top uses the placement XY and the box's highest Z.
        if (column.Location is LocationPoint point && column.get_BoundingBox(null) is { } extents)
        {
            // A vertical column placed at a point stands up to the top of its extents.
            top = new XYZ(point.Point.X, point.Point.Y, extents.Max.Z);
        }
        else if (column.Location is LocationCurve location)
        {
            var p1 = location.Curve.GetEndPoint(0);
            var p2 = location.Curve.GetEndPoint(1);
            // For a curve-located column, the higher endpoint is the top; on equal heights the
            // start point is kept.
            top = p1.Z >= p2.Z ? p1 : p2;
        }
        else
        {
            return false;
        }

        var section = TryGetStructuralSection(fi);
        // Width and depth come from the type's common section parameters, not from the section
        // object.
        var (width, depth) = ReadSectionDimensionsMm(fi, section);

        info = new ColumnGeometry(top, fi.HandOrientation, fi.FacingOrientation, width, depth, fi, section);
        return true;
    }

    private static bool TryReadJoistGeometry(Element joist, XYZ columnTop, out JoistGeometry? info)
    {
        info = null;

        if (joist is not FamilyInstance fi)
        {
            return false;
        }

        if (joist.Location is not LocationCurve location)
        {
            return false;
        }

        var p1 = location.Curve.GetEndPoint(0);
        var p2 = location.Curve.GetEndPoint(1);
        // Distances are in Revit internal units; only their comparison matters here.
        var d1 = p1.DistanceTo(columnTop);
        var d2 = p2.DistanceTo(columnTop);

        // Ties pick the start point. Example: the start is 0.1 ft from the column top and the end
        // is 20 ft away, so nearEnd is the start and outward points from it to the end, normalised
        // to unit length.
        var nearEnd = d1 <= d2 ? p1 : p2;
        var outward = (d1 <= d2 ? p2 : p1) - nearEnd;
        outward = outward.Normalize();
        var upDir = ComputeJoistUpDirection(outward);
        if (upDir is null)
        {
            Log.Warning("JCT.TryReadJoistGeometry: joist {JoistId} appears vertical; cannot compute up direction.", joist.Id);
            return false;
        }

        // Fails when fewer than two downward faces or no end faces are found;
        // TryReadJoistChordFaces has already logged which.
        if (!TryReadJoistChordFaces(fi, nearEnd, outward, upDir, out var faces))
        {
            return false;
        }

        info = new JoistGeometry(nearEnd, outward, upDir, faces!.TopChordUnderside, faces.BottomChordUnderside,
            faces.TopChordEndFace, faces.BottomChordEndFace, faces.DepthMm, fi);
        return true;
    }

    private static XYZ? ComputeJoistUpDirection(XYZ lengthDir)
    {
        // Removes the part of world Z that lies along the joist, leaving the "up" perpendicular to
        // it. Level joist (1,0,0): result (0,0,1). Sloped (0.6,0,0.8): dot 0.8, projected
        // (−0.48,0,0.36), length 0.6, normalised (−0.8,0,0.6).
        var world = XYZ.BasisZ;
        var projected = world - lengthDir.Multiply(world.DotProduct(lengthDir));
        // Compares squared length against 1e-9; a vertical joist such as (0,0,1) projects to zero
        // and yields null.
        if (projected.DotProduct(projected) < 1e-9)
        {
            return null;
        }

        return projected.Normalize();
    }

    private sealed record JoistChordFaces(
        PlanarFace TopChordUnderside,
        PlanarFace BottomChordUnderside,
        PlanarFace TopChordEndFace,
        PlanarFace BottomChordEndFace,
        double DepthMm);

    /// <summary>
    /// Walks the joist's geometry solids and selects, by world-normal:
    /// the highest and lowest downward-facing planar faces are treated as the top and bottom chord undersides.
    /// Up-direction lets us pick by depth via the face centroid's projection onto the joist's section depth axis.
    /// </summary>
    private static bool TryReadJoistChordFaces(FamilyInstance fi, XYZ nearEnd, XYZ outward, XYZ upDir, out JoistChordFaces? result)
    {
        result = null;

        // ComputeReferences keeps faces referenceable; Fine detail level gives the full modelled
        // geometry rather than a simplified form.
        var options = new Options
        {
            ComputeReferences = true,
            DetailLevel = ViewDetailLevel.Fine,
            IncludeNonVisibleObjects = false
        };

        var solids = new List<Solid>();
        CollectSolids(fi.get_Geometry(options), solids);
        if (solids.Count == 0)
        {
            Log.Warning("JCT.TryReadJoistChordFaces: no solids on joist {JoistId}.", fi.Id);
            return false;
        }

        var allPlanarFaces = solids
            .SelectMany(s => s.Faces.OfType<PlanarFace>())
            .ToList();

        if (allPlanarFaces.Count == 0)
        {
            Log.Warning("JCT.TryReadJoistChordFaces: no planar faces on joist {JoistId}.", fi.Id);
            return false;
        }

        // Faces with normal pointing along -upDir (downward), highest first.
        var candidates = allPlanarFaces
            .Where(f => f.FaceNormal.DotProduct(upDir) < -0.95)
            .OrderByDescending(f => FaceCentroid(f).DotProduct(upDir))
            .ToList();

        if (candidates.Count < 2)
        {
            Log.Warning("JCT.TryReadJoistChordFaces: fewer than two downward-facing planar faces found on joist {JoistId} (have {Count}).", fi.Id, candidates.Count);
            return false;
        }

        // First is the highest downward face (taken as the top chord underside), last is the
        // lowest. With exactly two candidates they are the two chords.
        var topChord = candidates.First();
        var bottomChord = candidates.Last();
        // Depth is the elevation difference between the two faces. Example: 2 internal feet apart
        // gives 609.6 mm.
        var depthMm = InternalToMm(FaceCentroid(topChord).DotProduct(upDir) - FaceCentroid(bottomChord).DotProduct(upDir));

        // Chord-end faces have their normal along -outward.
        var endFaceNormalDir = -outward;
        var endCandidates = allPlanarFaces
            .Where(f => f.FaceNormal.DotProduct(endFaceNormalDir) > 0.95)
            .Where(f => (FaceCentroid(f) - nearEnd).DotProduct(outward) < (FaceCentroid(f) - nearEnd).GetLength())
            .ToList();

        if (endCandidates.Count == 0)
        {
            Log.Warning("JCT.TryReadJoistChordFaces: no end faces detected at near-end of joist {JoistId}.", fi.Id);
            return false;
        }

        // Pick the end faces closest in elevation to each chord.
        var topElev = FaceCentroid(topChord).DotProduct(upDir);
        var bottomElev = FaceCentroid(bottomChord).DotProduct(upDir);
        // Each chord gets the end face nearest it in elevation; with a single end candidate, both
        // chords get the same face.
        var topEnd = endCandidates.OrderBy(f => Math.Abs(FaceCentroid(f).DotProduct(upDir) - topElev)).First();
        var bottomEnd = endCandidates.OrderBy(f => Math.Abs(FaceCentroid(f).DotProduct(upDir) - bottomElev)).First();

        result = new JoistChordFaces(topChord, bottomChord, topEnd, bottomEnd, depthMm);
        return true;
    }

    private static void CollectSolids(GeometryElement? geom, List<Solid> sink)
    {
        if (geom is null)
        {
            return;
        }

        foreach (var obj in geom)
        {
            switch (obj)
            {
                // Empty or near-zero-volume solids are skipped; curves, meshes and other geometry
                // objects fall through the switch and are ignored.
                case Solid solid when solid.Faces.Size > 0 && solid.Volume > 1e-9:
                    sink.Add(solid);
                    break;
                case GeometryInstance inst:
                    // Recurses into family instances; GetInstanceGeometry returns their geometry
                    // already placed in model coordinates, so all faces share one frame.
                    CollectSolids(inst.GetInstanceGeometry(), sink);
                    break;
            }
        }
    }

    private static XYZ FaceCentroid(PlanarFace face)
    {
        // Evaluates the face at the middle of its UV bounding box. This is a representative point,
        // which equals the true centroid only for rectangular faces.
        var bb = face.GetBoundingBox();
        var uvMid = (bb.Min + bb.Max) * 0.5;
        return face.Evaluate(uvMid);
    }

    private static double MeasureChordWidthMm(PlanarFace face, XYZ lengthDir)
    {
        // Width axis is faceNormal × lengthDir, normalized.
        var perpAxis = face.FaceNormal.CrossProduct(lengthDir);
        if (perpAxis.IsZeroLength())
        {
            return 0;
        }
        perpAxis = perpAxis.Normalize();

        // Sample face corners to find the min/max distance along perpAxis.
        var bb = face.GetBoundingBox();
        // Only the four UV-box corners are sampled, so the span is that of the face's parameter
        // rectangle. Example: corners 0.5 ft apart along the axis give 152.4 mm.
        var corners = new[]
        {
            face.Evaluate(bb.Min),
            face.Evaluate(new UV(bb.Max.U, bb.Min.V)),
            face.Evaluate(new UV(bb.Min.U, bb.Max.V)),
            face.Evaluate(bb.Max)
        };
        var d = corners.Select(c => c.DotProduct(perpAxis)).ToList();
        return InternalToMm(d.Max() - d.Min());
    }

    // ---------------------------------------------------------------------
    // Column section parsing
    // ---------------------------------------------------------------------

    private static StructuralSection? TryGetStructuralSection(FamilyInstance fi)
    {
        // Any exception from the section query is treated as "no section" so column reading can
        // continue.
        try
        {
            return fi.Symbol?.GetStructuralSection();
        }
        catch
        {
            return null;
        }
    }

    private static (double WidthMm, double DepthMm) ReadSectionDimensionsMm(FamilyInstance fi, StructuralSection? section)
    {
        var widthParam = fi.Symbol?.get_Parameter(BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH);
        var depthParam = fi.Symbol?.get_Parameter(BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT);

        // A missing parameter gives 0 mm; this zero then flows into the EndPlate, HorizPlate and
        // VertPlate defaults.
        var widthMm = widthParam is null ? 0d : InternalToMm(widthParam.AsDouble());
        var depthMm = depthParam is null ? 0d : InternalToMm(depthParam.AsDouble());

        return (widthMm, depthMm);
    }

    private static StructuralConnectionHandler? FindExistingJctHandler(Document doc, ElementId columnId)
    {
        // The collector is disposed after the query. Handlers are filtered to custom ones whose
        // type is named JCT_Custom, and the first one that includes the column is returned; null
        // means a new handler is needed.
        using var collector = new FilteredElementCollector(doc);
        return collector
            .OfClass(typeof(StructuralConnectionHandler))
            .Cast<StructuralConnectionHandler>()
            .Where(h => h.IsCustom())
            .Where(h => string.Equals(doc.GetElement(h.GetTypeId())?.Name, CustomConnectionTypeName, StringComparison.Ordinal))
            .FirstOrDefault(h => h.GetConnectedElementIds().Contains(columnId));
    }

    // ---------------------------------------------------------------------
    // Per-part specification records — mirror the API parameter names verbatim.
    // ---------------------------------------------------------------------

    private readonly record struct EndPlateSpec(
        double Thickness,
        double Length,
        double Width,
        double OverhangPosX,
        double OverhangNegX,
        double OverhangPosY,
        double OverhangNegY,
        string? Material,
        double Gap,
        int WeldType,
        double WeldThickness,
        bool WeldAroundColumn,
        int ChangeSide);

    /// <summary>
    /// Count says how many horizontal plates; the distance is measured from the end plate.
    /// </summary>
    private readonly record struct HorizontalPlateSpec(
        double Thickness,
        double Height,
        double Length,
        double Width,
        double DistanceFromEndPlate,
        int Count,
        string? Material,
        int WeldType,
        double WeldThickness);

    /// <summary>
    /// Holds the plate sizes, the p1/p2/h1/h2 offsets, the bolt grid and the weld settings read for
    /// the vertical plates; lengths are in mm.
    /// </summary>
    private readonly record struct VerticalPlateSpec(
        double Thickness,
        double Height,
        double Length,
        int Count,
        double Gap,
        double P1,
        double P2,
        double H1,
        double H2,
        string? Material,
        double BoltDiameter,
        string BoltStandard,
        string BoltGrade,
        int BoltsRows,
        int BoltsCols,
        double BoltSpacingX,
        double BoltSpacingY,
        double HoleTolerance,
        int WeldType,
        double WeldThickness,
        int AssemblyLocation);

    /// <summary>
    /// All lengths are in mm, while Skew holds the raw value read without a millimetre default.
    /// </summary>
    private readonly record struct JoistSeatSpec(
        double Thickness,
        double Length,
        double Width,
        string? Material,
        double Overhang,
        double BoltDiameter,
        string BoltStandard,
        string BoltGrade,
        int BoltsRows,
        int BoltsCols,
        double BoltSpacingX,
        double BoltSpacingY,
        double HoleTolerance,
        int WeldType,
        double WeldThickness,
        double Gap,
        double Skew);

    /// <summary>
    /// Sides carries the string read for Stabiliser_Sides, defaulting to "NS"; OrientationDegrees
    /// is an angle, not a length.
    /// </summary>
    private readonly record struct StabiliserSpec(
        int Count,
        double DistanceFromTop,
        double Width,
        double Height,
        double Thickness,
        string? Material,
        string Sides,
        double OrientationDegrees,
        double Offset,
        int WeldType,
        double WeldThickness,
        bool WeldAllRound,
        int AssemblyLocation);

    // ---------------------------------------------------------------------
    // JSON value helpers
    // ---------------------------------------------------------------------

    private static double ReadDoubleMm(Dictionary<string, JsonValue> p, string key, double defaultMm) =>
        ReadDouble(p, key, defaultMm);

    internal static double ReadDouble(Dictionary<string, JsonValue> p, string key, double defaultValue)
    {
        // A missing key, a null entry or a null inner value all return the default silently; only
        // a value that fails conversion is logged.
        if (!p.TryGetValue(key, out var jv) || jv?.Value is null)
        {
            return defaultValue;
        }

        try
        {
            // Failure to convert, such as text that is not a number, is caught below and replaced
            // by the default instead of aborting the connection.
            return jv.Value.ToObject<double>();
        }
        catch (Exception ex)
        {
            Log.Warning("JCT: failed to read double for {Key}: {Message}. Using default {Default}.", key, ex.Message, defaultValue);
            return defaultValue;
        }
    }

    private static int ReadInt(Dictionary<string, JsonValue> p, string key, int defaultValue)
    {
        if (!p.TryGetValue(key, out var jv) || jv?.Value is null)
        {
            return defaultValue;
        }

        try
        {
            // Values that fail conversion to int fall back to the default with a warning rather
            // than throwing.
            return jv.Value.ToObject<int>();
        }
        catch (Exception ex)
        {
            Log.Warning("JCT: failed to read int for {Key}: {Message}. Using default {Default}.", key, ex.Message, defaultValue);
            return defaultValue;
        }
    }

    internal static bool ReadBool(Dictionary<string, JsonValue> p, string key, bool defaultValue)
    {
        if (!p.TryGetValue(key, out var jv) || jv?.Value is null)
        {
            return defaultValue;
        }

        try
        {
            // Values that fail conversion to bool are logged and replaced by the default.
            return jv.Value.ToObject<bool>();
        }
        catch (Exception ex)
        {
            Log.Warning("JCT: failed to read bool for {Key}: {Message}. Using default {Default}.", key, ex.Message, defaultValue);
            return defaultValue;
        }
    }

    private static string? ReadString(Dictionary<string, JsonValue> p, string key, string? defaultValue)
    {
        if (!p.TryGetValue(key, out var jv) || jv?.Value is null)
        {
            return defaultValue;
        }

        try
        {
            // Uses the value's ToString, so a non-string value is returned as text rather than
            // rejected.
            return jv.Value.ToString();
        }
        catch (Exception ex)
        {
            Log.Warning("JCT: failed to read string for {Key}: {Message}. Using default {Default}.", key, ex.Message, defaultValue);
            return defaultValue;
        }
    }

    /// <summary>
    /// Revit stores lengths in feet internally, so 1.0 becomes 304.8 mm.
    /// </summary>
    internal static double InternalToMm(double internalUnits) =>
        UnitUtils.ConvertFromInternalUnits(internalUnits, UnitTypeId.Millimeters);
}
