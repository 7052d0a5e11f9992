using System.Windows.Controls;

namespace Torderel.Security.SmartVerify.App.Views
{
    /// <summary>
    /// Interaction logic for LegalUserControl.xaml
    /// </summary>
    public partial class LegalUserControl : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML layout; it holds no logic.
        /// </summary>
        public LegalUserControl()
        {
            InitializeComponent();
        }
    }
}
