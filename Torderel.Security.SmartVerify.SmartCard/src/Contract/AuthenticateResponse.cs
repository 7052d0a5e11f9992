/*
 * Answer of ISmartCardService.Authenticate: an error state, whether the login succeeded, the
 * certificate it used, the candidates when the card holds several authentication certificates,
 * and the exception of the Exception state.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Torderel.Security.SmartVerify.SmartCard.Contract
{
    public class AuthenticateResponse
    {
        public enum ErrorStateEnum
        {
            Successful,
            NoAuthenticationCertificate,
            MultipleAuthenticationCertificates,
            WrongKeyContainerName,
            SigningError,
            VerificationError,
            AuthenticateFailure,
            Exception
        }

        public AuthenticateResponse(ErrorStateEnum errorState, bool isAuthenticated, Exception? exception = null)
        {
            ErrorState = errorState;
            IsAuthenticated = isAuthenticated;
            Exception = exception;
        }

        /// <summary>
        /// isAuthenticated is null when the certificates are handed back for the caller to choose
        /// from.
        /// </summary>
        public AuthenticateResponse(ErrorStateEnum errorState, bool? isAuthenticated, X509Certificate2Collection? certificates, X509Certificate2? certificate = null)
        {
            ErrorState = errorState;
            IsAuthenticated = isAuthenticated == true;
            Certificates = certificates;
            Certificate = certificate;
        }

        public override string ToString()
        {
            var stringBuilder = new System.Text.StringBuilder();

            stringBuilder.Append("\n\n");
            stringBuilder.Append("AuthenticateResponse:\n");
            stringBuilder.Append("\tErrorState = " + ErrorState.ToString() + "\n");
            stringBuilder.Append("\tIsAuthenticated = " + IsAuthenticated + "\n");

            if (Certificate != null)
            {
                stringBuilder.Append("\tCertificate Thumbprint = " + Certificate.Thumbprint + "\n");
            }
            else
            {
                stringBuilder.Append("\tCertificate = null \n");
            }

            stringBuilder.Append("\tCertificates.Count = " + Certificates?.Count + "\n");
            stringBuilder.Append("\tException = " + Exception?.Message + "\n");

            return stringBuilder.ToString();
        }

        public ErrorStateEnum ErrorState { get; }

        public bool IsAuthenticated { get; }

        public X509Certificate2? Certificate { get; }

        public X509Certificate2Collection? Certificates { get; }

        public Exception? Exception { get; }
    }
}
