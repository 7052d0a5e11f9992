/*
 * Code-behind for the configuration view; it only loads its XAML, and its data comes through
 * bindings.
 */
using System.Windows.Controls;

namespace Torderel.Security.SmartVerify.App.Views
{
    /// <summary>
    /// Interaction logic for ConfigurationUserControl.xaml
    /// </summary>
    public partial class ConfigurationUserControl : UserControl
    {
        public ConfigurationUserControl()
        {
            InitializeComponent();
        }
    }
}
