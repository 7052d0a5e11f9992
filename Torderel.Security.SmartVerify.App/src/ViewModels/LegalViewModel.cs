/*
 * The legal screen's view model: product name, version and copyright of the program.
 */
using Torderel.Security.SmartVerify.App.ViewModels.Common;
using Torderel.Security.SmartVerify.App.ViewModels.Contract;
using Torderel.Security.SmartVerify.Shared.Contract;

namespace Torderel.Security.SmartVerify.App.ViewModels
{
    /// <summary>
    /// View model of LegalUserControl.
    /// </summary>
    public class LegalViewModel : ViewModelBase, ILegalViewModel
    {
        public LegalViewModel(IAppSettingsService appSettingsService)
        {
            var fileVersionInfo = appSettingsService.FileVersionInfo;
            ProductName = fileVersionInfo.ProductName;
            Version = fileVersionInfo.FileVersion;
            Copyright = fileVersionInfo.LegalCopyright;
        }

        public string ProductName { get; }

        public string Version { get; }

        public string Copyright { get; }
    }
}
