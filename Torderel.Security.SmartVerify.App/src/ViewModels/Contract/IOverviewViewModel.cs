/*
 * The overview screen's view model: the pending transactions, kept up to date while signed in.
 */
namespace Torderel.Security.SmartVerify.App.ViewModels.Contract
{
    public interface IOverviewViewModel
    {
    }
}
