// Stand-in for the Revit API (Autodesk.Revit.DB elements and parameters), written for this project from the
// add-in's calls; not Autodesk's code.
using System.Globalization;

namespace Autodesk.Revit.DB;

/// <summary>Categories the add-in names. The numbers are this stand-in's own.</summary>
public enum BuiltInCategory
{
    INVALID = -1,
    OST_StructuralFraming = -2000101,
    OST_StructuralColumns = -2000102,
    OST_StructuralFoundation = -2000103,
    OST_StructConnections = -2000104,
    OST_StructConnectionPlates = -2000105,
    OST_StructConnectionWelds = -2000106,
    OST_Levels = -2000107,
    OST_Grids = -2000108,
    OST_Materials = -2000109,
    OST_Views = -2000110,
    OST_SharedParameters = -2000111,
}

/// <summary>Built-in parameters the add-in names. The numbers are this stand-in's own.</summary>
public enum BuiltInParameter
{
    INVALID = -1,
    IFC_GUID = -1000101,
    OMNICLASS_CODE = -1000102,
    STRUCTURAL_SECTION_COMMON_WIDTH = -1000103,
    STRUCTURAL_SECTION_COMMON_HEIGHT = -1000104,
    STEEL_WELD_TYPE = -1000105,
}

public sealed class ElementId : IEquatable<ElementId>
{
    public static ElementId InvalidElementId { get; } = new(-1L);

    public ElementId(long id) => Value = id;

    public ElementId(BuiltInCategory category) => Value = (long)category;

    public ElementId(BuiltInParameter parameter) => Value = (long)parameter;

    public long Value { get; }

    public bool Equals(ElementId? other) => other is not null && other.Value == Value;

    public override bool Equals(object? obj) => Equals(obj as ElementId);

    public override int GetHashCode() => Value.GetHashCode();

    public static bool operator ==(ElementId? left, ElementId? right) => left?.Equals(right) ?? right is null;

    public static bool operator !=(ElementId? left, ElementId? right) => !(left == right);

    public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
}

public sealed class Category
{
    internal Category(BuiltInCategory builtInCategory) => BuiltInCategory = builtInCategory;

    public BuiltInCategory BuiltInCategory { get; }

    public static Category GetCategory(Document document, BuiltInCategory categoryId) => document.GetCategory(categoryId);
}

internal enum StorageType
{
    String,
    Integer,
    Double,
}

/// <summary>One value on an element. Setting it needs an open transaction and is undone on roll back.</summary>
public sealed class Parameter
{
    private readonly Element _element;
    private object? _value;

    internal Parameter(Element element, StorageType storageType, object? value)
    {
        _element = element;
        StorageType = storageType;
        _value = value;
    }

    internal StorageType StorageType { get; }

    internal static StorageType StorageOf(object value) => value switch
    {
        string => StorageType.String,
        int => StorageType.Integer,
        double => StorageType.Double,
        _ => throw new ArgumentException($"A parameter cannot hold a {value.GetType().Name}.", nameof(value)),
    };

    public string? AsString() => _value as string;

    public int AsInteger() => _value is int value ? value : 0;

    public double AsDouble() => _value is double value ? value : 0;

    public bool Set(string? value) => Assign(StorageType.String, value);

    public bool Set(int value) => Assign(StorageType.Integer, value);

    public bool Set(double value) => Assign(StorageType.Double, value);

    private bool Assign(StorageType storageType, object? value)
    {
        if (storageType != StorageType)
            throw new InvalidOperationException($"The parameter stores {StorageType}, not {storageType}.");

        var previous = _value;
        _element.Document.RecordChange(() => _value = previous);
        _value = value;
        return true;
    }
}

public class Element
{
    private readonly Dictionary<object, Parameter> _parameters = new();
    private string _name;

    internal Element(Document document, BuiltInCategory category, string name)
    {
        Document = document;
        CategoryId = category;
        _name = name;
    }

    public Document Document { get; }

    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;

    public string UniqueId => $"{Document.EpisodeId}-{Id.Value:x8}";

    public virtual string Name
    {
        get => _name;
        set
        {
            var previous = _name;
            Document.RecordChange(() => _name = previous);
            _name = value;
        }
    }

    public Location? Location { get; internal set; }

    internal BuiltInCategory CategoryId { get; }

    internal ElementId? TypeId { get; set; }

    internal List<GeometryObject> Geometry { get; } = new();

    /// <summary>
    /// Only parameters put on the element through AddParameter are found here, and any other
    /// built-in parameter gives null, whereas a Revit element carries the built-in parameters that
    /// belong to its category.
    /// </summary>
    public Parameter? get_Parameter(BuiltInParameter parameterId) => _parameters.GetValueOrDefault(parameterId);

    /// <summary>A shared parameter: one the element holds, or one bound to its category in the document.</summary>
    public Parameter? get_Parameter(Guid guid)
    {
        if (_parameters.TryGetValue(guid, out var parameter))
            return parameter;

        if (this is ElementType || Document.ParameterBindings.FindInstanceBinding(guid, CategoryId) is not { } definition)
            return null;

        parameter = new Parameter(this, definition.StorageType, definition.StorageType == StorageType.String ? string.Empty : null);
        _parameters[guid] = parameter;
        return parameter;
    }

    public Parameter? GetParameter(ForgeTypeId parameterTypeId) =>
        ParameterUtils.TryGetBuiltInParameter(parameterTypeId, out var builtIn) ? get_Parameter(builtIn) : null;

    public ElementId GetTypeId() => TypeId ?? ElementId.InvalidElementId;

    /// <summary>
    /// The options are ignored, so the same stored geometry comes back at every detail level and
    /// without references, while Revit picks the geometry it returns by the options' settings.
    /// </summary>
    public GeometryElement? get_Geometry(Options options) => Geometry.Count == 0 ? null : new GeometryElement(Geometry);

    /// <summary>The box around the element's solids in model coordinates (the view is not looked at); null without geometry.</summary>
    public BoundingBoxXYZ? get_BoundingBox(View? view)
    {
        var corners = Corners(Geometry).ToList();
        return corners.Count == 0
            ? null
            : new BoundingBoxXYZ(new XYZ(corners.Min(c => c.X), corners.Min(c => c.Y), corners.Min(c => c.Z)),
                new XYZ(corners.Max(c => c.X), corners.Max(c => c.Y), corners.Max(c => c.Z)));
    }

    private static IEnumerable<XYZ> Corners(IEnumerable<GeometryObject> geometry) => geometry.SelectMany(item => item switch
    {
        Solid solid => solid.Faces.Cast<PlanarFace>().SelectMany(face => face.Corners),
        GeometryInstance instance => Corners(instance.GetInstanceGeometry()),
        _ => Enumerable.Empty<XYZ>(),
    });

    /// <summary>Stand-in builder: adds or replaces a built-in parameter holding a string, int or double.</summary>
    public Parameter AddParameter(BuiltInParameter parameterId, object value) =>
        _parameters[parameterId] = new Parameter(this, Parameter.StorageOf(value), value);

    /// <summary>Stand-in builder: adds or replaces a shared parameter holding a string, int or double.</summary>
    public Parameter AddParameter(Guid guid, object value) =>
        _parameters[guid] = new Parameter(this, Parameter.StorageOf(value), value);
}

public class ElementType : Element
{
    internal ElementType(Document document, BuiltInCategory category, string name) : base(document, category, name)
    {
    }
}

public class Location
{
}

public class LocationCurve : Location
{
    internal LocationCurve(Curve curve) => Curve = curve;

    public Curve Curve { get; }
}

/// <summary>Where an element placed at a point stands, such as a vertical column at its base.</summary>
public class LocationPoint : Location
{
    internal LocationPoint(XYZ point) => Point = point;

    public XYZ Point { get; }
}

public class BoundingBoxXYZ
{
    internal BoundingBoxXYZ(XYZ min, XYZ max)
    {
        Min = min;
        Max = max;
    }

    public XYZ Min { get; }

    public XYZ Max { get; }
}

public class Level : Element
{
    internal Level(Document document, string name, double elevation) : base(document, BuiltInCategory.OST_Levels, name) =>
        Elevation = elevation;

    public double Elevation { get; }
}

public class Material : Element
{
    internal Material(Document document, string name) : base(document, BuiltInCategory.OST_Materials, name)
    {
    }

    public static bool IsNameUnique(Document document, string name) =>
        !document.Elements.OfType<Material>().Any(material => material.Name == name);

    public static ElementId Create(Document document, string name)
    {
        if (!IsNameUnique(document, name))
            throw new Autodesk.Revit.Exceptions.ArgumentException($"A material named '{name}' already exists.");

        return document.AddNew(new Material(document, name)).Id;
    }
}

public class FamilySymbol : ElementType
{
    private readonly Structure.StructuralSections.StructuralSection? _section;
    private bool _isActive;

    internal FamilySymbol(Document document, BuiltInCategory category, string name, Structure.StructuralSections.StructuralSection? section)
        : base(document, category, name)
    {
        _section = section;
    }

    public bool IsActive => _isActive;

    public void Activate()
    {
        Document.RecordChange(() => _isActive = false);
        _isActive = true;
    }

    public Structure.StructuralSections.StructuralSection? GetStructuralSection() => _section;

    internal void ActivateForBuilder() => _isActive = true;
}

public class FamilyInstance : Element
{
    internal FamilyInstance(Document document, FamilySymbol symbol, Curve curve) : base(document, symbol.CategoryId, symbol.Name)
    {
        Symbol = symbol;
        TypeId = symbol.Id;
        Location = new LocationCurve(curve);
        AddParameter(BuiltInParameter.IFC_GUID, string.Empty);
        AddParameter(BuiltInParameter.OMNICLASS_CODE, string.Empty);

        // A vertical member keeps the project axes; any other faces square to its plan direction.
        var direction = curve.GetEndPoint(1) - curve.GetEndPoint(0);
        var plan = new XYZ(direction.X, direction.Y, 0);
        HandOrientation = plan.IsZeroLength() ? XYZ.BasisX : plan.Normalize();
        FacingOrientation = XYZ.BasisZ.CrossProduct(HandOrientation);
    }

    public FamilySymbol Symbol { get; }

    public Structure.StructuralType StructuralType { get; internal set; }

    public XYZ HandOrientation { get; }

    public XYZ FacingOrientation { get; }
}

public class View : Element
{
    private readonly HashSet<ElementId> _hiddenCategories = new();

    internal View(Document document, string name) : base(document, BuiltInCategory.OST_Views, name)
    {
    }

    /// <summary>
    /// This setting, like IsSectionBoxActive on View3D, changes without an open transaction and is
    /// not undone on roll back, whereas Revit throws when a view is changed outside a transaction.
    /// </summary>
    public bool CropBoxActive { get; set; }

    /// <summary>
    /// Hiding a category here needs no transaction, is not undone on roll back and accepts any id,
    /// unlike Revit, which throws outside a transaction or for a category that cannot be hidden.
    /// </summary>
    public void SetCategoryHidden(ElementId categoryId, bool hide)
    {
        if (hide) _hiddenCategories.Add(categoryId);
        else _hiddenCategories.Remove(categoryId);
    }
}

public class View3D : View
{
    internal View3D(Document document, string name, ElementId typeId) : base(document, name) => TypeId = typeId;

    public bool IsSectionBoxActive { get; set; }

    public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
    {
        if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.ThreeDimensional })
            throw new Autodesk.Revit.Exceptions.ArgumentException("The view family type is not a 3D view type.");

        return document.AddNew(new View3D(document, $"3D View {document.Elements.Count()}", viewFamilyTypeId));
    }
}

public enum ViewFamily
{
    Invalid,
    ThreeDimensional,
}

public class ViewFamilyType : ElementType
{
    internal ViewFamilyType(Document document, string name, ViewFamily viewFamily) : base(document, BuiltInCategory.INVALID, name) =>
        ViewFamily = viewFamily;

    public ViewFamily ViewFamily { get; }
}

public class Reference
{
    public Reference(Element element) => ElementId = element.Id;

    internal ElementId ElementId { get; }
}
