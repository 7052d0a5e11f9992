/*
 * The menu bar's view model: the signed-in user's name, the buttons for the overview,
 * configuration and legal screens, logout, and the update notice.
 */
namespace Torderel.Security.SmartVerify.App.ViewModels.Contract
{
    public interface IMenuBarViewModel
    {
    }
}
