/*
 * The login screen's view model: signs in with the PIN typed into the PIN box, or, on a PIN-pad
 * reader, with the PIN typed on the reader, and shows a message for a failed sign-in.
 */
using System.Security;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Torderel.Security.SmartVerify.App.ViewModels.Commands;
using Torderel.Security.SmartVerify.App.ViewModels.Common;
using Torderel.Security.SmartVerify.App.ViewModels.Contract;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Utilities;

namespace Torderel.Security.SmartVerify.App.ViewModels
{
    /// <summary>
    /// View model of LoginUserControl.
    /// </summary>
    public class LoginViewModel : ViewModelBase, ILoginViewModel
    {
        private readonly ILogger<LoginViewModel> logger;
        private readonly ISmartCardServiceAdapter smartCardServiceAdapter;

        private string message;

        public LoginViewModel(
            ILogger<LoginViewModel> logger,
            ISmartCardServiceAdapter smartCardServiceAdapter,
            ICommandFactory commandFactory)
        {
            this.logger = logger;
            this.smartCardServiceAdapter = smartCardServiceAdapter;

            // The parameter is the PIN box; its SecurePassword is the PIN.
            LoginCommand = commandFactory.CreateAsync(parameter => LoginAsync((parameter as PasswordBox)?.SecurePassword));

            this.smartCardServiceAdapter.IsKeyPadReaderChanged += OnSmartCardServiceAdapterIsKeyPadReaderChanged;
        }

        /// <summary>
        /// Gets whether the PIN is typed on the card reader, so the PIN box is hidden.
        /// </summary>
        public bool IsKeyPadReader => smartCardServiceAdapter.IsKeyPadReader;

        public bool IsPinBoxVisible => !IsKeyPadReader;

        /// <summary>
        /// Gets the message of the last failed sign-in.
        /// </summary>
        public string Message
        {
            get => message;
            private set => SetProperty(ref message, value);
        }

        public ICommand LoginCommand { get; }

        /// <summary>
        /// Signs in with the PIN; on a PIN-pad reader the PIN is null, since it is typed on the
        /// reader. An empty PIN shows a message without calling the card.
        /// </summary>
        internal async Task LoginAsync(SecureString pin)
        {
            logger.LogInformation(nameof(LoginAsync));

            Message = string.Empty;
            if (IsKeyPadReader)
            {
                pin = null;
            }
            else if (pin.IsNullOrWhiteSpace())
            {
                Message = "Please enter your PIN.";
                return;
            }

            var authenticateResult = await smartCardServiceAdapter.AuthenticateAsync(pin, null).ConfigureAwait(true);
            Message = GetMessage(authenticateResult);
        }

        private void OnSmartCardServiceAdapterIsKeyPadReaderChanged(object sender, bool isKeyPadReader)
        {
            OnPropertyChanged(nameof(IsKeyPadReader));
            OnPropertyChanged(nameof(IsPinBoxVisible));
        }

        /// <summary>
        /// Gives one message per error state; none for a successful sign-in.
        /// </summary>
        private static string GetMessage(AuthenticateResult authenticateResult)
        {
            return authenticateResult.ErrorState switch
            {
                AuthenticateResult.ErrorStateEnum.Successful => string.Empty,
                AuthenticateResult.ErrorStateEnum.NoAuthenticationCertificate => "No authentication certificate was found on the smart card.",
                AuthenticateResult.ErrorStateEnum.MultipleAuthenticationCertificates => "More than one authentication certificate was found on the smart card.",
                AuthenticateResult.ErrorStateEnum.WrongKeyContainerName => "The key of the authentication certificate was not found on the smart card.",
                AuthenticateResult.ErrorStateEnum.SigningError => "The smart card could not sign.",
                AuthenticateResult.ErrorStateEnum.VerificationError => "The signature of the smart card could not be verified.",
                AuthenticateResult.ErrorStateEnum.AuthenticateFailure => "Sign-in failed. Please check your PIN.",
                AuthenticateResult.ErrorStateEnum.UserNameFailure => "The user name could not be read from the certificate.",
                AuthenticateResult.ErrorStateEnum.Exception => "An error occurred: " + authenticateResult.Message,
                _ => "Sign-in failed.",
            };
        }
    }
}
