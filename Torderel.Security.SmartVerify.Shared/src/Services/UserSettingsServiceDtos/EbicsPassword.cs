/*
 * An EBICS password kept for one EBICS id, encrypted by the smart card (Base64 of the CMS).
 */
namespace Torderel.Security.SmartVerify.Shared.Services.UserSettingsServiceDtos
{
    public class EbicsPassword
    {
        public string EbicsId { get; set; }

        public string EbicsName { get; set; }

        public string EncryptedPassword { get; set; }
    }
}
