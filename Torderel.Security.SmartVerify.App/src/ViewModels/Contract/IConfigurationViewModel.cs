/*
 * The configuration screen's view model: proxy settings, default log level and log folder.
 */
namespace Torderel.Security.SmartVerify.App.ViewModels.Contract
{
    public interface IConfigurationViewModel
    {
        /// <summary>
        /// Fills the screen's fields from the user settings; edits reach them only through Save.
        /// </summary>
        void Show();

        /// <summary>
        /// Hands the proxy of the user settings to IHttpClientService.
        /// </summary>
        void ApplyProxySettings();
    }
}
