/*
 * Selects between the two UI themes, light and dark.
 */
namespace WELROVO.BIM.Core.UI.Theming;

public enum ThemeMode
{
  Light,
  Dark
}
