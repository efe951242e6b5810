// Stand-in for the Revit API (Autodesk.Revit.DB.Structure and .Steel, sub-elements), written for this project from
// the add-in's calls; not Autodesk's code.
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.ConstructionTypes;

namespace Autodesk.Revit.DB
{
    /// <summary>A part of a steel connection (a plate or a weld) with parameter values by parameter id.</summary>
    public class Subelement
    {
        private readonly Dictionary<long, ParameterValue> _values = new();

        internal Subelement(Category category) => Category = category;

        public Category Category { get; }

        public ParameterValue? GetParameterValue(ElementId parameterId) => _values.GetValueOrDefault(parameterId.Value);

        public void SetParameterValue(ElementId parameterId, ParameterValue value) => _values[parameterId.Value] = value;
    }

    public abstract class ParameterValue : IDisposable
    {
        /// <summary>
        /// This Dispose releases nothing. Revit's ParameterValue is disposed to free its native
        /// object.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class IntegerParameterValue : ParameterValue
    {
        public IntegerParameterValue(int value) => Value = value;

        public int Value { get; }
    }

    public class ElementIdParameterValue : ParameterValue
    {
        public ElementIdParameterValue(ElementId value) => Value = value;

        public ElementId Value { get; }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    /// <summary>
    /// Revit's StructuralType also has Brace, Footing and UnknownFraming, which this stub does not
    /// define.
    /// </summary>
    public enum StructuralType
    {
        NonStructural,
        Beam,
        Column,
    }

    public class StructuralConnectionHandlerType : ElementType
    {
        internal StructuralConnectionHandlerType(Document document, string name, bool isCustom)
            : base(document, BuiltInCategory.OST_StructConnections, name) =>
            IsCustom = isCustom;

        internal bool IsCustom { get; }
    }

    /// <summary>
    /// A steel connection between members. Creating one registers its Advance Steel object (a
    /// UserAutoConstructionObject found through its fabrication unique id) that holds the connection's parameters.
    /// </summary>
    public class StructuralConnectionHandler : Element
    {
        private readonly List<ElementId> _connectedIds;
        private readonly List<Subelement> _subelements = new();

        private StructuralConnectionHandler(Document document, StructuralConnectionHandlerType type, IEnumerable<ElementId> ids)
            : base(document, BuiltInCategory.OST_StructConnections, type.Name)
        {
            TypeId = type.Id;
            _connectedIds = ids.ToList();
            AddParameter(BuiltInParameter.IFC_GUID, string.Empty);
            if (!type.IsCustom)
            {
                _subelements.Add(new Subelement(document.GetCategory(BuiltInCategory.OST_StructConnectionPlates)));
                _subelements.Add(new Subelement(document.GetCategory(BuiltInCategory.OST_StructConnectionWelds)));
            }
        }

        public override string Name
        {
            get => Document.GetElement(TypeId)?.Name ?? base.Name;
            set => base.Name = value;
        }

        public bool OverrideTypeParams { get; set; }

        internal Guid FabricationUniqueId { get; } = Guid.NewGuid();

        /// <summary>Throws when the type is not a structural connection type of the document or a member is missing.</summary>
        public static StructuralConnectionHandler Create(Document document, IList<ElementId> elementIds, ElementId connectionTypeId)
        {
            if (document.GetElement(connectionTypeId) is not StructuralConnectionHandlerType type)
                throw new Autodesk.Revit.Exceptions.ArgumentException($"{connectionTypeId} is not a structural connection type.");

            return Create(document, elementIds, type);
        }

        /// <summary>A connection of the named type (a custom connection type such as "JCT_Custom").</summary>
        public static StructuralConnectionHandler Create(Document document, IList<ElementId> elementIds, string connectionTypeName)
        {
            var type = new FilteredElementCollector(document)
                .OfClass(typeof(StructuralConnectionHandlerType))
                .Cast<StructuralConnectionHandlerType>()
                .FirstOrDefault(t => t.Name == connectionTypeName)
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"No structural connection type named '{connectionTypeName}'.");

            return Create(document, elementIds, type);
        }

        public IList<ElementId> GetConnectedElementIds() => _connectedIds.ToList();

        public bool IsCustom() => Document.GetElement(TypeId) is StructuralConnectionHandlerType { IsCustom: true };

        public IList<Subelement> GetSubelements() => _subelements.ToList();

        /// <summary>The midpoint of the nearest pair of end points of the first two members.</summary>
        public XYZ GetOrigin()
        {
            var ends = _connectedIds.Take(2)
                .Select(id => Document.GetElement(id)?.Location as LocationCurve)
                .Select(location => location is null ? new XYZ[0] : new[] { location.Curve.GetEndPoint(0), location.Curve.GetEndPoint(1) })
                .ToList();
            if (ends.Count < 2 || ends[0].Length == 0 || ends[1].Length == 0)
                return XYZ.Zero;

            var nearest = ends[0].SelectMany(a => ends[1].Select(b => (a, b))).MinBy(pair => pair.a.DistanceTo(pair.b));
            return (nearest.a + nearest.b) / 2;
        }

        /// <summary>Adds the referenced elements to the connection.</summary>
        public void AddReferences(Document document, IList<Reference> references)
        {
            var added = references.Select(reference => reference.ElementId).Where(id => !_connectedIds.Contains(id)).Distinct().ToList();
            document.RecordChange(() => _connectedIds.RemoveAll(added.Contains));
            _connectedIds.AddRange(added);
        }

        private static StructuralConnectionHandler Create(Document document, IList<ElementId> elementIds, StructuralConnectionHandlerType type)
        {
            var missing = elementIds.FirstOrDefault(id => document.GetElement(id) is null);
            if (elementIds.Count == 0 || missing is not null)
                throw new Autodesk.Revit.Exceptions.ArgumentException($"Member {missing} is not in the document.");

            var handler = document.AddNew(new StructuralConnectionHandler(document, type, elementIds));
            FilerObject.Register(handler.FabricationUniqueId, new UserAutoConstructionObject());
            return handler;
        }
    }
}

namespace Autodesk.Revit.DB.Structure.StructuralSections
{
    public class StructuralSection
    {
    }

    /// <summary>A rectangular hollow section; the outer corner radius in feet.</summary>
    public class StructuralSectionRectangularHSS : StructuralSection
    {
        public double OuterFillet { get; set; }
    }
}

namespace Autodesk.Revit.DB.Steel
{
    /// <summary>Steel model services. Nothing runs in the background here, so no task is ever in progress.</summary>
    public class SteelModelManager
    {
        private static readonly SteelModelManager Instance = new();

        private readonly SteelModelCallback _callback = new();

        public static SteelModelManager GetInstance() => Instance;

        public SteelModelCallback GetModelCallback() => _callback;

        /// <summary>
        /// This is empty in the stub, so no steel elements are redrawn. Revit queues a graphical
        /// update for the given elements and subelements.
        /// </summary>
        public void RequestGraphicalUpdateForSteelElements(Document document, ISet<ElementId> elementIds, ISet<ElementId> subelementIds)
        {
        }
    }

    public class SteelModelCallback
    {
        public void SetForceSyncExecution(Document document, bool forceSync)
        {
        }

        public void DelayedPropagationEnded(Document document)
        {
        }

        public void ExecuteDelayedTask(Document document)
        {
        }

        public bool IsAnyTaskInProgress(Document document) => false;

        public void SaveModelData(Document document)
        {
        }

        public void AfterReplaceDummyParents(Document document)
        {
        }

        public bool IsElementCalculating(Document document, ElementId elementId) => false;

        public void AddFabricationData(Document document, IList<ElementId> elementIds)
        {
        }
    }

    public static class SteelElementProperties
    {
        /// <summary>The id that finds a connection's Advance Steel object; empty for elements without one.</summary>
        public static Guid GetFabricationUniqueID(Document document, Reference reference) =>
            document.GetElement(reference.ElementId) is Structure.StructuralConnectionHandler handler ? handler.FabricationUniqueId : Guid.Empty;
    }

    /// <summary>Groups Advance Steel object changes; cancelling it (or disposing it uncommitted) restores them.</summary>
    public class FabricationTransaction : IDisposable
    {
        [ThreadStatic]
        private static FabricationTransaction? _current;

        private readonly List<Action> _undo = new();
        private bool _ended;

        /// <summary>
        /// The stub ignores readOnly, name and lockAll. It only makes this the current transaction,
        /// and Record adds undo actions to it.
        /// </summary>
        public FabricationTransaction(Document document, bool readOnly, string name, bool lockAll)
        {
            _current = this;
        }

        public void Commit() => End();

        public void CancelTransaction()
        {
            for (var index = _undo.Count - 1; index >= 0; index--)
                _undo[index]();
            End();
        }

        public void Dispose()
        {
            if (!_ended)
                CancelTransaction();
        }

        internal static void Record(Action undo) => _current?._undo.Add(undo);

        private void End()
        {
            _ended = true;
            _undo.Clear();
            if (_current == this)
                _current = null;
        }
    }
}
