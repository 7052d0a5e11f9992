/*
 * Adapter over a smart card. It reports card, reader and login state through flags, each with a
 * matching change event. It exposes the card's user name, serial number and authentication
 * certificate. It offers PIN authentication, encryption, signing of a server response, and
 * password encryption and decryption. PINs, plain text and clear passwords pass in as
 * SecureString, while encrypted and signed results come back as strings.
 */
using System;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Torderel.Security.SmartVerify.Shared.Contract
{
    /// <summary>
    /// Interface with the essential functions to get a smart card for authentication or signature purposes
    /// </summary>
    public interface ISmartCardServiceAdapter
    {
        /// <summary>
        /// Determines if a smart card is available
        /// </summary>
        bool IsAvailable { get; }

        /// <summary>
        /// Determines if the user is authenticated using a smart card. Returns true, if the pin entered was valid.
        /// </summary>
        bool IsAuthenticated { get; }

        /// <summary>
        /// Determines a smart card is inserted
        /// </summary>
        bool IsSmartCardInserted { get; }

        /// <summary>
        /// Determines if a keypad reader was found
        /// </summary>
        bool IsKeyPadReader { get; }

        /// <summary>
        /// Gets the username of a smart card
        /// </summary>
        string UserName { get; }

        /// <summary>
        /// Gets the serial number of a smart card
        /// </summary>
        string SerialNumber { get; }

        /// <summary>
        /// Gets the certificate used for authentication
        /// </summary>
        X509Certificate2 Certificate { get; }

        /// <summary>
        /// Occurs when Authenticated flag changed 
        /// </summary>
        event EventHandler<bool> IsAuthenticatedChanged;

        /// <summary>
        /// Occurs when SmartCardInserted flag changed 
        /// </summary>
        event EventHandler<bool> IsSmartCardInsertedChanged;

        /// <summary>
        /// Occurs when Keypad flag changed 
        /// </summary>
        event EventHandler<bool> IsKeyPadReaderChanged;

        /// <summary>
        /// Authenticate against the smart card
        /// </summary>
        /// <param name="pin">pin to unlock the private key</param>
        /// <param name="certificate">the client certificate that should be used</param>
        Task<AuthenticateResult> AuthenticateAsync(SecureString pin, X509Certificate2 certificate);

        /// <summary>
        /// Counterpart to AuthenticateAsync; it is synchronous and returns nothing.
        /// </summary>
        void DeAuthenticate();

        /// <summary>
        /// Takes the text as a SecureString and the public certificate as a string, and returns the
        /// encrypted result as a string.
        /// </summary>
        Task<string> EncryptAsync(SecureString text, string pubCert);

        /// <summary>
        /// Signs a Response from the TmsRestApiServiceDtos namespace, named in full here, and
        /// returns the signature as a string.
        /// </summary>
        Task<string> SignAsync(Services.TmsRestApiServiceDtos.Response response);

        /// <summary>
        /// Pairs with DecryptPasswordAsync below: one turns a SecureString into a string, the other
        /// turns a string back into a SecureString.
        /// </summary>
        Task<string> EncryptPasswordAsync(SecureString plainPassword);

        Task<SecureString> DecryptPasswordAsync(string base64EncodedEncryptedPassword);
    }
}
