/*
 * Shell page whose constructor only loads its XAML-defined layout.
 */
namespace D_Judge;

public partial class AppShell : Shell
{
	public AppShell()
	{
		InitializeComponent();
    }
}
