/*
 * Shell subclass whose constructor only loads its generated XAML content.
 */
using LANBEVIA.Views;

namespace LANBEVIA.App;

public partial class AppShell : Microsoft.Maui.Controls.Shell
{
    public AppShell()
    {
        InitializeComponent();
    }
}
