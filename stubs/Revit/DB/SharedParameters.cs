// Stand-in for the Revit API (shared parameter files, definitions, bindings, type ids and units), written for this
// project from the add-in's calls; not Autodesk's code.
using System.Collections;

namespace Autodesk.Revit.DB;

public sealed class ForgeTypeId : IEquatable<ForgeTypeId>
{
    public ForgeTypeId(string typeId) => TypeId = typeId;

    public string TypeId { get; }

    public bool Equals(ForgeTypeId? other) => other?.TypeId == TypeId;

    public override bool Equals(object? obj) => Equals(obj as ForgeTypeId);

    public override int GetHashCode() => TypeId.GetHashCode();
}

public static class SpecTypeId
{
    public static class String
    {
        public static ForgeTypeId Text { get; } = new("autodesk.spec:spec.string-2.0.0");
    }
}

public static class GroupTypeId
{
    public static ForgeTypeId Structural { get; } = new("autodesk.parameter.group:structural-1.0.0");
}

public static class UnitTypeId
{
    public static ForgeTypeId Millimeters { get; } = new("autodesk.unit.unit:millimeters-1.0.1");
}

public static class UnitUtils
{
    private const double MillimetersPerFoot = 304.8;

    /// <summary>Internal lengths are feet; millimetres are the only unit the add-in asks for.</summary>
    public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) =>
        unitTypeId.Equals(UnitTypeId.Millimeters)
            ? value * MillimetersPerFoot
            : throw new Autodesk.Revit.Exceptions.ArgumentException($"Unit {unitTypeId.TypeId} is not supported.");
}

public static class ParameterUtils
{
    private const string Prefix = "autodesk.revit.parameter:";

    public static ForgeTypeId GetParameterTypeId(BuiltInParameter builtInParameter) => new(Prefix + builtInParameter);

    internal static bool TryGetBuiltInParameter(ForgeTypeId typeId, out BuiltInParameter builtInParameter)
    {
        builtInParameter = BuiltInParameter.INVALID;
        return typeId.TypeId.StartsWith(Prefix, StringComparison.Ordinal) &&
               Enum.TryParse(typeId.TypeId[Prefix.Length..], out builtInParameter);
    }
}

public abstract class Definition
{
    internal Definition(string name, ForgeTypeId dataType)
    {
        Name = name;
        DataType = dataType;
    }

    public string Name { get; }

    internal ForgeTypeId DataType { get; }

    internal StorageType StorageType => DataType.Equals(SpecTypeId.String.Text) ? StorageType.String : StorageType.Double;
}

public class ExternalDefinition : Definition
{
    internal ExternalDefinition(string name, ForgeTypeId dataType, Guid guid, bool visible) : base(name, dataType)
    {
        GUID = guid;
        Visible = visible;
    }

    public Guid GUID { get; }

    internal bool Visible { get; }
}

public class InternalDefinition : Definition
{
    internal InternalDefinition(string name, ForgeTypeId dataType) : base(name, dataType)
    {
    }

    internal bool VariesAcrossGroups { get; private set; }

    public void SetAllowVaryBetweenGroups(Document document, bool allowVaryBetweenGroups)
    {
        var previous = VariesAcrossGroups;
        document.RecordChange(() => VariesAcrossGroups = previous);
        VariesAcrossGroups = allowVaryBetweenGroups;
    }
}

public class ExternalDefinitionCreationOptions
{
    public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType)
    {
        Name = name;
        DataType = dataType;
    }

    internal string Name { get; }

    internal ForgeTypeId DataType { get; }

    public Guid GUID { get; set; } = Guid.NewGuid();

    public bool Visible { get; set; } = true;
}

/// <summary>
/// A shared parameter file: tab-separated GROUP and PARAM lines. Creating a group or a definition rewrites the file.
/// </summary>
public class DefinitionFile
{
    private const string TextDataType = "TEXT";

    private DefinitionFile(string filename)
    {
        Filename = filename;
        Groups = new DefinitionGroups(this);
    }

    public string Filename { get; }

    public DefinitionGroups Groups { get; }

    internal static DefinitionFile Open(string filename)
    {
        var file = new DefinitionFile(filename);
        var groupsById = new Dictionary<string, DefinitionGroup>();
        foreach (var line in File.ReadAllLines(filename))
        {
            var fields = line.Split('\t');
            if (fields[0] == "GROUP" && fields.Length >= 3)
                groupsById[fields[1]] = file.Groups.Add(fields[2]);
            else if (fields[0] == "PARAM" && fields.Length >= 7 && groupsById.TryGetValue(fields[5], out var group))
                group.Definitions.Add(new ExternalDefinition(fields[2], ParseDataType(fields[3]), Guid.Parse(fields[1]), fields[6] == "1"));
        }
        return file;
    }

    internal void Save()
    {
        var lines = new List<string>
        {
            "# This is a Revit shared parameter file.",
            "# Do not edit manually.",
            "*META\tVERSION\tMINVERSION",
            "META\t2\t1",
            "*GROUP\tID\tNAME",
        };
        var groups = Groups.ToList();
        lines.AddRange(groups.Select((group, index) => $"GROUP\t{index + 1}\t{group.Name}"));
        lines.Add("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE");
        for (var index = 0; index < groups.Count; index++)
        {
            foreach (var definition in groups[index].Definitions.Cast<ExternalDefinition>())
            {
                var dataType = definition.DataType.Equals(SpecTypeId.String.Text) ? TextDataType : definition.DataType.TypeId;
                lines.Add($"PARAM\t{definition.GUID}\t{definition.Name}\t{dataType}\t\t{index + 1}\t{(definition.Visible ? 1 : 0)}\t\t1\t0");
            }
        }
        File.WriteAllLines(Filename, lines);
    }

    private static ForgeTypeId ParseDataType(string text) => text == TextDataType ? SpecTypeId.String.Text : new ForgeTypeId(text);
}

public class DefinitionGroups : IEnumerable<DefinitionGroup>
{
    private readonly DefinitionFile _file;
    private readonly List<DefinitionGroup> _groups = new();

    internal DefinitionGroups(DefinitionFile file) => _file = file;

    public DefinitionGroup? this[string name] => _groups.FirstOrDefault(group => group.Name == name);

    public DefinitionGroup Create(string name)
    {
        if (this[name] is not null)
            throw new Autodesk.Revit.Exceptions.ArgumentException($"Group '{name}' exists.");

        var group = Add(name);
        _file.Save();
        return group;
    }

    public IEnumerator<DefinitionGroup> GetEnumerator() => _groups.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    internal DefinitionGroup Add(string name)
    {
        var group = new DefinitionGroup(_file, name);
        _groups.Add(group);
        return group;
    }
}

public class DefinitionGroup
{
    internal DefinitionGroup(DefinitionFile file, string name)
    {
        Name = name;
        Definitions = new Definitions(file);
    }

    public string Name { get; }

    public Definitions Definitions { get; }
}

public class Definitions : IEnumerable<Definition>
{
    private readonly DefinitionFile _file;
    private readonly List<Definition> _definitions = new();

    internal Definitions(DefinitionFile file) => _file = file;

    public Definition? this[string name] => _definitions.FirstOrDefault(definition => definition.Name == name);

    public Definition Create(ExternalDefinitionCreationOptions options)
    {
        if (this[options.Name] is not null)
            throw new Autodesk.Revit.Exceptions.ArgumentException($"Definition '{options.Name}' exists.");

        var definition = new ExternalDefinition(options.Name, options.DataType, options.GUID, options.Visible);
        Add(definition);
        _file.Save();
        return definition;
    }

    public IEnumerator<Definition> GetEnumerator() => _definitions.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    internal void Add(Definition definition) => _definitions.Add(definition);
}

public class CategorySet : IEnumerable<Category>
{
    private readonly List<Category> _categories = new();

    public bool Insert(Category category)
    {
        if (_categories.Any(c => c.BuiltInCategory == category.BuiltInCategory))
            return false;

        _categories.Add(category);
        return true;
    }

    public IEnumerator<Category> GetEnumerator() => _categories.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public abstract class Binding
{
}

public class InstanceBinding : Binding
{
    internal InstanceBinding(CategorySet categories) => Categories = categories;

    internal CategorySet Categories { get; }
}

/// <summary>Definitions bound to categories. Binding an external definition adds its shared parameter element.</summary>
public class BindingMap
{
    private readonly Document _document;
    private readonly Dictionary<Guid, (ExternalDefinition Definition, Binding Binding)> _shared = new();

    internal BindingMap(Document document) => _document = document;

    public bool Insert(Definition definition, Binding binding, ForgeTypeId groupTypeId)
    {
        var external = AsExternal(definition);
        if (_shared.ContainsKey(external.GUID))
            return false;

        _document.RecordChange(() => _shared.Remove(external.GUID));
        _shared[external.GUID] = (external, binding);
        if (SharedParameterElement.Lookup(_document, external.GUID) is null)
            _document.AddNew(new SharedParameterElement(_document, external));
        return true;
    }

    public bool ReInsert(Definition definition, Binding binding, ForgeTypeId groupTypeId)
    {
        var external = AsExternal(definition);
        if (!_shared.TryGetValue(external.GUID, out var previous))
            return false;

        _document.RecordChange(() => _shared[external.GUID] = previous);
        _shared[external.GUID] = (external, binding);
        return true;
    }

    internal Definition? FindInstanceBinding(Guid guid, BuiltInCategory category) =>
        _shared.TryGetValue(guid, out var entry) &&
        entry.Binding is InstanceBinding instance &&
        instance.Categories.Any(c => c.BuiltInCategory == category)
            ? entry.Definition
            : null;

    private static ExternalDefinition AsExternal(Definition definition) =>
        definition as ExternalDefinition ??
        throw new Autodesk.Revit.Exceptions.ArgumentException("Only shared (external) definitions can be bound here.");
}

public class ParameterElement : Element
{
    private readonly InternalDefinition _definition;

    internal ParameterElement(Document document, string name, ForgeTypeId dataType)
        : base(document, BuiltInCategory.OST_SharedParameters, name) =>
        _definition = new InternalDefinition(name, dataType);

    public InternalDefinition GetDefinition() => _definition;
}

public class SharedParameterElement : ParameterElement
{
    internal SharedParameterElement(Document document, ExternalDefinition definition)
        : base(document, definition.Name, definition.DataType) =>
        GuidValue = definition.GUID;

    internal Guid GuidValue { get; }

    public static SharedParameterElement? Lookup(Document document, Guid guid) =>
        document.Elements.OfType<SharedParameterElement>().FirstOrDefault(element => element.GuidValue == guid);
}
