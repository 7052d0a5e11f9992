/*
 * Id, type ("confirmation" or "ebics") and expiry of a transaction, with the data of its type:
 * ConfirmationData for a confirmation, EbicsData for an EBICS transaction.
 */
using System;

namespace Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos
{
    public class TransactionData
    {
        public string TransactionId { get; set; }

        public string TransactionType { get; set; }

        public DateTimeOffset Timeout { get; set; }

        public ConfirmationData? ConfirmationData { get; set; }

        public EbicsData? EbicsData { get; set; }
    }
}
