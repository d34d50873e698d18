/*
 * The app's Shell, built from its XAML markup by InitializeComponent.
 */
namespace SyvaRo;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
    }
}
