/*
 * Answer of ISmartCardService.EncryptPassword: an error state, the CMS envelope of the password
 * (empty on failure) and the exception of the failed stage.
 */
using System;

namespace Torderel.Security.SmartVerify.SmartCard.Contract
{
    public class EncryptPasswordResponse
    {
        public enum ErrorStateEnum
        {
            Successful,
            NoAuthenticationCertificate,
            MultipleAuthenticationCertificates,
            NoCryptCertificate,
            MultipleCryptCertificates,
            WrongKeyContainerName,
            DifferentUserIdsInKeyContainerNames,
            EncryptionError,
            Exception
        }

        public EncryptPasswordResponse(ErrorStateEnum errorState, byte[] encryptedPasswordCms, Exception? exception = null)
        {
            ErrorState = errorState;
            EncryptedPasswordCms = encryptedPasswordCms;
            Exception = exception;
        }

        public override string ToString()
        {
            var stringBuilder = new System.Text.StringBuilder();

            stringBuilder.Append("\n\n");
            stringBuilder.Append("EncryptPasswordResponse:\n");
            stringBuilder.Append("\tErrorState = " + ErrorState.ToString() + "\n");
            stringBuilder.Append("\tEncryptedPasswordCms.Length = " + EncryptedPasswordCms?.Length + "\n");
            stringBuilder.Append("\tException = " + Exception?.Message + "\n");

            return stringBuilder.ToString();
        }

        public ErrorStateEnum ErrorState { get; }

        public byte[] EncryptedPasswordCms { get; }

        public Exception? Exception { get; }
    }
}
