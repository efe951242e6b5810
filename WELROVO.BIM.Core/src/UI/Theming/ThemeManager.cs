using System;
using System.Windows;
using WELROVO.BIM.Core.Utility;

namespace WELROVO.BIM.Core.UI.Theming
{
    /// <summary>
    /// Applies a resolved theme to a plugin's root host element.
    ///
    /// The MaterialDesign theme dictionary and the theme tokens dictionary are
    /// swapped as a pair. Any previously applied dictionaries carrying the
    /// marker key are removed before the new pair is added, so keys are only
    /// ever live from one theme at a time.
    /// </summary>
    public static class ThemeManager
    {
        private const string MarkerKey = "Theme.Marker";

        /// <summary>
        /// Raised after <see cref="Apply"/> completes, passing the applied mode.
        /// </summary>
        public static event Action<ThemeMode>? ThemeChanged;

        /// <summary>
        /// The theme applied by the most recent <see cref="Apply"/> call.
        /// Defaults to <see cref="ThemeMode.Dark"/> before the first apply.
        /// </summary>
        public static ThemeMode CurrentTheme { get; private set; } = ThemeMode.Dark;

        /// <summary>
        /// Reads the global <c>DefaultDarkMode</c> flag, falling back to true
        /// (dark) when it can't be read or isn't a valid bool.
        /// </summary>
        public static bool ReadDefaultDarkModeFlag()
        {
            try
            {
                // Any exception from reading settings is treated like a missing value and gives
                // dark.
                return ParseDefaultDarkMode(SettingsConfig.GetValue("DefaultDarkMode"));
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Pure parse helper behind <see cref="ReadDefaultDarkModeFlag"/>:
        /// missing or invalid input means dark.
        /// </summary>
        public static bool ParseDefaultDarkMode(string? raw) =>
            !bool.TryParse(raw, out var parsed) || parsed;

        /// <summary>
        /// Resolves the theme from the global flag alone;
        /// <paramref name="hostDetected"/> is not used.
        /// </summary>
        public static ThemeMode Resolve(bool defaultDarkFlag, ThemeMode? hostDetected) =>
            defaultDarkFlag ? ThemeMode.Dark : ThemeMode.Light;

        /// <summary>
        /// Swaps the MaterialDesign theme and theme tokens dictionaries for
        /// <paramref name="mode"/> on <paramref name="root"/>.
        /// </summary>
        public static void Apply(FrameworkElement root, ThemeMode mode)
        {
            var merged = root.Resources.MergedDictionaries;
            // Walk backwards so RemoveAt does not shift entries that are still to be checked.
            for (var i = merged.Count - 1; i >= 0; i--)
            {
                // Only dictionaries holding the marker key are removed; other merged dictionaries
                // on the root stay in place and keep their order.
                if (merged[i].Contains(MarkerKey))
                    merged.RemoveAt(i);
            }

            // The dictionaries live in the shared welrovo-bim-core assembly, not
            // in the executing host plugin, so the pack URI names that
            // assembly explicitly.
            merged.Add(LoadThemeDictionary($"MaterialDesignTheme.{mode}.xaml"));
            // Tokens are added after the MaterialDesign dictionary, so on any duplicate key the
            // token value wins, since later merged dictionaries take precedence.
            merged.Add(LoadThemeDictionary($"ThemeTokens.{mode}.xaml"));
            // CurrentTheme is set only after both loads succeed; a failed load leaves the old
            // value and raises no event.
            CurrentTheme = mode;
            ThemeChanged?.Invoke(mode);
        }

        /// <summary>
        /// Each call builds a new dictionary, so repeated applies never share instances between
        /// roots.
        /// </summary>
        private static ResourceDictionary LoadThemeDictionary(string fileName) =>
            new()
            {
                Source = new Uri(
                    $"pack://application:,,,/welrovo-bim-core;component/Resources/Themes/{fileName}",
                    UriKind.Absolute),
            };
    }
}
