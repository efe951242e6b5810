/*
 * Resource dictionary whose XAML loads in its constructor; Instance shares one copy.
 */
using System.Windows;

namespace WELROVO.BIM.Core.Resources
{
  public partial class Styles : ResourceDictionary
  {
    public static Styles Instance { get; } = new Styles();
    public Styles()
    {
      InitializeComponent();
    }
  }
}
