/*
 * Data of an EBICS transaction: the texts to display, the EBICS key the password belongs to, and
 * whether the password must be typed instead of taken from the stored one.
 */
namespace Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos
{
    public class EbicsData
    {
        public DisplayData DisplayData { get; set; }

        public string EbicsKeyId { get; set; }

        public string? EbicsKeyName { get; set; }

        public bool EnforcePasswordInput { get; set; }
    }
}
