/*
 * Code-behind for the overview screen; it only loads its XAML, and its data comes through
 * bindings.
 */
using System.Windows.Controls;

namespace Torderel.Security.SmartVerify.App.Views
{
    /// <summary>
    /// Interaction logic for OverviewUserControl.xaml
    /// </summary>
    public partial class OverviewUserControl : UserControl
    {
        public OverviewUserControl()
        {
            InitializeComponent();
        }
    }
}
