// Stand-in for Advance Steel's object model inside Revit (Autodesk.AdvanceSteel.*, Autodesk.SteelConnectionsDB),
// written for this project from the add-in's calls; not Autodesk's code.
using Autodesk.Revit.DB.Steel;

namespace Autodesk.AdvanceSteel.CADAccess
{
    /// <summary>An Advance Steel object, found by its handle.</summary>
    public class FilerObject
    {
        private static readonly object Gate = new();
        private static readonly Dictionary<string, FilerObject> ByHandle = new();
        private static readonly Dictionary<Guid, string> HandleByUid = new();

        internal string Handle { get; private set; } = string.Empty;

        public static FilerObject? GetFilerObjectByHandle(string handle)
        {
            lock (Gate)
                return ByHandle.GetValueOrDefault(handle);
        }

        internal static string? GetHandle(Guid uid)
        {
            lock (Gate)
                return HandleByUid.GetValueOrDefault(uid);
        }

        internal static void Register(Guid uid, FilerObject filerObject)
        {
            lock (Gate)
            {
                filerObject.Handle = (ByHandle.Count + 1).ToString("X");
                ByHandle[filerObject.Handle] = filerObject;
                HandleByUid[uid] = filerObject.Handle;
            }
        }
    }

    public class OpenDatabase
    {
        private readonly UidDictionary _uidDictionary = new();

        public UidDictionary getUidDictionary() => _uidDictionary;
    }

    public class UidDictionary
    {
        /// <summary>The handle of the object with this fabrication unique id; empty when there is none.</summary>
        public string GetHandle(Guid uid) => FilerObject.GetHandle(uid) ?? string.Empty;
    }
}

namespace Autodesk.AdvanceSteel.DocumentManagement
{
    using Autodesk.AdvanceSteel.CADAccess;

    public static class DocumentManager
    {
        private static readonly Document Current = new();

        public static Document GetCurrentDocument() => Current;
    }

    public class Document
    {
        public OpenDatabase CurrentDatabase { get; } = new();
    }
}

namespace Autodesk.AdvanceSteel.ConstructionTypes
{
    using Autodesk.AdvanceSteel.CADAccess;

    /// <summary>Named values written to and read from an Advance Steel object.</summary>
    public interface IFiler
    {
        void WriteItem(int value, string name);

        void WriteItem(double value, string name);

        void WriteItem(bool value, string name);

        void WriteItem(string value, string name);

        Dictionary<string, object> GetItems();
    }

    internal sealed class Filer : IFiler
    {
        private readonly Dictionary<string, object> _items;

        internal Filer(Dictionary<string, object> items) => _items = new Dictionary<string, object>(items);

        public void WriteItem(int value, string name) => _items[name] = value;

        public void WriteItem(double value, string name) => _items[name] = value;

        public void WriteItem(bool value, string name) => _items[name] = value;

        public void WriteItem(string value, string name) => _items[name] = value;

        public Dictionary<string, object> GetItems() => new(_items);
    }

    /// <summary>
    /// A connection's Advance Steel object. Save gives a filer with its current values; Load takes the values of a
    /// filer (undone if the open fabrication transaction is cancelled).
    /// </summary>
    public class UserAutoConstructionObject : FilerObject
    {
        private Dictionary<string, object> _items = new();

        /// <summary>Stand-in: the values the object holds.</summary>
        public IReadOnlyDictionary<string, object> Items => _items;

        public IFiler Save() => new Filer(_items);

        public void Load(IFiler filer)
        {
            var previous = _items;
            FabricationTransaction.Record(() => _items = previous);
            _items = filer.GetItems();
        }

        /// <summary>Advance Steel rebuilds the connection here; the stand-in has nothing to rebuild.</summary>
        public void Update()
        {
        }
    }
}

namespace Autodesk.SteelConnectionsDB
{
    /// <summary>The add-in imports this namespace but calls nothing in it.</summary>
    internal static class NamespaceMarker
    {
    }
}
