/*
 * Texts of a transaction's screen: title, description, button titles, the messages shown after
 * confirming, declining or expiry, and the rows of transaction information.
 */
using System.Collections.Generic;

namespace Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos
{
    public class DisplayData
    {
        public string TransactionTitle { get; set; }

        public string TransactionDescription { get; set; }

        public string TransactionConfirmBtnTitle { get; set; }

        public string TransactionDeclineBtnTitle { get; set; }

        public string TransactionConfirmMessage { get; set; }

        public string TransactionDeclineMessage { get; set; }

        public string TransactionTimeoutMessage { get; set; }

        public List<TransactionInformation> TransactionInformation { get; set; }
    }
}
