using WELROVO.BIM.Core.Geometry;

namespace WELROVO.BIM.Revit.Geometry;

/// <summary>Column axis: a point and a direction, both carrying plan + elevation.</summary>
public sealed class TubeCutInput
{
    /// <summary>
    /// Together with ColumnAxisDirection this defines the line every plan corner is projected
    /// along; its X and Y are used directly as the section centre in plan.
    /// </summary>
    public Vec3 ColumnAxisPoint { get; set; }

    /// <summary>Should be near-vertical (+Z up); panel Z is up.</summary>
    public Vec3 ColumnAxisDirection { get; set; }

    /// <summary>Angle of the column cross-section about the column axis, in radians, measured in plan from +X.</summary>
    public double ProfileRotation { get; set; }

    /// <summary>Width of the rectangular profile in plan (perpendicular to Height).</summary>
    public double SectionWidth { get; set; }

    /// <summary>Height of the rectangular profile in plan.</summary>
    public double SectionHeight { get; set; }

    /// <summary>Outer corner radius in plan. Zero for square tube.</summary>
    public double OuterCornerRadius { get; set; }

    /// <summary>A point on the axis of the connected (cut) member -- in Revit this is the cut beam's location-line start point.</summary>
    public Vec3 BeamStartPoint { get; set; }

    /// <summary>Direction of the cut beam's location line (typically nominal, not changed by our cut).</summary>
    public Vec3 BeamDirection { get; set; }

    /// <summary>The printed angled-cut plane: a point on it and its normal. All four weld corners lie on this plane.</summary>
    public Vec3 CutPlanePoint { get; set; }
    /// <summary>
    /// Must not be near-perpendicular to ColumnAxisDirection; ValidateGeometry rejects a cut plane
    /// within five degrees of parallel to the axis.
    /// </summary>
    public Vec3 CutPlaneNormal { get; set; }
}
