using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace WELROVO.BIM.Core.Geometry;

/// <summary>Oriented bounding box of one solid.</summary>
/// <param name="Center">Centroid of the vertex set.</param>
/// <param name="AxisU">Unit principal axis 1; <paramref name="ExtentU"/> = full extent in m.</param>
/// <param name="AxisV">Unit principal axis 2; <paramref name="ExtentV"/> = full extent in m.</param>
/// <param name="AxisW">Unit principal axis 3; <paramref name="ExtentW"/> = full extent in m.</param>
public sealed record OrientedBox(
    Vec3 Center,
    Vec3 AxisU, Vec3 AxisV, Vec3 AxisW,
    double ExtentU, double ExtentV, double ExtentW);

/// <summary>Join table link: Joist instance → geometry type + placement.</summary>
/// <param name="IfcGuid">Id of the Joist instance.</param>
/// <param name="FamilyName">Revit family ("Joist").</param>
/// <param name="TypeName">Revit type name.</param>
/// <param name="TypeId">Geometry type of the cluster (see <see cref="JoistGeometryType.TypeId"/>).</param>
/// <param name="Placement">Placement that maps the canonical type geometry onto the instance.</param>
public sealed record TypedJoist(
    string IfcGuid, string FamilyName, string TypeName,
    string TypeId, Placement Placement);

/// <summary>
/// Placement in metre space: the affine map that turns the type's canonical geometry
/// back into the instance geometry.
/// Representation: origin + orthonormal right-handed basis (columns in world coordinates;
/// X = U, Y = V, Z = W of the typing PCA).
/// </summary>
/// <param name="Origin">World position of the placement origin (= box center).</param>
/// <param name="XAxis">Unit vector, world direction of the type's U axis.</param>
/// <param name="YAxis">Unit vector, world direction of the type's V axis.</param>
/// <param name="ZAxis">Unit vector, world direction of the type's W axis (right-handed).</param>
public sealed record Placement(Vec3 Origin, Vec3 XAxis, Vec3 YAxis, Vec3 ZAxis)
{
    /// <summary>Identity placement (canonical geometry = instance geometry).</summary>
    public static Placement Identity => new(Vec3.Zero, Vec3.BasisX, Vec3.BasisY, Vec3.BasisZ);
}

/// <summary>Result of the clustering: shared types + join-table instances.</summary>
/// <param name="Types">Geometry type per occurring signature.</param>
/// <param name="Instances">One entry per Joist (order = input).</param>
public sealed record TypingResult(
    IReadOnlyList<JoistGeometryType> Types,
    IReadOnlyList<TypedJoist> Instances);

public static class JoistGeometryTyper
{
    /// <summary>
    /// Clusters Joist instances into shared geometry types and delivers the
    /// join table. Identical geometry = same type.
    /// </summary>
    /// <remarks>
    /// Signature = family + rounded canonical solid (PCA-canonicalized coordinates,
    /// 'F' format, invariant culture) + face topology. Placement: box center = origin,
    /// axes X/Y/Z = PCA axes U/V and their cross product.
    /// </remarks>
    public static TypingResult Cluster(IReadOnlyList<JoistInstanceInput> joists, int decimals = 1)
    {
        // A null list throws; an empty list yields empty types and instances.
        if (joists is null) throw new ArgumentNullException(nameof(joists));

        var types = new List<JoistGeometryType>();
        var signatureToTypeId = new Dictionary<string, string>();
        var instances = new List<TypedJoist>();

        foreach (var joist in joists)
        {
            // PCA canonicalization: equal geometries in different world positions
            // land on the same coordinate base.
            var (canonical, placement) = Canonicalize(joist.Solid);

            var signature = Signature(joist.FamilyName, canonical, decimals);
            // Two joists share a type only if family name, every rounded canonical coordinate,
            // vertex order and face indices all match; the same shape with vertices listed in
            // another order gets a new type.
            if (!signatureToTypeId.TryGetValue(signature, out var typeId))
            {
                // Ids are sequential in first-seen order, so the first new signature gets "t0",
                // the second "t1"; ids depend on input order and are stable only for the same
                // input sequence.
                typeId = "t" + types.Count.ToString(CultureInfo.InvariantCulture);
                signatureToTypeId[signature] = typeId;
                types.Add(new JoistGeometryType(typeId, signature, canonical));
            }

            instances.Add(new TypedJoist(joist.IfcGuid, joist.FamilyName, joist.TypeName, typeId, placement));
        }

        return new TypingResult(types, instances);
    }

    // PCA canonicalization: the solid is expressed in its box frame; the placement
    // reconstructs the instance solid from the canonical solid:
    // solid_instance = placement ∘ canonical_type.
    private static (FacetedSolid canonical, Placement placement) Canonicalize(FacetedSolid solid)
    {
        // The box axes are assumed orthonormal; u, v and w below are used as a rotation without
        // re-orthogonalizing u and v.
        var box = JoistGeometryMath.ComputePcaOrientedBox(solid.Vertices);

        // Stable axis signs: shape-driving sign rule (random eigenvector signs would otherwise
        // produce different types for the same geometry).
        var u = SignFix(solid.Vertices, box.Center, box.AxisU);
        // Only U and V are sign-fixed; W is taken from their cross product so the basis stays
        // right-handed instead of being mirrored.
        var v = SignFix(solid.Vertices, box.Center, box.AxisV);

        // Third axis = cross (right-handed)
        var w = u.Cross(v).Normalize();

        // Canonical coordinates: p_box = Q^T (p - center) with columns U,V,w
        var canonicalVertices = solid.Vertices
            .Select(p =>
            {
                // Projecting onto the axes without scaling keeps canonical coordinates in metres,
                // so rounding tolerance is absolute: with decimals = 1, 2.04 and 1.96 both become
                // "2.0".
                var d = p - box.Center;
                return new Vec3(d.Dot(u), d.Dot(v), d.Dot(w));
            })
            .ToList();

        // Canonical solid = same faces, geometry replaced by the canonical vertex points.
        var canonical = new FacetedSolid(canonicalVertices, solid.Faces);

        // Placement = box transform: origin = box center in world coordinates,
        // axes = canonical box axes U/V/w in world coordinates — column vectors, right-handed.
        var placement = new Placement(box.Center, u, v, w);
        return (canonical, placement);
    }

    // Third central moment sign decides the axis direction (only when the shape dominates);
    // for symmetric ~0-shape axes, sign from the extreme vertex so that the signature is deterministic.
    private static Vec3 SignFix(IReadOnlyList<Vec3> verts, Vec3 center, Vec3 axis)
    {
        double thirdMoment = 0;
        double maxAbsProj = 0;
        double extremeSign = 0;
        foreach (var p in verts)
        {
            // Vertices are weighted equally, so a densely meshed end can flip the sign of a
            // symmetric-looking axis.
            var proj = (p - center).Dot(axis);
            thirdMoment += proj * proj * proj;
            if (Math.Abs(proj) > maxAbsProj) { maxAbsProj = Math.Abs(proj); extremeSign = proj; }
        }
        // Below 1e-6 the third moment counts as zero and the farthest vertex decides; on a tie in
        // distance the first vertex reaching it wins, because the comparison is strict.
        var sign = Math.Abs(thirdMoment) > 1e-6 ? Math.Sign(thirdMoment) : Math.Sign(extremeSign);
        // Sign 0 happens only when every projection is exactly zero, such as a single vertex at
        // the center; the axis is then kept as is.
        if (sign == 0) sign = 1;
        return sign < 0 ? -1.0 * axis : axis;
    }

    // Stable string of the canonical solid: family + rounded vertex list +
    // face topology, 'F<decimals>' = invariant dot decimal; SHA-256 hex.
    private static string Signature(string familyName, FacetedSolid canonical, int decimals)
    {
        var sb = new StringBuilder();
        sb.Append(familyName).Append('|');

        var fmt = "F" + decimals.ToString(CultureInfo.InvariantCulture);

        string Fmt(double value)
        {
            var rounded = Math.Round(value, decimals);
            // Rounding can give -0.0, which would format as "-0.0" and split one shape into two
            // signatures.
            if (rounded == 0) rounded = 0; // -0.0 can occur due to rounding/sign, normalize
            return rounded.ToString(fmt, CultureInfo.InvariantCulture);
        }

        foreach (var p in canonical.Vertices)
        {
            sb.Append(Fmt(p.X)).Append(',');
            sb.Append(Fmt(p.Y)).Append(',');
            sb.Append(Fmt(p.Z)).Append(';');
        }
        sb.Append('|');
        foreach (var face in canonical.Faces)
        {
            // Face indices go straight into the signature, so face and vertex order count as part
            // of the geometry.
            sb.Append(string.Join(",", face.Outer)).Append('/');
            foreach (var hole in face.Holes)
            {
                sb.Append(string.Join(",", hole)).Append('#');
            }
            sb.Append(';');
        }

        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
        // Yields "sha256:" followed by 64 lowercase hex characters, the same across cultures and
        // runs.
        return "sha256:" + BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
    }
}
