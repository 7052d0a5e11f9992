/*
 * The login screen's view model: signs in with the smart card's PIN.
 */
namespace Torderel.Security.SmartVerify.App.ViewModels.Contract
{
    public interface ILoginViewModel
    {
    }
}
