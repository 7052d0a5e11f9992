/*
 * Answer of ISmartCardService.Sign and input of Verify: an error state, the Base64 encoded signed
 * CMS (empty on failure) and the exception of the failed stage.
 */
using System;

namespace Torderel.Security.SmartVerify.SmartCard.Contract
{
    public class SignResponse
    {
        public enum ErrorStateEnum
        {
            Successful,
            NoAuthenticationCertificate,
            MultipleAuthenticationCertificates,
            WrongKeyContainerName,
            SigningError,
            Exception
        }

        public SignResponse(ErrorStateEnum errorState, string response, Exception? exception = null)
        {
            ErrorState = errorState;
            Response = response;
            Exception = exception;
        }

        public override string ToString()
        {
            var stringBuilder = new System.Text.StringBuilder();

            stringBuilder.Append("\n\n");
            stringBuilder.Append("SignResponse:\n");
            stringBuilder.Append("\tErrorState = " + ErrorState.ToString() + "\n");
            stringBuilder.Append("\tResponse = " + Response + "\n");
            stringBuilder.Append("\tException = " + Exception?.Message + "\n");

            return stringBuilder.ToString();
        }

        public ErrorStateEnum ErrorState { get; }

        public string Response { get; }

        public Exception? Exception { get; }
    }
}
