// A stand-in for BundledTheme of the MaterialDesignThemes package, which is not served on this
// machine; the real one is used on Windows, where it adds the theme's colour brushes. It holds only
// what App.xaml sets (BaseTheme, PrimaryColor, SecondaryColor), each enum with only the value set
// there, and adds no resources. The real package keeps PrimaryColor and SecondaryColor in the
// MaterialDesignColors namespace; only XAML names their values, so here they sit with the rest.
using System.Windows;

namespace MaterialDesignThemes.Wpf;

public enum BaseTheme { Light }

public enum PrimaryColor { Blue }

public enum SecondaryColor { Amber }

public class BundledTheme : ResourceDictionary
{
    public BaseTheme BaseTheme { get; set; }
    public PrimaryColor PrimaryColor { get; set; }
    public SecondaryColor SecondaryColor { get; set; }
}
