/*
 * The legal screen's view model: product name, version and copyright.
 */
namespace Torderel.Security.SmartVerify.App.ViewModels.Contract
{
    public interface ILegalViewModel
    {
    }
}
