/*
 * Describes one steel frame part as a CSV row. Each part has an identity, a profile, a material,
 * start and end coordinates, placement settings and per-axis deviations. SteelFrameModelMap binds
 * each of these properties to its snake_case column header.
 */
using CsvHelper.Configuration;

namespace WELROVO.BIM.Core.Schema
{
  public class SteelFrameModel
  {
    public string PartGuid { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Profile { get; set; } = string.Empty;
    public string ProfileType { get; set; } = string.Empty;
    public string Material { get; set; } = string.Empty;
    public string MaterialType { get; set; } = string.Empty;

    public double StartX { get; set; }
    public double StartY { get; set; }
    public double StartZ { get; set; }
    public double EndX { get; set; }
    public double EndY { get; set; }
    public double EndZ { get; set; }

    /// <summary>
    /// AtDepth, OnPlane and Rotation stay raw strings, and each has a numeric offset beside it.
    /// </summary>
    public string AtDepth { get; set; } = string.Empty;
    public double AtDepthOffset { get; set; }
    public string OnPlane { get; set; } = string.Empty;
    public double OnPlaneOffset { get; set; }

    public double ProjectRotation { get; set; }

    public string Rotation { get; set; } = string.Empty;
    public double RotationOffset { get; set; }

    /// <summary>
    /// directional deviation
    /// </summary>
    public double StartDx { get; set; }
    /// <summary>
    /// The summary above covers only StartDx; these five properties are its end, y and z
    /// counterparts.
    /// </summary>
    public double EndDx { get; set; }
    public double StartDy { get; set; }
    public double EndDy { get; set; }
    public double StartDz { get; set; }
    public double EndDz { get; set; }

    /// <summary>
    /// SteelFrameModelMap does not map this property, so rows read through that map keep this
    /// default.
    /// </summary>
    public string SchemaVersion { get; set; } = "1.0.0";

    /// <summary>
    /// The text leaves out the placement, rotation and deviation fields.
    /// </summary>
    public override string ToString()
    {
      return $"Part '{Name}' [{PartGuid}] - Material: {Material}, Profile: {Profile}, " +
             $"Start: ({StartX}, {StartY}, {StartZ}), End: ({EndX}, {EndY}, {EndZ}), " +
             $"SchemaVersion: {SchemaVersion}";
    }
  }

  /// <summary>
  /// Matching is by header name, so the column order in the file does not matter.
  /// </summary>
  public sealed class SteelFrameModelMap : ClassMap<SteelFrameModel>
  {
    public SteelFrameModelMap()
    {
      Map(m => m.PartGuid).Name("part_guid");
      Map(m => m.Name).Name("name");

      Map(m => m.Profile).Name("profile");
      Map(m => m.ProfileType).Name("profile_type");

      Map(m => m.Material).Name("material");
      Map(m => m.MaterialType).Name("material_type");

      Map(m => m.StartX).Name("start_x");
      Map(m => m.StartY).Name("start_y");
      Map(m => m.StartZ).Name("start_z");

      Map(m => m.EndX).Name("end_x");
      Map(m => m.EndY).Name("end_y");
      Map(m => m.EndZ).Name("end_z");

      Map(m => m.AtDepth).Name("at_depth");
      // Offset columns carry the _os suffix, so at_depth_os pairs with the string column at_depth.
      Map(m => m.AtDepthOffset).Name("at_depth_os");
      Map(m => m.OnPlane).Name("on_plane");
      Map(m => m.OnPlaneOffset).Name("on_plane_os");

      // The proj_rot column feeds ProjectRotation, a number separate from the rotation string and
      // its rotation_os offset.
      Map(m => m.ProjectRotation).Name("proj_rot");
      Map(m => m.Rotation).Name("rotation");
      Map(m => m.RotationOffset).Name("rotation_os");

      // Deviation columns alternate start and end per axis: start_dx, end_dx, then the y pair,
      // then the z pair.
      Map(m => m.StartDx).Name("start_dx");
      Map(m => m.EndDx).Name("end_dx");
      Map(m => m.StartDy).Name("start_dy");
      Map(m => m.EndDy).Name("end_dy");
      Map(m => m.StartDz).Name("start_dz");
      Map(m => m.EndDz).Name("end_dz");
    }
  }
}
