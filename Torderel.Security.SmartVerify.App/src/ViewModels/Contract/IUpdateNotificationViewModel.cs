/*
 * The update notice shown in the menu bar while a newer version is offered.
 */
using System.Threading.Tasks;

namespace Torderel.Security.SmartVerify.App.ViewModels.Contract
{
    public interface IUpdateNotificationViewModel
    {
        /// <summary>
        /// Asks for an update notice when the update check is enabled.
        /// </summary>
        Task LoadAsync();
    }
}
