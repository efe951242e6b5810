using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using WELROVO.BIM.Core.Api;
using WELROVO.BIM.Core.Core;
using WELROVO.BIM.Core.UI.ViewModels;
using WELROVO.BIM.Revit;
using WELROVO.BIM.Revit.Helpers;
using Xunit;

// The stand-in Revit session is one per process (the active document is global), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WELROVO.BIM.Tests.AddIn;

/// <summary>
/// The add-in as Revit starts it: App.OnStartup once per test run on a stand-in session, then
/// view models built from the services Host holds, over a stand-in model made active per test.
/// </summary>
internal static class AddInSession
{
    public const string TowerProject = "b7e3c1d9-4a2f-4e8b-9c6d-1f0a2b3c4d5e";
    public const string ColumnA = "1B4E28BA-2FA1-41D2-883F-0016D3CCA427";
    public const string ColumnB = "6BA7B810-9DAD-41D1-80B4-00C04FD430C8";
    public const string Beam1 = "7C9E6679-7425-40DE-944B-E07FC1F90AE7";
    public const string Beam2 = "16FD2706-8BAF-433B-82EB-8C7FADA847DA";

    private static readonly Lazy<UIControlledApplication> Started = new(() =>
    {
        var session = new UIControlledApplication(new UIApplication(new Document("Revit start")));
        ((IExternalApplication)new App()).OnStartup(session);
        return session;
    });

    public static UIControlledApplication Session => Started.Value;

    /// <summary>
    /// Makes a new model active: two columns, two beams between and beside them, their types, and
    /// the connection types the published data names. Without IFC GUIDs the members get them at export.
    /// </summary>
    public static Document OpenModel(string title, bool withIfcGuids = true)
    {
        _ = Session;
        var doc = new Document(title);
        doc.AddLevel("Level 1", 0);
        doc.AddLevel("Level 2", 12);
        var column = doc.AddFamilySymbol(BuiltInCategory.OST_StructuralColumns, "HSS6X6X3/8");
        var beam = doc.AddFamilySymbol(BuiltInCategory.OST_StructuralFraming, "W12X26");
        doc.AddConnectionType("Shear plate");
        doc.AddConnectionType("Generic Connection");
        var members = new[]
        {
            (ColumnA, doc.AddFamilyInstance(column, new XYZ(0, 0, 0), new XYZ(0, 0, 12))),
            (ColumnB, doc.AddFamilyInstance(column, new XYZ(20, 0, 0), new XYZ(20, 0, 12))),
            (Beam1, doc.AddFamilyInstance(beam, new XYZ(0, 0, 12), new XYZ(20, 0, 12))),
            (Beam2, doc.AddFamilyInstance(beam, new XYZ(10, 0, 12), new XYZ(10, 20, 12))),
        };
        if (withIfcGuids)
        {
            foreach (var (guid, member) in members)
                member.AddParameter(BuiltInParameter.IFC_GUID, GuidHelper.CompressGuid(guid));
        }
        _ = new UIApplication(doc);
        return doc;
    }

    public static MainWindowViewModel NewViewModel() =>
        new(Host.GetService<IBimService>(), Host.GetService<ConnectionApiService>(), Host.GetService<AccountApiService>(),
            Host.GetService<ProjectApiService>(), Host.GetService<StorageApiService>(), Host.GetService<AuthenticatorApiService>());

    /// <summary>A view model past sign-in with its project list, statuses and metrics loaded.</summary>
    public static async Task<MainWindowViewModel> SignedInViewModel()
    {
        var viewModel = NewViewModel();
        await Until(() => viewModel.IsLoggedIn && viewModel.Projects.Count > 0 && !viewModel.IsLoadingProjects);
        return viewModel;
    }

    public static List<Element> Connections(Document doc) =>
        new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructConnections).WhereElementIsNotElementType().ToList();

    public static async Task Until(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The view model did not get there in time.");
            await Task.Delay(50);
        }
    }
}
