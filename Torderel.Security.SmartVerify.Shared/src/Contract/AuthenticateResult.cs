/*
 * Outcome of ISmartCardServiceAdapter.AuthenticateAsync: an error state, Successful when the user
 * is signed in, and for the Exception state the exception's message.
 */
namespace Torderel.Security.SmartVerify.Shared.Contract
{
    public class AuthenticateResult
    {
        public enum ErrorStateEnum
        {
            Successful,
            UserNameFailure,
            NoAuthenticationCertificate,
            MultipleAuthenticationCertificates,
            WrongKeyContainerName,
            SigningError,
            VerificationError,
            AuthenticateFailure,
            Exception
        }

        public AuthenticateResult(ErrorStateEnum errorState)
            : this(errorState, string.Empty)
        {
        }

        public AuthenticateResult(ErrorStateEnum errorState, string message)
        {
            ErrorState = errorState;
            Message = message;
        }

        public ErrorStateEnum ErrorState { get; }

        public string Message { get; }
    }
}
