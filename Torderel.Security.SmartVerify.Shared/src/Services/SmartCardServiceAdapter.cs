/*
 * Wraps a smart card service and an interaction timeout service into one sign-in session that
 * offers PIN sign-in, text encryption, signing and password protection. Card-state, reader-mode
 * and timeout events from those services arrive at private handlers, which call DeAuthenticate.
 * DeAuthenticate disposes the held certificate and resets the session fields through
 * InitProperties. AuthenticateAsync is the only place that fills Certificate, UserName and
 * SerialNumber and starts the timeout timer. Each card call runs on the thread pool through
 * Task.Run and resumes on the captured context, so property changes made after those calls raise
 * their events there.
 */
using System;
using System.Security;
using System.Text.Json;
using System.Threading.Tasks;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos;
using Torderel.Security.SmartVerify.SmartCard.Contract;
using Torderel.Security.SmartVerify.Utilities;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography.X509Certificates;

namespace Torderel.Security.SmartVerify.Shared.Services;

/// <summary>
/// Holds at most one sign-in session at a time. Card failures reported through error states are
/// logged and turned into empty results or AuthenticateResult error values instead of exceptions.
/// The exceptions are unknown enum values, which throw in the event handlers and in the error
/// mapping.
/// </summary>
public class SmartCardServiceAdapter : IDisposable, ISmartCardServiceAdapter
{
    private readonly ILogger<SmartCardServiceAdapter> logger;

    private readonly ISmartCardService smartCardService;
    private readonly IInteractionTimeoutService interactionTimeoutService;

    /// <summary>
    /// These backing fields are compared in the setters below, so each Changed event fires only
    /// when the value really flips.
    /// </summary>
    private bool isAuthenticated;
    private bool isKeyPadReader;
    private bool isSmartCardInserted;

    /// <summary>
    /// Set by the first managed dispose, so a second Dispose call does not unsubscribe or dispose
    /// again.
    /// </summary>
    private bool isDisposed;

    public SmartCardServiceAdapter(
        ILogger<SmartCardServiceAdapter> logger,
        ISmartCardService smartCardService,
        IInteractionTimeoutService interactionTimeoutService)
    {
        this.logger = logger;

        this.smartCardService = smartCardService;
        this.interactionTimeoutService = interactionTimeoutService;

        // Each subscription here has a matching removal in Dispose(bool). The services keep these
        // delegates, which hold this instance, so both lists must stay in step.
        this.smartCardService.SmartCardStateChanged += OnSmartCardServiceSmartCardStateChanged;
        this.smartCardService.KeyboardModeChanged += OnSmartCardServiceKeyboardModeChanged;
        this.interactionTimeoutService.IsTimedOutChanged += OnInteractionTimeoutServiceIsTimedOutChanged;

        // Setting IsAuthenticated to false here raises no event, because the field already starts
        // as false.
        InitProperties();
    }

    public event EventHandler<bool> IsAuthenticatedChanged;
    public event EventHandler<bool> IsSmartCardInsertedChanged;
    public event EventHandler<bool> IsKeyPadReaderChanged;

    /// <summary>
    /// Has no change event and is refreshed only by InitProperties, that is, at construction and on
    /// each DeAuthenticate.
    /// </summary>
    public bool IsAvailable { get; private set; }

    public bool IsAuthenticated
    {
        get => isAuthenticated;
        private set
        {
            // For example, DeAuthenticate while already signed out leaves isAuthenticated false,
            // so IsAuthenticatedChanged is not raised a second time.
            if (!Equals(isAuthenticated, value))
            {
                isAuthenticated = value;
                IsAuthenticatedChanged?.Invoke(this, isAuthenticated);
            }
        }
    }

    public bool IsKeyPadReader
    {
        get => isKeyPadReader;
        private set
        {
            if (!Equals(isKeyPadReader, value))
            {
                isKeyPadReader = value;
                IsKeyPadReaderChanged?.Invoke(this, isKeyPadReader);
            }
        }
    }

    public bool IsSmartCardInserted
    {
        get => isSmartCardInserted;
        private set
        {
            if (!Equals(isSmartCardInserted, value))
            {
                isSmartCardInserted = value;
                IsSmartCardInsertedChanged?.Invoke(this, isSmartCardInserted);
            }
        }
    }

    public string UserName { get; private set; }

    public string SerialNumber { get; private set; }

    public X509Certificate2 Certificate { get; private set; }

    public async Task<AuthenticateResult> AuthenticateAsync(SecureString pin, X509Certificate2 certificate)
    {
        logger.LogInformation("AuthenticateAsync");

        // The certificate argument is only passed on to the card service. The certificate kept
        // afterwards is the one returned in the response.
        var authenticateResponse = await Task.Run(() => smartCardService.Authenticate(pin, certificate)).ConfigureAwait(true);
        AuthenticateResult authenticateResult;
        if (authenticateResponse.IsAuthenticated)
        {
            logger.LogInformation("Authenticated with PIN successful.");

            // The user name is fetched only after the PIN is accepted. If this call fails, the
            // session fields stay unchanged and UserNameFailure is returned, even though the PIN
            // was correct.
            var userNameResponse = await Task.Run(() => smartCardService.GetUserName()).ConfigureAwait(true);

            if (userNameResponse.ErrorState == UserNameResponse.ErrorStateEnum.Successful)
            {
                logger.LogInformation("Received certificate username successfully.");

                //Certificate disposed on deauthenticate.
                Certificate = authenticateResponse.Certificate;
                UserName = userNameResponse.UserName;
                // Reads from the certificate just stored, so Certificate must be assigned before
                // this line.
                SerialNumber = Certificate.SerialNumber;
                IsAuthenticated = true;
                // The timer starts only after a full success. When it later reports a timeout,
                // OnInteractionTimeoutServiceIsTimedOutChanged signs the user out.
                interactionTimeoutService.StartTimeoutTimer();
                authenticateResult = new AuthenticateResult(AuthenticateResult.ErrorStateEnum.Successful);
            }
            else
            {
                logger.LogError(userNameResponse.Exception, "Can't receive the certificate username. ErrorStateEnum: {0}",
                    userNameResponse.ErrorState);
                authenticateResult = new AuthenticateResult(AuthenticateResult.ErrorStateEnum.UserNameFailure);
            }
        }
        else
        {
            logger.LogWarning("Can't authenticate with PIN. ErrorStateEnum: {0}", authenticateResponse.ErrorState);
            // PIN failures are translated by CreateMappedErrorResponse, which throws for any state
            // it has no case for.
            authenticateResult = CreateMappedErrorResponse(authenticateResponse);
        }

        return authenticateResult;
    }

    public void DeAuthenticate()
    {
        logger.LogInformation("DeAuthenticate");

        // The certificate is disposed first because InitProperties only nulls Certificate. In the
        // reverse order the reference would be lost before disposal. Within InitProperties,
        // IsAuthenticatedChanged fires after Certificate and SerialNumber are cleared but before
        // UserName is cleared.
        TryDisposeCertificate();
        InitProperties();
    }

    public async Task<string> EncryptAsync(SecureString text, string pubCert)
    {
        logger.LogInformation("EncryptAsync");


        // An empty string is the only failure signal callers get from this method; no error state
        // is returned.
        var encryptedText = string.Empty;

        var encryptResponse = await Task.Run(() => smartCardService.Encrypt(text, pubCert)).ConfigureAwait(true);
        if (encryptResponse.ErrorState == EncryptResponse.ErrorStateEnum.Successful)
        {
            encryptedText = encryptResponse.Response;
            logger.LogInformation("Text encrypted successful.");
        }
        else
        {
            logger.LogError(encryptResponse.Exception, "Exception on encrypting text. ErrorStateEnum: {0}",
                encryptResponse.ErrorState);
        }

        return encryptedText;
    }

    public async Task<string> SignAsync(Response response)
    {
        logger.LogInformation("SignAsync");

        var signedText = string.Empty;

        // The signature covers these UTF-8 JSON bytes, produced with default serializer options,
        // not the Response object itself.
        var serializedJson = JsonSerializer.SerializeToUtf8Bytes(response);

        var signResponse = await Task.Run(() => smartCardService.Sign(serializedJson)).ConfigureAwait(true);
        if (signResponse.ErrorState == SignResponse.ErrorStateEnum.Successful)
        {
            signedText = signResponse.Response;
            logger.LogInformation("Text signed successful.");
        }
        else
        {
            logger.LogError(signResponse.Exception, "Exception on signing text. ErrorStateEnum: {0}",
                signResponse.ErrorState);
        }

        return signedText;
    }

    public async Task<string> EncryptPasswordAsync(SecureString plainPassword)
    {
        logger.LogInformation("EncryptPasswordAsync");

        var encryptedPassword = string.Empty;

        // IsNullOrWhiteSpace is an extension on SecureString. Blank input never reaches the card
        // and yields an empty string.
        if (plainPassword.IsNullOrWhiteSpace())
        {
            logger.LogInformation("Nothing encrypted, password was empty.");
        }
        else
        {
            var encryptPasswordResponse =
                await Task.Run(() => smartCardService.EncryptPassword(plainPassword)).ConfigureAwait(true);
            if (encryptPasswordResponse.ErrorState == EncryptPasswordResponse.ErrorStateEnum.Successful)
            {
                // The CMS bytes are returned as Base64, so for example bytes 01 02 03 become
                // "AQID". DecryptPasswordAsync reverses this with FromBase64String.
                encryptedPassword = Convert.ToBase64String(encryptPasswordResponse.EncryptedPasswordCms);
                logger.LogInformation("Password encrypted successfully.");
            }
            else
            {
                logger.LogError(encryptPasswordResponse.Exception, "Exception on encrypt password. ErrorStateEnum: {0}",
                    encryptPasswordResponse.ErrorState);
            }
        }
        return encryptedPassword;
    }

    public async Task<SecureString> DecryptPasswordAsync(string base64EncodedEncryptedPassword)
    {
        logger.LogInformation("DecryptPasswordAsync");

        // This empty SecureString is returned for blank input, a card failure or malformed Base64.
        // Callers therefore get an empty value on those paths rather than an exception.
        var password = new SecureString();
        if (string.IsNullOrWhiteSpace(base64EncodedEncryptedPassword))
        {
            logger.LogInformation("Nothing decrypted, password was empty.");
        }
        else
        {
            try
            {
                // Malformed text such as "abc", whose length is not a multiple of four, throws
                // FormatException, which is caught below and logged.
                var encryptedPassword = Convert.FromBase64String(base64EncodedEncryptedPassword);
                var decryptPasswordResponse =
                    await Task.Run(() => smartCardService.DecryptPassword(encryptedPassword)).ConfigureAwait(true);
                if (decryptPasswordResponse.ErrorState == DecryptPasswordResponse.ErrorStateEnum.Successful)
                {
                    password = decryptPasswordResponse.Password;
                    logger.LogInformation("Password decrypted successful.");
                }
                else
                {
                    logger.LogError(decryptPasswordResponse.Exception, "Exception on decrypt password error. ErrorStateEnum: {0}",
                        decryptPasswordResponse.ErrorState);
                }
            }
            catch (FormatException exception)
            {
                logger.LogError(exception, "Saved encrypted password has wrong format.");
            }
        }

        return password;
    }

    public void Dispose()
    {
        logger.LogInformation("Dispose");

        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // With disposing false nothing runs, since only managed subscriptions and the certificate
        // are released.
        if (disposing && !isDisposed)
        {
            smartCardService.SmartCardStateChanged -= OnSmartCardServiceSmartCardStateChanged;
            smartCardService.KeyboardModeChanged -= OnSmartCardServiceKeyboardModeChanged;
            interactionTimeoutService.IsTimedOutChanged -= OnInteractionTimeoutServiceIsTimedOutChanged;

            TryDisposeCertificate();
            isDisposed = true;
        }
    }

    private void TryDisposeCertificate()
    {
        // Also works when no certificate is held. Nulling the field afterwards keeps a later call
        // from disposing the same object twice.
        Certificate?.Dispose();
        Certificate = null;
    }

    private void InitProperties()
    {
        // Availability is re-read from the card service on every reset, not cached from
        // construction.
        IsAvailable = smartCardService.IsSiPaAvailable;
        Certificate = null;
        SerialNumber = string.Empty;
        IsAuthenticated = false;
        UserName = string.Empty;
    }

    /// <summary>
    /// DeAuthenticate runs before IsSmartCardInserted is updated, so IsSmartCardInsertedChanged
    /// subscribers already see a cleared session. Removed and Terminated both count as not
    /// inserted.
    /// </summary>
    private void OnSmartCardServiceSmartCardStateChanged(object sender, SmartCardState state)
    {
        logger.LogInformation("SmartCardState changed to: {0}", state);
        switch (state)
        {
            case SmartCardState.Removed:
            case SmartCardState.Terminated:
                DeAuthenticate();
                IsSmartCardInserted = false;
                break;
            // Card present but not signed in: any insert or change of card drops the session, so
            // a new card never inherits the previous user's certificate.
            case SmartCardState.Inserted:
            case SmartCardState.Changed:
                DeAuthenticate();
                IsSmartCardInserted = true;
                break;
            default:
                logger.LogError("Unknown SmartCardState: {0}", state);
                // The exception leaves this handler and propagates into whichever code in the card
                // service raised the event.
                throw new ArgumentOutOfRangeException(nameof(state), state, null);
        }
    }

    /// <summary>
    /// DeAuthenticate again runs before IsKeyPadReader changes. StateUnknown is treated like
    /// InternalPin, meaning no keypad.
    /// </summary>
    private void OnSmartCardServiceKeyboardModeChanged(object sender, KeyboardMode keyboardMode)
    {
        logger.LogInformation("KeyboardMode changed to: {0}", keyboardMode);
        switch (keyboardMode)
        {
            case KeyboardMode.StateUnknown:
            case KeyboardMode.InternalPin:
                // Any change of reader mode signs the user out, including a change to ExternalPin,
                // so the PIN is always entered again on the reader now in use.
                DeAuthenticate();
                IsKeyPadReader = false;
                break;

            case KeyboardMode.ExternalPin:
                DeAuthenticate();
                IsKeyPadReader = true;
                break;

            default:
                logger.LogError("Unknown KeyboardMode: {0}", keyboardMode);
                throw new ArgumentOutOfRangeException(nameof(keyboardMode), keyboardMode, null);
        }
    }

    private void OnInteractionTimeoutServiceIsTimedOutChanged(object sender, bool isTimedOut)
    {
        // Only a change to timed out signs the user out; a change back to false is ignored.
        if (isTimedOut)
        {
            DeAuthenticate();
        }
    }

    /// <summary>
    /// Maps each named failure one to one onto the AuthenticateResult value of the same name.
    /// </summary>
    private static AuthenticateResult CreateMappedErrorResponse(AuthenticateResponse authenticateResponse)
    {
        AuthenticateResult response;
        switch (authenticateResponse.ErrorState)
        {
            case AuthenticateResponse.ErrorStateEnum.NoAuthenticationCertificate:
                response = new AuthenticateResult(AuthenticateResult.ErrorStateEnum.NoAuthenticationCertificate);
                break;
            case AuthenticateResponse.ErrorStateEnum.MultipleAuthenticationCertificates:
                response = new AuthenticateResult(AuthenticateResult.ErrorStateEnum.MultipleAuthenticationCertificates);
                break;
            case AuthenticateResponse.ErrorStateEnum.WrongKeyContainerName:
                response = new AuthenticateResult(AuthenticateResult.ErrorStateEnum.WrongKeyContainerName);
                break;
            case AuthenticateResponse.ErrorStateEnum.SigningError:
                response = new AuthenticateResult(AuthenticateResult.ErrorStateEnum.SigningError);
                break;
            case AuthenticateResponse.ErrorStateEnum.VerificationError:
                response = new AuthenticateResult(AuthenticateResult.ErrorStateEnum.VerificationError);
                break;
            case AuthenticateResponse.ErrorStateEnum.AuthenticateFailure:
                response = new AuthenticateResult(AuthenticateResult.ErrorStateEnum.AuthenticateFailure);
                break;
            case AuthenticateResponse.ErrorStateEnum.Exception:
                // Passes the exception message along, or an empty string when the response carries
                // no exception.
                var exceptionMessage = authenticateResponse.Exception != null
                    ? authenticateResponse.Exception.Message
                    : string.Empty;
                response = new AuthenticateResult(AuthenticateResult.ErrorStateEnum.Exception, exceptionMessage);
                break;
            default:
                // Any state not listed throws, so each new value added to
                // AuthenticateResponse.ErrorStateEnum needs a case here.
                throw new ArgumentOutOfRangeException(
                    nameof(authenticateResponse.ErrorState),
                    authenticateResponse.ErrorState,
                    "Error enum value unsupported.");
        }

        return response;
    }
}
