using System;
using System.Windows;
using WELROVO.BIM.Core;
using WELROVO.BIM.Core.UI.Theming;
using WELROVO.BIM.Core.UI.ViewModels;
using Serilog;

namespace WELROVO.BIM.Revit.UI;

/// <summary>
/// The extension window that hosts the WELROVO.BIM.Core main UI. The window is a thin host; all intelligence lives in the
/// <see cref="MainWindowViewModel"/> passed in by the application layer.
/// </summary>
public partial class HostWindow : Window
{
    private static readonly ILogger Logger = LogProvider.GetLogger(typeof(HostWindow));

    public HostWindow(MainWindowViewModel viewModel)
    {
        DataContext = viewModel;

        // Close may be raised off the UI thread, so Hide is marshalled through the dispatcher;
        // hiding rather than closing keeps this instance reusable.
        viewModel.Close += (_, _) => Dispatcher.Invoke(Hide);

        // The window is reused, so the user clicking the X must Hide rather than Close, and any pending login must be
        // abandoned so a half-driven login cannot leak into the next open.
        Closing += (_, e) =>
        {
            e.Cancel = true;
            viewModel.CancelPendingLogin();

            Hide();
        };

        InitializeComponent();

        var detected = RevitThemeDetector.Detect();
        // Detection can return null when the theme cannot be read; the DefaultDarkMode flag takes
        // precedence over whatever was detected.
        var resolved = ThemeManager.Resolve(ThemeManager.ReadDefaultDarkModeFlag(), detected);

        Logger.Information("Theme resolved to {Resolved} (Revit reports {Detected}; DefaultDarkMode flag overrides detection)", resolved, detected);

        ThemeManager.Apply(this, resolved);
        // Seeds the view model with the initial theme so its dark-mode state starts out matching
        // what was applied.
        viewModel.IsDarkTheme = resolved == ThemeMode.Dark;
        // Requests may arrive from any thread, so the theme is applied on the window's dispatcher.
        viewModel.ThemeRequested += mode => Dispatcher.Invoke(() => ThemeManager.Apply(this, mode));
    }

    private void MainView_Loaded(object sender, RoutedEventArgs e)
    {
    }
}

/// <summary>
/// Best-effort reading of Revit's current UI theme via <see cref="Autodesk.Revit.UI.UIThemeManager.CurrentTheme"/>. Returns
/// <see langword="null"/> rather than throwing where the theme cannot be read.
/// </summary>
public static class RevitThemeDetector
{
    private static readonly ILogger Logger = LogProvider.GetLogger(typeof(RevitThemeDetector));

    public static ThemeMode? Detect()
    {
        try
        {
            // Any Revit theme other than Dark maps to Light.
            return Autodesk.Revit.UI.UIThemeManager.CurrentTheme == Autodesk.Revit.UI.UITheme.Dark ? ThemeMode.Dark : ThemeMode.Light;
        }
        catch (Exception exception)
        {
            Logger.Warning(exception, "Could not read the Revit UI theme");

            return null;
        }
    }
}
