/*
 * Answer of ISmartCardService.GetUserName: an error state, the common name of the
 * authentication certificate (empty on failure) and the exception of the Exception state.
 */
using System;

namespace Torderel.Security.SmartVerify.SmartCard.Contract
{
    public class UserNameResponse
    {
        public enum ErrorStateEnum
        {
            Successful,
            NoAuthenticationCertificate,
            MultipleAuthenticationCertificates,
            WrongKeyContainerName,
            Exception
        }

        public UserNameResponse(ErrorStateEnum errorState, string userName, Exception? exception = null)
        {
            ErrorState = errorState;
            UserName = userName;
            Exception = exception;
        }

        public override string ToString()
        {
            var stringBuilder = new System.Text.StringBuilder();

            stringBuilder.Append("\n\n");
            stringBuilder.Append("UserNameResponse:\n");
            stringBuilder.Append("\tErrorState = " + ErrorState.ToString() + "\n");
            stringBuilder.Append("\tUserName = " + UserName + "\n");
            stringBuilder.Append("\tException = " + Exception?.Message + "\n");

            return stringBuilder.ToString();
        }

        public ErrorStateEnum ErrorState { get; }

        public string UserName { get; }

        public Exception? Exception { get; }
    }
}
