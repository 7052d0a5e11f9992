/*
 * Data of a confirmation transaction: the texts to display.
 */
namespace Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos
{
    public class ConfirmationData
    {
        public DisplayData DisplayData { get; set; }
    }
}
