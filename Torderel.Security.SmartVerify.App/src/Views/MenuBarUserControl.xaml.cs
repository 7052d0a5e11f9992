/*
 * Code-behind for the menu bar view; it only loads its XAML, and its behaviour comes through
 * bindings.
 */
using System.Windows.Controls;

namespace Torderel.Security.SmartVerify.App.Views
{
    /// <summary>
    /// Interaction logic for MenuBarUserControl.xaml
    /// </summary>
    public partial class MenuBarUserControl : UserControl
    {
        public MenuBarUserControl()
        {
            InitializeComponent();
        }
    }
}
