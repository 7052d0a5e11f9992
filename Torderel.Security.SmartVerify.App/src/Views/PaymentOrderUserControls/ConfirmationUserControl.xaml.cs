/*
 * Code-behind for the payment order confirmation step; it only loads its XAML, and its data comes
 * through bindings.
 */
using System.Windows.Controls;

namespace Torderel.Security.SmartVerify.App.Views.PaymentOrderUserControls
{
    /// <summary>
    /// Interaction logic for ConfirmationUserControl.xaml
    /// </summary>
    public partial class ConfirmationUserControl : UserControl
    {
        public ConfirmationUserControl()
        {
            InitializeComponent();
        }
    }
}
