using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Services.UserSettingsServiceDtos;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Security;
using System.Threading.Tasks;

namespace Torderel.Security.SmartVerify.Shared.Services
{
	// Without the alias, SmartCard would name the namespace Torderel.Security.SmartVerify.SmartCard.
	using SmartCard = Torderel.Security.SmartVerify.Shared.Services.UserSettingsServiceDtos.SmartCard;

	/// <summary>
	/// Provides encrypt, save, and load service for the EBICS password that is associated with a specific EBICS ID on a Smart Card.
	/// </summary>
	public class EbicsPasswordService : IEbicsPasswordService
	{
		private readonly ILogger<EbicsPasswordService> logger;
		private readonly IUserSettingsService userSettingsService;
		private readonly ISmartCardServiceAdapter smartCardServiceAdapter;

		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="EbicsPasswordService"/> class.
		/// </summary>
		/// <param name="logger">The logging interface.</param>
		/// <param name="userSettingsService">User Settings Service.</param>
		/// <param name="smartCardServiceAdapter">Smart Card Service adapter.</param>
		public EbicsPasswordService(ILogger<EbicsPasswordService> logger, IUserSettingsService userSettingsService, ISmartCardServiceAdapter smartCardServiceAdapter)
		{
			this.logger = logger;
			this.userSettingsService = userSettingsService;
			this.smartCardServiceAdapter = smartCardServiceAdapter;
		}
		#endregion

		#region IEbicsPasswordService Members
		/// <summary>
		/// Encrypt the given password and store it.
		/// </summary>
		/// <param name="ebicsId">EBICS ID.</param>
		/// <param name="ebicsName">EBICS name.</param>
		/// <param name="password">EBICS password.</param>
		public async Task SavePasswordAsync(string ebicsId, string ebicsName, SecureString password)
		{
			logger.LogInformation("{0} EBICS ID: {1}", nameof(this.SavePasswordAsync), ebicsId);

			// The password is encrypted by the card before the serial number is read, so both come
			// from the same card session.
			var encryptedPassword = await this.smartCardServiceAdapter.EncryptPasswordAsync(password).ConfigureAwait(true);
			var smartCardId = this.smartCardServiceAdapter.SerialNumber;

			// The settings lookup and update run on a worker thread; ConfigureAwait(true) resumes
			// on the caller's context afterwards.
			await Task.Run(() => this.SavePassword(ebicsId, ebicsName, smartCardId, encryptedPassword)).ConfigureAwait(true);
		}

		/// <summary>
		/// Load the encrypted password from persistence.
		/// </summary>
		/// <param name="ebicsId">EBICS ID.</param>
		/// <returns>The encrypted EBICS password for the specified EBICS ID.</returns>
		public async Task<string> GetEncryptedPasswordAsync(string ebicsId)
		{
			logger.LogInformation("{0} EBICS ID: {1}", nameof(this.GetEncryptedPasswordAsync), ebicsId);
			return await Task.Run(() => this.GetEncryptedPassword(ebicsId)).ConfigureAwait(true);
		}

		/// <summary>
		/// Decrypt the given password.
		/// </summary>
		/// <param name="encryptedPassword">Encrypted password to decrypt.</param>
		/// <returns>the EBICS password.</returns>
		public async Task<SecureString> DecryptPasswordAsync(string encryptedPassword)
		{
			logger.LogInformation(nameof(this.DecryptPasswordAsync));

			SecureString password = new SecureString();
			// A null or empty value means no stored password and returns an empty SecureString without
			// calling the card.
			if (!string.IsNullOrEmpty(encryptedPassword))
			{
				password = await this.smartCardServiceAdapter.DecryptPasswordAsync(encryptedPassword).ConfigureAwait(true);
			}

			return password;
		}

		/// <summary>
		/// Deletes the entry for the associated EBICS ID.
		/// </summary>
		/// <param name="ebicsId">EBICS ID.</param>
		public async Task DeletePasswordAsync(string ebicsId)
		{
			logger.LogInformation("{0} EBICS ID: {1}", nameof(this.DeletePasswordAsync), ebicsId);

			await Task.Run(() => this.DeletePassword(ebicsId)).ConfigureAwait(true);
		}
		#endregion

		#region Private Methods
		private void DeletePassword(string ebicsId)
		{
			// Only the first card holding this EBICS ID loses its entry; entries under the same ID
			// on other cards remain.
			foreach (SmartCard card in this.userSettingsService.SmartCards.Values)
			{
				// object.Equals compares the IDs as strings and treats two nulls as a match.
				EbicsPassword ebicsPassword = card.Passwords.EbicsPasswords.FirstOrDefault(x => object.Equals(x.EbicsId, ebicsId));
				if (ebicsPassword != null)
				{
					card.Passwords.EbicsPasswords.Remove(ebicsPassword);
					break;
				}
			}
		}

		private void SavePassword(string ebicsId, string ebicsName, string smartCardId, string encryptedPassword)
		{
			// Entries are keyed by card serial number, so the same EBICS ID can hold a different
			// encrypted password on each card.
			if (this.userSettingsService.SmartCards.TryGetValue(smartCardId, out SmartCard smartCard))
			{
				// Smart card exists.
				var ebicsPassword = smartCard.Passwords.EbicsPasswords.FirstOrDefault(x => object.Equals(x.EbicsId, ebicsId));
				// An existing entry only gets its encrypted password replaced; the stored EBICS
				// name stays as first saved.
				if (ebicsPassword != null)
				{
					// Update entry.
					ebicsPassword.EncryptedPassword = encryptedPassword;
				}
				else
				{
					// Add new entry.
					smartCard.Passwords.EbicsPasswords.Add(CreateEbicsPassword(ebicsId, ebicsName, encryptedPassword));
				}
			}
			else
			{
				// Add smart card.
				this.userSettingsService.SmartCards.TryAdd(
						smartCardId,
						new SmartCard
						{
							SerialNumber = smartCardId,
							Passwords = new Passwords
							{
								EbicsPasswords = new List<EbicsPassword>()
								{
									CreateEbicsPassword(ebicsId, ebicsName, encryptedPassword),
								},
							},
						});
			}
		}

		private static EbicsPassword CreateEbicsPassword(string ebicsId, string ebicsName, string encryptedPassword)
		{
			return new EbicsPassword
			{
				EbicsId = ebicsId,
				EbicsName = ebicsName,
				EncryptedPassword = encryptedPassword,
			};
		}

		/// <summary>
		/// Reads only from the currently signed-in card's entries, unlike DeletePassword, which
		/// searches every card.
		/// </summary>
		private string GetEncryptedPassword(string ebicsId)
		{
			string encryptedPassword = string.Empty;

			string smartCardId = this.smartCardServiceAdapter.SerialNumber;

			// With no card serial number, nothing is looked up and an empty string is returned,
			// the same as for an unknown ID.
			if (!string.IsNullOrWhiteSpace(smartCardId) && this.userSettingsService.SmartCards.TryGetValue(smartCardId, out SmartCard smartCard))
			{
				// The password exists in persistence.
				var ebicsPassword = smartCard.Passwords.EbicsPasswords.FirstOrDefault(x => object.Equals(x.EbicsId, ebicsId));
				if (ebicsPassword != null)
				{
					// Take the encrypted password.
					encryptedPassword = ebicsPassword.EncryptedPassword;
				}
			}

			return encryptedPassword;
		}
		#endregion
	}
}
