/*
 * One row of transaction information. Pos places it in the detail rows and OverviewPos in the
 * overview; a row without a position is left out of that list.
 */
namespace Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos
{
    public class TransactionInformation
    {
        public string Title { get; set; }

        public string Text { get; set; }

        public int? Pos { get; set; }

        public int? OverviewPos { get; set; }
    }
}
