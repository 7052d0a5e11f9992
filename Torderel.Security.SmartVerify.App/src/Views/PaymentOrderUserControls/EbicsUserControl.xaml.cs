/*
 * Code-behind for the payment order EBICS step; it only loads its XAML, and its data comes through
 * bindings.
 */
using System.Windows.Controls;

namespace Torderel.Security.SmartVerify.App.Views.PaymentOrderUserControls
{
    /// <summary>
    /// Interaction logic for EbicsUserControl.xaml
    /// </summary>
    public partial class EbicsUserControl : UserControl
    {
        public EbicsUserControl()
        {
            InitializeComponent();
        }
    }
}
