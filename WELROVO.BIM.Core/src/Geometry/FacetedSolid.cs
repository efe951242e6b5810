using System;
using System.Collections.Generic;
using System.Linq;

namespace WELROVO.BIM.Core.Geometry;

/// <summary>Closed-vertex-indexed polygon: outer loop + holes. Vertex indices refer to the solid's vertex pool.</summary>
public sealed record FacetedFace(IReadOnlyList<int> Outer, IReadOnlyList<IReadOnlyList<int>> Holes);

/// <summary>
/// A collision-model B-rep: one global vertex pool shared by all faces, plus polygon faces with optional
/// holes. No IFC, no WPF, no camera — pure geometry.
/// </summary>
public sealed class FacetedSolid
{
  public FacetedSolid(IReadOnlyList<Vec3> vertices, IReadOnlyList<FacetedFace> faces)
  {
    Vertices = vertices;
    Faces = faces;
  }

  public IReadOnlyList<Vec3> Vertices { get; }
  public IReadOnlyList<FacetedFace> Faces { get; }
}

/// <summary>
/// Batches multiple parts into one solid: each <see cref="AddPart"/> appends its vertices to a growing
/// pool, offsetting the part's local indices so they point at the right global vertices, so a whole
/// collision model or an assembly is a single IfcFacetedBrep.
/// </summary>
public sealed class FacetedSolidBuilder
{
  private readonly List<Vec3> _vertices = new();
  private readonly List<FacetedFace> _faces = new();

  public void AddPart(IReadOnlyList<Vec3> vertices, IEnumerable<FacetedFace> faces)
  {
    if (vertices == null) throw new ArgumentNullException(nameof(vertices));
    if (faces == null) throw new ArgumentNullException(nameof(faces));

    // Pool size before appending; adding it maps part-local index 0 to this part's first global
    // vertex. Example: with 8 vertices already pooled, local index 3 becomes 11.
    int offset = _vertices.Count;
    _vertices.AddRange(vertices);
    foreach (FacetedFace face in faces)
    {
      // Indices are not range-checked, so a face index beyond the part's own vertices silently
      // points into another part.
      int[] outer = face.Outer.Select(i => i + offset).ToArray();
      IReadOnlyList<int>[] holes = face.Holes.Select(h => h.Select(i => i + offset).ToArray()).ToArray();
      _faces.Add(new FacetedFace(outer, holes));
    }
  }

  /// <summary>
  /// Copies the pools, so later AddPart calls do not alter a solid already built.
  /// </summary>
  public FacetedSolid Build() => new(_vertices.ToArray(), _faces.ToArray());
}
