/*
 * Smart card work for SmartVerify: PIN login, the user's name, CMS signing and verification, and
 * CMS encryption and decryption of passwords and text. Every operation answers with a response
 * object carrying an error state.
 */
using System;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace Torderel.Security.SmartVerify.SmartCard.Contract
{
    public interface ISmartCardService : IDisposable
    {
        /// <summary>
        /// True when the SiPa host program is installed in a suitable version.
        /// </summary>
        bool IsSiPaAvailable { get; }

        UserNameResponse GetUserName();

        EncryptPasswordResponse EncryptPassword(SecureString password);

        DecryptPasswordResponse DecryptPassword(byte[] encryptedPasswordCms);

        EncryptResponse Encrypt(SecureString text, string pubCert);

        SignResponse Sign(byte[] dataToSign);

        VerifyResponse Verify(SignResponse signResponse);

        /// <summary>
        /// Logs in with the PIN, null when it is typed on the reader's PIN pad.
        /// </summary>
        AuthenticateResponse Authenticate(SecureString pin, X509Certificate2? certificate);

        event EventHandler<SmartCardState>? SmartCardStateChanged;

        event EventHandler<KeyboardMode>? KeyboardModeChanged;
    }
}
