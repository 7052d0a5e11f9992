/*
 * Answer of ISmartCardService.DecryptPassword: an error state, the plain password as a
 * SecureString (empty on failure) and the exception of the DecryptionError state.
 */
using System;
using System.Security;

namespace Torderel.Security.SmartVerify.SmartCard.Contract
{
    public class DecryptPasswordResponse
    {
        public enum ErrorStateEnum
        {
            Successful,
            DecryptionError
        }

        public DecryptPasswordResponse(ErrorStateEnum errorState, SecureString password, Exception? exception = null)
        {
            ErrorState = errorState;
            Password = password;
            Exception = exception;
        }

        public override string ToString()
        {
            var stringBuilder = new System.Text.StringBuilder();

            stringBuilder.Append("\n\n");
            stringBuilder.Append("DecryptPasswordResponse:\n");
            stringBuilder.Append("\tErrorState = " + ErrorState.ToString() + "\n");
            stringBuilder.Append("\tException = " + Exception?.Message + "\n");

            return stringBuilder.ToString();
        }

        public ErrorStateEnum ErrorState { get; }

        public SecureString Password { get; }

        public Exception? Exception { get; }
    }
}
