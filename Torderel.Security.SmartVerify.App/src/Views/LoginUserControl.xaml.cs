using System.Windows.Controls;

namespace Torderel.Security.SmartVerify.App.Views
{
    /// <summary>
    /// Interaction logic for LoginUserControl.xaml
    /// </summary>
    public partial class LoginUserControl : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML layout; it holds no logic.
        /// </summary>
        public LoginUserControl()
        {
            InitializeComponent();
        }
    }
}
