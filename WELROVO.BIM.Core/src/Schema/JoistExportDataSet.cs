/*
 * Declares the Newtonsoft-bound records of a joist export. A header holds the schema version,
 * source, units and coordinate-system strings, followed by a list of shared geometry types and a
 * list of joist instances. Each geometry type carries a faceted boundary representation, and each
 * instance names its type by type_id and places it with an origin and three axis vectors. Defaults
 * let a freshly built record serialize complete, with empty strings and lists instead of null and
 * an identity placement.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WELROVO.BIM.Core.Schema
{
    // Top level of the schema 2.0.0 joist export.
    public sealed class JoistExportDataSet
    {
        [JsonProperty("schema_version")]
        public string SchemaVersion { get; set; } = "2.0.0";

        [JsonProperty("source")]
        public string Source { get; set; } = string.Empty;

        [JsonProperty("units")]
        public string Units { get; set; } = "mm";

        [JsonProperty("coordinate_system")]
        public string CoordinateSystem { get; set; } = "ifc_global";

        [JsonProperty("geometry_types")]
        public List<JoistGeometryTypeDto> GeometryTypes { get; set; } = new List<JoistGeometryTypeDto>();

        [JsonProperty("joists")]
        public List<JoistInstanceDto> Joists { get; set; } = new List<JoistInstanceDto>();
    }

    public sealed class JoistGeometryTypeDto
    {
        [JsonProperty("type_id")]
        public string TypeId { get; set; } = string.Empty;

        [JsonProperty("signature")]
        public string Signature { get; set; } = string.Empty;

        [JsonProperty("brep")]
        public BrepFacetedDto Brep { get; set; } = new BrepFacetedDto();
    }

    public sealed class BrepFacetedDto
    {
        [JsonProperty("vertices")]
        public List<Vec3Dto> Vertices { get; set; } = new List<Vec3Dto>();

        [JsonProperty("faces")]
        public List<BrepFaceDto> Faces { get; set; } = new List<BrepFaceDto>();
    }

    /// <summary>
    /// Outer holds one loop of ints and Holes holds zero or more further loops, and ToBrep copies
    /// each one from the solid's face loops.
    /// </summary>
    public sealed class BrepFaceDto
    {
        [JsonProperty("outer")]
        public List<int> Outer { get; set; } = new List<int>();

        [JsonProperty("holes")]
        public List<List<int>> Holes { get; set; } = new List<List<int>>();
    }

    public sealed class JoistInstanceDto
    {
        [JsonProperty("ifc_guid")]
        public string IfcGuid { get; set; } = string.Empty;

        [JsonProperty("family_name")]
        public string FamilyName { get; set; } = string.Empty;

        [JsonProperty("type_name")]
        public string TypeName { get; set; } = string.Empty;

        /// <summary>
        /// Links the instance to the JoistGeometryTypeDto with the same TypeId, so many instances
        /// can share one brep. BuildDataSet takes both ids from the same typing result.
        /// </summary>
        [JsonProperty("type_id")]
        public string TypeId { get; set; } = string.Empty;

        [JsonProperty("placement")]
        public PlacementDto Placement { get; set; } = new PlacementDto();
    }

    /// <summary>
    /// The defaults are unit X, Y and Z axes with the origin at zero, which is an identity
    /// placement.
    /// </summary>
    public sealed class PlacementDto
    {
        [JsonProperty("origin")]
        public Vec3Dto Origin { get; set; } = new Vec3Dto();

        [JsonProperty("x_axis")]
        public Vec3Dto XAxis { get; set; } = new Vec3Dto { X = 1 };

        [JsonProperty("y_axis")]
        public Vec3Dto YAxis { get; set; } = new Vec3Dto { Y = 1 };

        [JsonProperty("z_axis")]
        public Vec3Dto ZAxis { get; set; } = new Vec3Dto { Z = 1 };
    }

    public sealed class Vec3Dto
    {
        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }

        [JsonProperty("z")]
        public double Z { get; set; }
    }
}
