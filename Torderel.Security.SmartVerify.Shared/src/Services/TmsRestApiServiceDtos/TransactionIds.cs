/*
 * The transaction server's list of pending transaction ids.
 */
using System.Collections.Generic;

namespace Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos
{
    public class TransactionIds
    {
        public List<string> TransactionsIds { get; set; }
    }
}
