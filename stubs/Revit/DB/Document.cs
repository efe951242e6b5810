// Stand-in for the Revit API (Autodesk.Revit.DB.Document, collectors, model paths), written for this project from
// the add-in's calls; not Autodesk's code.
using System.Text;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Structure.StructuralSections;

namespace Autodesk.Revit.DB;

/// <summary>
/// An in-memory model: elements by id, the open transaction with its undo log and posted failures, and the
/// parameter bindings. Besides the members the add-in calls it has a small builder (the Add* methods) that
/// tests and the example use to lay out a model without a transaction.
/// </summary>
public partial class Document
{
    private readonly SortedDictionary<long, Element> _elements = new();
    private readonly Dictionary<BuiltInCategory, Category> _categories = new();
    private readonly List<Action> _undo = new();
    private long _nextId = 100001;

    public Document(string title = "Project1", Autodesk.Revit.ApplicationServices.Application? application = null)
    {
        Title = title;
        Application = application ?? new Autodesk.Revit.ApplicationServices.Application();
        Create = new Autodesk.Revit.Creation.Document(this);
        ParameterBindings = new BindingMap(this);

        // Like a new project: a 3D view type and a default 3D view, which the UI document shows.
        var viewType = Add(new ViewFamilyType(this, "3D View", ViewFamily.ThreeDimensional));
        DefaultView = Add(new View3D(this, "{3D}", viewType.Id));
    }

    public string Title { get; }

    public Autodesk.Revit.ApplicationServices.Application Application { get; }

    public Autodesk.Revit.Creation.Document Create { get; }

    public BindingMap ParameterBindings { get; }

    internal Guid EpisodeId { get; } = Guid.NewGuid();

    internal View DefaultView { get; }

    internal IEnumerable<Element> Elements => _elements.Values;

    internal Transaction? OpenTransaction { get; set; }

    internal int OpenSubTransactions { get; set; }

    internal List<FailureMessage> Failures { get; } = new();

    internal int UndoCount => _undo.Count;

    public Element? GetElement(ElementId? id) => id is not null && _elements.TryGetValue(id.Value, out var element) ? element : null;

    public ICollection<ElementId> Delete(ElementId elementId)
    {
        if (GetElement(elementId) is not { } element)
            throw new Autodesk.Revit.Exceptions.ArgumentException($"Element {elementId} is not in the document.");

        RecordChange(() => _elements[element.Id.Value] = element);
        _elements.Remove(element.Id.Value);
        return new List<ElementId> { elementId };
    }

    /// <summary>Writes a plain text list of the elements; a stand-in for the .rvt format.</summary>
    public void SaveAs(ModelPath path, SaveAsOptions options)
    {
        if (File.Exists(path.Path) && !options.OverwriteExistingFile)
            throw new Autodesk.Revit.Exceptions.ArgumentException($"{path.Path} exists.");

        var text = new StringBuilder();
        foreach (var element in Elements)
            text.AppendLine($"{element.Id}\t{element.GetType().Name}\t{element.Name}");
        File.WriteAllText(path.Path, text.ToString());
    }

    /// <summary>Stand-in shape of posting a failure: it is handled when the open transaction commits.</summary>
    public void PostFailure(FailureMessage message)
    {
        if (OpenTransaction is null)
            throw new InvalidOperationException("Failures can only be posted inside a transaction.");

        Failures.Add(message);
    }

    /// <summary>Stand-in builder: a level.</summary>
    public Level AddLevel(string name, double elevation) => Add(new Level(this, name, elevation));

    /// <summary>Stand-in builder: an active family type in a category such as OST_StructuralFraming or OST_StructuralColumns.</summary>
    public FamilySymbol AddFamilySymbol(BuiltInCategory category, string name, StructuralSection? section = null)
    {
        var symbol = Add(new FamilySymbol(this, category, name, section));
        symbol.ActivateForBuilder();
        return symbol;
    }

    /// <summary>Stand-in builder: a structural connection type; a custom one for custom connections (e.g. "JCT_Custom").</summary>
    public StructuralConnectionHandlerType AddConnectionType(string name, bool isCustom = false) =>
        Add(new StructuralConnectionHandlerType(this, name, isCustom));

    /// <summary>
    /// Stand-in builder: a family instance on a line from start to end, in its type's category, with an empty IFC
    /// GUID. Geometry is what get_Geometry returns: solids in model coordinates or geometry instances.
    /// </summary>
    public FamilyInstance AddFamilyInstance(FamilySymbol symbol, XYZ start, XYZ end, params GeometryObject[] geometry)
    {
        var instance = Add(new FamilyInstance(this, symbol, Line.CreateBound(start, end)));
        instance.Geometry.AddRange(geometry);
        return instance;
    }

    /// <summary>Stand-in builder: a family instance placed at a point, as Revit places a vertical column, with its geometry.</summary>
    public FamilyInstance AddFamilyInstance(FamilySymbol symbol, XYZ point, params GeometryObject[] geometry)
    {
        var instance = AddFamilyInstance(symbol, point, point + XYZ.BasisZ, geometry);
        instance.Location = new LocationPoint(point);
        return instance;
    }

    internal T Add<T>(T element) where T : Element
    {
        element.Id = new ElementId(_nextId++);
        _elements[element.Id.Value] = element;
        return element;
    }

    /// <summary>Adds an element as a change of the open transaction.</summary>
    internal T AddNew<T>(T element) where T : Element
    {
        RecordChange(() => _elements.Remove(element.Id.Value));
        return Add(element);
    }

    /// <summary>Every change goes through here: it needs an open transaction, and the undo runs on roll back.</summary>
    internal void RecordChange(Action undo)
    {
        if (OpenTransaction is null)
            throw new InvalidOperationException("The document cannot be modified outside a transaction.");

        _undo.Add(undo);
    }

    internal void UndoTo(int mark)
    {
        for (var index = _undo.Count - 1; index >= mark; index--)
            _undo[index]();
        _undo.RemoveRange(mark, _undo.Count - mark);
    }

    internal void ClearUndo() => _undo.Clear();

    internal Category GetCategory(BuiltInCategory category)
    {
        if (!_categories.TryGetValue(category, out var value))
            _categories[category] = value = new Category(category);
        return value;
    }
}

public sealed class ModelPath
{
    internal ModelPath(string path) => Path = path;

    internal string Path { get; }
}

public static class ModelPathUtils
{
    public static ModelPath ConvertUserVisiblePathToModelPath(string userVisiblePath) => new(userVisiblePath);
}

public sealed class SaveAsOptions : IDisposable
{
    public bool OverwriteExistingFile { get; set; }

    public int MaximumBackups { get; set; }

    public void Dispose()
    {
    }
}

public class FilteredElementCollector : IEnumerable<Element>, IDisposable
{
    private readonly Document _document;
    private readonly List<Func<Element, bool>> _filters = new();

    public FilteredElementCollector(Document document) => _document = document;

    public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(element => element.CategoryId == category);

    public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);

    public FilteredElementCollector WhereElementIsElementType() => Where(element => element is ElementType);

    public FilteredElementCollector WhereElementIsNotElementType() => Where(element => element is not ElementType);

    public Element? FirstElement() => this.FirstOrDefault();

    public IList<Element> ToElements() => this.ToList();

    public IEnumerator<Element> GetEnumerator() =>
        _document.Elements.Where(element => _filters.All(filter => filter(element))).ToList().GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose()
    {
    }

    private FilteredElementCollector Where(Func<Element, bool> filter)
    {
        _filters.Add(filter);
        return this;
    }
}
