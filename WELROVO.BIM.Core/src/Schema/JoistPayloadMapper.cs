/*
 * Converts the geometry layer's typing result into a JoistExportDataSet. BuildDataSet maps each
 * type's canonical solid to a faceted brep and each typed instance to a JoistInstanceDto, keeping
 * input order in both lists. Every list is copied into a new List, so the export does not share
 * collections with the solid.
 */
using WELROVO.BIM.Core.Geometry;
using System.Linq;

namespace WELROVO.BIM.Core.Schema
{
    public static class JoistPayloadMapper
    {
        // Builds one joist instance entry.
        public static JoistInstanceDto ToInstance(string ifcGuid, string familyName, string typeName, string typeId, Placement placement) =>
            new JoistInstanceDto
            {
                IfcGuid = ifcGuid,
                FamilyName = familyName,
                TypeName = typeName,
                TypeId = typeId,
                Placement = ToDto(placement),
            };

        // Maps the geometry typing result onto the JSON export records.
        public static JoistExportDataSet BuildDataSet(string source, TypingResult typing) =>
            new JoistExportDataSet
            {
                Source = source,
                GeometryTypes = typing.Types.Select(t => new JoistGeometryTypeDto
                {
                    TypeId = t.TypeId,
                    Signature = t.Signature,
                    Brep = ToBrep(t.CanonicalSolid),
                }).ToList(),
                Joists = typing.Instances.Select(i => ToInstance(i.IfcGuid, i.FamilyName, i.TypeName, i.TypeId, i.Placement)).ToList(),
            };

        /// <summary>
        /// Vertices keep their order, so any face loop that indexes into the vertex list stays
        /// valid against the copy.
        /// </summary>
        public static BrepFacetedDto ToBrep(FacetedSolid solid) =>
            new BrepFacetedDto
            {
                Vertices = solid.Vertices.Select(ToDto).ToList(),
                Faces = solid.Faces.Select(f => new BrepFaceDto
                {
                    Outer = f.Outer.ToList(),
                    Holes = f.Holes.Select(h => h.ToList()).ToList(),
                }).ToList(),
            };

        private static PlacementDto ToDto(Placement p) =>
            new PlacementDto
            {
                Origin = ToDto(p.Origin),
                XAxis = ToDto(p.XAxis),
                YAxis = ToDto(p.YAxis),
                ZAxis = ToDto(p.ZAxis),
            };

        /// <summary>
        /// Components are copied as they are, with no unit conversion or normalization here.
        /// </summary>
        private static Vec3Dto ToDto(Vec3 v) =>
            new Vec3Dto { X = v.X, Y = v.Y, Z = v.Z };
    }
}
