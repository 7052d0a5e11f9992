/*
 * Keeps the user settings in memory and saves them as indented, camel-case JSON at a path whose
 * environment variables are expanded once, at construction. LoadAsync reads the file into a
 * UserSettings object and then copies its parts into the public SmartCards, LoggingSettings and
 * ProxySettings. SaveAsync copies those parts back the other way before it writes the file. The
 * proxy password is held as a SecureString in memory and is stored as Base64 text of data
 * encrypted with Windows DPAPI for the current user. Read, parse and write failures are logged,
 * not thrown.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Services.UserSettingsServiceDtos;
using Torderel.Security.SmartVerify.Utilities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Torderel.Security.SmartVerify.Shared.Services
{
    // Without the alias, SmartCard would name the namespace Torderel.Security.SmartVerify.SmartCard.
    using SmartCard = Torderel.Security.SmartVerify.Shared.Services.UserSettingsServiceDtos.SmartCard;

    public class UserSettingsService : IUserSettingsService
    {
        private readonly ILogger<UserSettingsService> logger;
        private readonly JsonSerializerOptions jsonSerializerOptions;
        /// <summary>
        /// The stored form of the settings. LoadAsync replaces it as a whole, and the Save helpers
        /// change it just before writing. Between those two calls, the public properties are the
        /// working copy.
        /// </summary>
        private UserSettings userSettings;
        private readonly string fileName;

        public UserSettingsService(ILogger<UserSettingsService> logger, IOptions<UserSettingsServiceOptions> options)
        {
            this.logger = logger;
            // For example, %APPDATA%\settings.json becomes the folder of the current user.
            // Environment variables changed after construction do not change the path.
            fileName = Environment.ExpandEnvironmentVariables(options.Value.FileName);
            // IgnoreNullValues leaves null properties out of the saved file. When reading, a null
            // JSON value does not overwrite a property's default.
            jsonSerializerOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                IgnoreNullValues = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            };
            // These defaults stay in use if LoadAsync is never called or if the file cannot be
            // read or parsed.
            userSettings = new UserSettings { Version = 1 };
            LoggingSettings = new LoggingSettings();
            ProxySettings = new SecureProxySettings();
            SmartCards = new ConcurrentDictionary<string, SmartCard>();
        }

        public SecureProxySettings ProxySettings { get; set; }

        public LoggingSettings LoggingSettings { get; set; }

        /// <summary>
        /// Keyed by the card serial number. The property has no setter, so callers keep the same
        /// instance, and LoadAsync clears and refills it in place.
        /// </summary>
        public ConcurrentDictionary<string, SmartCard> SmartCards { get; }

        public async Task LoadAsync()
        {
            logger.LogInformation(nameof(LoadAsync));
            try
            {
                await using var fs = File.OpenRead(fileName);
                var settings = await JsonSerializer.DeserializeAsync<UserSettings>(fs, jsonSerializerOptions).ConfigureAwait(true);
                // A file containing the JSON literal null deserializes to null and keeps the
                // defaults.
                userSettings = settings ?? userSettings;
                logger.LogInformation("User settings loaded successfully");
            }
            catch (JsonException jex)
            {
                logger.LogError(jex, "Exception on deserializing {0}", fileName);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception on loading user settings from: {0}", fileName);
            }

            // These calls run even when reading or parsing failed. The public properties are then
            // rebuilt from the last good userSettings or from the defaults, and any unsaved
            // changes in memory are lost.
            LoadSmartCardsDictionary();
            LoadLoggerSettings();
            LoadProxySettings();
        }

        public async Task SaveAsync()
        {
            logger.LogInformation(nameof(SaveAsync));

            // Copies the current public state into userSettings first, so that the file reflects
            // the latest changes.
            SaveSmartCardsDictionary();
            SaveLoggerSettings();
            SaveProxySettings();

            try
            {
                // Creates any missing folders on the path and does nothing if they already exist.
                Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                // File.Create truncates an existing file, so each save replaces the whole previous
                // content.
                await using var fs = File.Create(fileName);
                await JsonSerializer.SerializeAsync(fs, userSettings, jsonSerializerOptions).ConfigureAwait(true);
                logger.LogInformation("User settings saved successfully");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception on saving user settings to: {0}", fileName);
            }
        }

        /// <summary>
        /// ToList takes a snapshot of the cards present at this moment. The order of the values is
        /// not defined by ConcurrentDictionary.
        /// </summary>
        private void SaveSmartCardsDictionary() => userSettings.SmartCards = SmartCards.Values.ToList();

        private void LoadSmartCardsDictionary()
        {
            SmartCards.Clear();
            foreach (var smartCard in userSettings.SmartCards)
            {
                // TryAdd keeps the first card with a given serial number. A later card with the
                // same serial number is dropped without any message.
                _ = SmartCards.TryAdd(smartCard.SerialNumber, smartCard);
            }
        }

        private void LoadProxySettings()
        {
            // A new object is built and the old one is not changed. A caller that still holds the
            // previous ProxySettings instance keeps seeing the old values.
            var proxySettings = new SecureProxySettings()
            {
                UserName = userSettings.ProxySettings.UserName,
                BypassOnLocal = userSettings.ProxySettings.BypassOnLocal,
                Hostname = userSettings.ProxySettings.Hostname,
                Port = userSettings.ProxySettings.Port,
                UseProxy = userSettings.ProxySettings.UseProxy,
                UserPassword = Unprotect(userSettings.ProxySettings.UserPassword),
            };
            ProxySettings = proxySettings;
        }

        private void SaveProxySettings()
        {
            // The stored copy gets the encrypted, Base64-encoded password. If Protect fails, an
            // empty string is saved, so the next load returns an empty password.
            var proxySettings = new ProxySettings
            {
                UserName = ProxySettings.UserName,
                BypassOnLocal = ProxySettings.BypassOnLocal,
                Hostname = ProxySettings.Hostname,
                Port = ProxySettings.Port,
                UseProxy = ProxySettings.UseProxy,
                UserPassword = Protect(ProxySettings.UserPassword),
            };
            userSettings.ProxySettings = proxySettings;
        }

        /// <summary>
        /// Assigns the same reference without copying. Later edits to LoggingSettings also show up
        /// in userSettings.Logging.
        /// </summary>
        private void LoadLoggerSettings() => LoggingSettings = userSettings.Logging;

        private void SaveLoggerSettings() => userSettings.Logging = LoggingSettings;

        /// <summary>
        /// Returns the Base64 of the encrypted UTF-8 bytes, or an empty string when encryption
        /// fails.
        /// </summary>
        private string Protect(SecureString unprotectedPassword)
        {
            var protectedPassword = string.Empty;
            try
            {
                // The plain bytes are held in a disposable holder that is disposed when this scope
                // ends.
                using var unprotectedBytes = unprotectedPassword.ToUnprotectedBytesUtf8Decoded();
                // No extra entropy is passed. With CurrentUser scope, only the same Windows user
                // can decrypt the value.
                protectedPassword = Convert.ToBase64String(
                        ProtectedData.Protect(
                            unprotectedBytes.Values, null, DataProtectionScope.CurrentUser));
            }
            catch (ArgumentNullException aex)
            {
                logger.LogError(aex, "Protect password was not possible. Empty password ist used.");
            }
            catch (FormatException fex)
            {
                logger.LogError(fex, "Protect password was not possible. Empty password ist used.");
            }
            catch (CryptographicException cex)
            {
                logger.LogError(cex, "Protect password was not possible. Empty password ist used.");
            }
            catch (NotSupportedException nex)
            {
                logger.LogError(nex, "Protect password was not possible. Empty password ist used.");
            }
            catch (OutOfMemoryException oex)
            {
                logger.LogError(oex, "Protect password was not possible. Empty password ist used.");
            }
            catch (EncoderFallbackException eex)
            {
                logger.LogError(eex, "Protect password was not possible. Empty password ist used.");
            }

            return protectedPassword;
        }

        private SecureString Unprotect(string protectedPasswordBase64)
        {
            // This empty SecureString is what the method returns when the input is blank or when
            // any of the caught exceptions occurs.
            var unprotectedPassword = new SecureString();
            if (!string.IsNullOrWhiteSpace(protectedPasswordBase64))
            {
                try
                {
                    // FromBase64String throws FormatException on text that is not valid Base64.
                    // Unprotect throws CryptographicException for data protected under another
                    // user or on another machine.
                    var unprotectedByteArray = ProtectedData.Unprotect(Convert.FromBase64String(protectedPasswordBase64), null, DataProtectionScope.CurrentUser);
                    unprotectedPassword = unprotectedByteArray.ToSecureStringUtf8Encoded();
                }
                catch (ArgumentNullException aex)
                {
                    logger.LogError(aex, "Unprotect password was not possible. Empty password ist used.");
                }
                catch (FormatException fex)
                {
                    logger.LogError(fex, "Unprotect password was not possible. Empty password ist used.");
                }
                catch (CryptographicException cex)
                {
                    logger.LogError(cex, "Unprotect password was not possible. Empty password ist used.");
                }
                catch (NotSupportedException nex)
                {
                    logger.LogError(nex, "Unprotect password was not possible. Empty password ist used.");
                }
                catch (OutOfMemoryException oex)
                {
                    logger.LogError(oex, "Unprotect password was not possible. Empty password ist used.");
                }
                catch (DecoderFallbackException dfex)
                {
                    logger.LogError(dfex, "Unprotect password was not possible. Empty password ist used.");
                }
                catch (ArgumentException argex)
                {
                    logger.LogError(argex, "Unprotect password was not possible. Empty password ist used.");
                }
            }
            else
            {
                // A blank stored value is the normal case when no proxy password was set, so it is
                // logged as information rather than as an error.
                logger.LogInformation("Proxy Password empty.");
            }

            return unprotectedPassword;
        }
    }
}
