/*
 * Exports the active document to IFC inside Revit's API context, with the whole export wrapped in
 * one transaction that is committed on success. For EXISTING exports a temporary isometric 3D view
 * with grids and levels shown is created and used, and the export is not limited to visible
 * elements; other export types use the active view's visible elements and geometry. IFC GUIDs are
 * assigned before the export and read back from the written file after a successful one. While
 * Export blocks, a background task turns status bar text into percentages for ExportProgress, and
 * 100 is reported on completion.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BIM.IFC.Export.UI;
using WELROVO.BIM.Core;
using WELROVO.BIM.Core.Core;
using WELROVO.BIM.Core.Utility;
using WELROVO.BIM.Revit.Helpers;
using Nice3point.Revit.Extensions;
using Nice3point.Revit.Toolkit;
using Revit.IFC.Export.Utility;
using Serilog;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace WELROVO.BIM.Revit.Handlers;

public class ExportHandler {
    private static ILogger Log => LogProvider.GetLogger(typeof(ExportHandler));

    private AsyncEventHandler<bool> _asyncEventHandler = new();

    public Action<int> ExportProgress { get; set; }

    /// <summary>
    /// Returns true only when Revit reports a successful export and every later step completes; any
    /// exception gives false.
    /// </summary>
    public async Task<bool> ExportIfc(string ifcFilePath, IfcExportOptions options) {
        return await _asyncEventHandler.RaiseAsync(application =>
        {
            bool result = false;
            View3D temp3dView = null;
            
            try
            {
                var doc = application.ActiveUIDocument.Document;

                // Subscribe to FileExported event to mark completion
                var exporting = true;
                // Removed again once Export returns, so handlers do not accumulate across exports.
                EventHandler<Autodesk.Revit.DB.Events.FileExportedEventArgs> onFileExported = (s, args) => {
                    exporting = false;
                    ExportProgress?.Invoke(100);
                };
                application.Application.FileExported += onFileExported;

                // Creating the temp view and writing IFC GUIDs both change the document, so both
                // need an open transaction.
                using var transaction = new Transaction(doc, "Export To ObneTix");
                transaction.Start();

                // Use a clean temp 3D view to avoid conflicts with families
                ElementId viewId;
                if (options.ExportType == IfcExportTypeEnum.EXISTING) {
                    try {
                        var viewType = new FilteredElementCollector(doc)
                            .OfClass(typeof(ViewFamilyType))
                            .Cast<ViewFamilyType>()
                            .FirstOrDefault(vft => vft.ViewFamily == ViewFamily.ThreeDimensional);

                        // If no 3D view type exists, or if creating the view throws, the active
                        // view is used instead.
                        if (viewType != null) {
                            temp3dView = View3D.CreateIsometric(doc, viewType.Id);
                            // A fresh GUID in the name keeps it from clashing with existing view
                            // names.
                            temp3dView.Name = $"WELROVO_IFC_Export_Temp_{Guid.NewGuid():N}";
                            temp3dView.CropBoxActive = false;
                            temp3dView.IsSectionBoxActive = false;
                            temp3dView.SetCategoryHidden(new ElementId(BuiltInCategory.OST_Grids), false);
                            temp3dView.SetCategoryHidden(new ElementId(BuiltInCategory.OST_Levels), false);
                            viewId = temp3dView.Id;
                        } else {
                            Log.Warning("No 3D ViewFamilyType found, falling back to active view");
                            viewId = application.ActiveUIDocument.ActiveView.Id;
                        }
                    } catch (Exception ex) {
                        Log.Warning(ex, "Failed to create temp 3D view, falling back to active view");
                        viewId = application.ActiveUIDocument.ActiveView.Id;
                    }
                } else {
                    viewId = application.ActiveUIDocument.ActiveView.Id;
                }

                var ifcExportConfiguration = IFCExportConfiguration.CreateDefaultConfiguration();
                // Exports as IFC4 Reference View, with IFC GUIDs stored and steel elements
                // included.
                ifcExportConfiguration.IFCVersion = IFCVersion.IFC4RV;
                ifcExportConfiguration.StoreIFCGUID = true;
                ifcExportConfiguration.IncludeSteelElements = true;
                ifcExportConfiguration.ActiveViewId = viewId;
                ifcExportConfiguration.VisibleElementsOfCurrentView = options.ExportType != IfcExportTypeEnum.EXISTING;
                ifcExportConfiguration.UseActiveViewGeometry = options.ExportType != IfcExportTypeEnum.EXISTING;

                var exportOptions = new IFCExportOptions();
                IFCCommandOverrideApplication.TheDocument = doc;

                // For EXISTING, no view is passed to UpdateOptions, which matches the whole-model
                // settings above.
                var viewIdToUse = options.ExportType == IfcExportTypeEnum.EXISTING ? ElementId.InvalidElementId : viewId;
                ifcExportConfiguration.UpdateOptions(doc, exportOptions, viewIdToUse, true);

                // Pre-assign IFC GUIDs to structural elements for full roundtrip traceability
                IfcGuidSynchronizer.PreAssignIfcGuids(doc);

                // Start progress polling
                var cts = new CancellationTokenSource();
                // The window handle is read here so that the polling task needs nothing from the
                // Revit API except this handle.
                var mainWindow = application.MainWindowHandle;
                // Polls the status bar every 250 ms while Export blocks this thread; cancelled
                // right after Export returns or throws.
                _ = Task.Run(async () => {
                    while (!cts.Token.IsCancellationRequested) {
                        string statusText = StatusBarReader.Read(mainWindow);
                        if (statusText != null) ExportProgress?.Invoke(ParseProgress(statusText));
                        await Task.Delay(250, cts.Token).ConfigureAwait(false);
                    }
                }, cts.Token);

                try {
                    result = doc.Export(Path.GetDirectoryName(ifcFilePath), Path.GetFileName(ifcFilePath), exportOptions);
                } finally {
                    // Polling stops and the FileExported handler is removed whether Export returns
                    // or throws.
                    cts.Cancel();
                    application.Application.FileExported -= onFileExported;
                }

                // Read back IfcGuids from the written file and apply to Revit elements
                if (result) {
                    // GUIDs are read back only after Export reports success.
                    IfcGuidSynchronizer.SyncIfcGuidsFromFile(doc, ifcFilePath);
                }

                // Delete temp 3D view before committing
                if (temp3dView != null) {
                    // Deleting the view before commit means no temp view is left in the model.
                    doc.Delete(temp3dView.Id);
                }

                transaction.Commit();
                ExportProgress?.Invoke(100);

            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
                // The transaction rolls back on dispose, so nothing the export did is kept.
                result = false;
            }

            return result;
        });
    }

    /// <summary>
    /// Reads the whole number just before the first '%', so "Exporting 45%" gives 45; text with no
    /// '%', with '%' as its first character, or with no number before it gives 0.
    /// </summary>
    private int ParseProgress(string statusText) {
        int pctIndex = statusText.IndexOf('%');
        if (pctIndex > 0)
        {
            // With no space before the '%', LastIndexOf returns -1 and the number starts at index
            // 0.
            int numStart = statusText.LastIndexOf(' ', pctIndex) + 1;
            if (int.TryParse(statusText.Substring(numStart, pctIndex - numStart), out int pct))
                return pct;
        }
        return 0;
    }

}
