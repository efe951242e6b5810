namespace WELROVO.BIM.Core.Geometry;

/// <summary>Input to the type/instance-split joist build: one entry per collision model.</summary>
public sealed record JoistInstanceInput(string IfcGuid, string FamilyName, string TypeName, FacetedSolid Solid);

/// <summary>A shared joist type (RepresentationMap body): one canonical B-rep per distinct signature.</summary>
public sealed record JoistGeometryType(string TypeId, string Signature, FacetedSolid CanonicalSolid);
