// Stand-in for Revit's IFC export (Document.Export with IFCExportOptions, and the IFC exporter add-in's
// BIM.IFC.Export.UI and Revit.IFC.Export.Utility), written for this project from the add-in's calls; not the
// vendors' code.
using System.Globalization;
using System.Text;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB
{
    public enum IFCVersion
    {
        IFC4RV,
    }

    public class IFCExportOptions
    {
        internal bool StoreIfcGuid { get; set; }
    }

    public partial class Document
    {
        private static readonly Dictionary<BuiltInCategory, string> IfcEntities = new()
        {
            [BuiltInCategory.OST_StructuralFraming] = "IFCBEAM",
            [BuiltInCategory.OST_StructuralColumns] = "IFCCOLUMN",
            [BuiltInCategory.OST_StructuralFoundation] = "IFCFOOTING",
            [BuiltInCategory.OST_StructConnections] = "IFCELEMENTASSEMBLY",
        };

        /// <summary>
        /// Writes an IFC file (ISO-10303-21) of the structural elements: one entity each, with its GlobalId (the
        /// element's IFC GUID, or a new one, stored back when the options ask for it) and its element id as Tag.
        /// Then raises Application.FileExported.
        /// </summary>
        public bool Export(string folder, string name, IFCExportOptions options)
        {
            var path = Path.Combine(folder, Path.HasExtension(name) ? name : name + ".ifc");
            var text = new StringBuilder()
                .AppendLine("ISO-10303-21;")
                .AppendLine("HEADER;")
                .AppendLine("FILE_DESCRIPTION(('ViewDefinition [ReferenceView]'),'2;1');")
                .AppendLine(CultureInfo.InvariantCulture, $"FILE_NAME('{Quote(Path.GetFileName(path))}','{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss}',(''),(''),'Revit stand-in','Revit stand-in','');")
                .AppendLine("FILE_SCHEMA(('IFC4'));")
                .AppendLine("ENDSEC;")
                .AppendLine("DATA;")
                .AppendLine(CultureInfo.InvariantCulture, $"#1=IFCPROJECT('{IfcGuid.New()}',$,'{Quote(Title)}',$,$,$,$,$,$);");

            var entity = 1;
            foreach (var element in Elements.Where(e => e is not ElementType && IfcEntities.ContainsKey(e.CategoryId)).ToList())
            {
                var guidParameter = element.get_Parameter(BuiltInParameter.IFC_GUID);
                var globalId = guidParameter?.AsString();
                if (string.IsNullOrEmpty(globalId))
                {
                    globalId = IfcGuid.New();
                    if (options.StoreIfcGuid)
                        guidParameter?.Set(globalId);
                }

                var entityName = IfcEntities[element.CategoryId];
                // GlobalId, OwnerHistory, Name, Description, ObjectType, ObjectPlacement, Representation, Tag, then
                // PredefinedType (an assembly has AssemblyPlace before it).
                var rest = entityName == "IFCELEMENTASSEMBLY" ? "$,$" : "$";
                text.AppendLine(CultureInfo.InvariantCulture, $"#{++entity}={entityName}('{globalId}',$,'{Quote(element.Name)}',$,$,$,$,'{element.Id}',{rest});");
            }

            text.AppendLine("ENDSEC;").AppendLine("END-ISO-10303-21;");
            File.WriteAllText(path, text.ToString());
            Application.OnFileExported();
            return true;
        }

        private static string Quote(string text) => text.Replace("'", "''");
    }

    /// <summary>The 22-character IFC form of a GUID: its 128 bits in base 64, most significant first.</summary>
    internal static class IfcGuid
    {
        private const string Digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

        internal static string New()
        {
            var value = UInt128.Parse(Guid.NewGuid().ToString("N"), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            var text = new char[22];
            for (var index = 21; index >= 0; index--, value >>= 6)
                text[index] = Digits[(int)(value & 63)];
            return new string(text);
        }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class FileExportedEventArgs : EventArgs
    {
    }
}

namespace BIM.IFC.Export.UI
{
    public class IFCExportConfiguration
    {
        public IFCVersion IFCVersion { get; set; }

        public bool StoreIFCGUID { get; set; }

        public bool IncludeSteelElements { get; set; }

        public ElementId ActiveViewId { get; set; } = ElementId.InvalidElementId;

        public bool VisibleElementsOfCurrentView { get; set; }

        public bool UseActiveViewGeometry { get; set; }

        public static IFCExportConfiguration CreateDefaultConfiguration() => new();

        /// <summary>
        /// Copies this configuration into the export options. The stand-in's export always writes IFC4 of the whole
        /// model; of the settings only StoreIFCGUID changes what it does.
        /// </summary>
        public void UpdateOptions(Document document, IFCExportOptions options, ElementId filterViewId, bool forExport)
        {
            options.StoreIfcGuid = StoreIFCGUID;
        }
    }
}

namespace Revit.IFC.Export.Utility
{
    public static class IFCCommandOverrideApplication
    {
        public static Document? TheDocument { get; set; }
    }
}
