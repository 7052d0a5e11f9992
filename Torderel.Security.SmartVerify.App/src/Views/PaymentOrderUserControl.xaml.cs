/*
 * Code-behind for the payment order view; it only loads its XAML, and its data comes through
 * bindings.
 */
using System.Windows.Controls;

namespace Torderel.Security.SmartVerify.App.Views
{
    /// <summary>
    /// Interaction logic for PaymentOrderUserControl.xaml
    /// </summary>
    public partial class PaymentOrderUserControl : UserControl
    {
        public PaymentOrderUserControl()
        {
            InitializeComponent();
        }
    }
}
