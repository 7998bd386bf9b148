/*
 * Displays the assembly version and the current year.
 */
using System.Windows;

namespace GalriNex.UI.Views;

public partial class AboutDialog
{
    public AboutDialog()
    {
        InitializeComponent();
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        VersionText.Text = version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "1.0.0";
        CopyrightYearRun.Text = DateTime.Now.Year.ToString();
    }
}
