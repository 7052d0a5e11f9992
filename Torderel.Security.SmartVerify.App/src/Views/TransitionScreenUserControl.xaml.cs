/*
 * Code-behind for the transition screen; it only loads its XAML, and its content comes through
 * bindings.
 */
using System.Windows.Controls;

namespace Torderel.Security.SmartVerify.App.Views
{
    /// <summary>
    /// Interaction logic for TransitionScreenUserControl.xaml
    /// </summary>
    public partial class TransitionScreenUserControl : UserControl
    {
        public TransitionScreenUserControl()
        {
            InitializeComponent();
        }
    }
}
