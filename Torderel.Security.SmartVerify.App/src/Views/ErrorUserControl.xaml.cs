using System.Windows.Controls;

namespace Torderel.Security.SmartVerify.App.Views
{
    /// <summary>
    /// Interaction logic for ErrorUserControl.xaml
    /// </summary>
    public partial class ErrorUserControl : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML layout; it holds no logic.
        /// </summary>
        public ErrorUserControl()
        {
            InitializeComponent();
        }
    }
}
