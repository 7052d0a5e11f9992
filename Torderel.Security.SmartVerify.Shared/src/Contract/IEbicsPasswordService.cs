/*
 * Saves, looks up, decrypts and deletes stored passwords keyed by an ebicsId. Clear passwords pass
 * as SecureString, and stored ones come back as encrypted strings that DecryptPasswordAsync turns
 * back into a SecureString.
 */
using System.Security;
using System.Threading.Tasks;

namespace Torderel.Security.SmartVerify.Shared.Contract
{
    public interface IEbicsPasswordService
    {
        Task<string> GetEncryptedPasswordAsync(string ebicsId);

        Task<SecureString> DecryptPasswordAsync(string encryptedPassword);

        Task SavePasswordAsync(string ebicsId, string ebicsName, SecureString password);

        Task DeletePasswordAsync(string ebicsId);
    }
}
