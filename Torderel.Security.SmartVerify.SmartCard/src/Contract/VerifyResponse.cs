/*
 * Answer of ISmartCardService.Verify: an error state, whether the signature held, and the
 * exception of the Exception state.
 */
using System;

namespace Torderel.Security.SmartVerify.SmartCard.Contract
{
    public class VerifyResponse
    {
        public enum ErrorStateEnum
        {
            Successful,
            Exception
        }

        public VerifyResponse(ErrorStateEnum errorState, bool isVerified, Exception? exception = null)
        {
            ErrorState = errorState;
            IsVerified = isVerified;
            Exception = exception;
        }

        public override string ToString()
        {
            var stringBuilder = new System.Text.StringBuilder();

            stringBuilder.Append("\n\n");
            stringBuilder.Append("VerifyResponse:\n");
            stringBuilder.Append("\tErrorState = " + ErrorState.ToString() + "\n");
            stringBuilder.Append("\tIsVerified = " + IsVerified + "\n");
            stringBuilder.Append("\tException = " + Exception?.Message + "\n");

            return stringBuilder.ToString();
        }

        public ErrorStateEnum ErrorState { get; }

        public bool IsVerified { get; }

        public Exception? Exception { get; }
    }
}
