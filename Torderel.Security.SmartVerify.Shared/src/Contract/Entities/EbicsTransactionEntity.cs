/*
 * A transaction that the user confirms with the EBICS password of one EBICS key, or declines. It
 * adds the key's id and name, and whether the password must be typed rather than taken from the
 * stored one, all fixed at construction.
 */
using System;
using System.Collections.Generic;

namespace Torderel.Security.SmartVerify.Shared.Contract.Entities
{
    public class EbicsTransactionEntity : TransactionEntity
    {
        public EbicsTransactionEntity(string id, string ebicsKeyId, string title, string description, string confirmButtonText, string declineButtonText, string confirmText, string declineText, string timeoutText, string ebicsKeyName, bool enforcePasswordInput, DateTime validTo, IEnumerable<TransactionValueEntity> overviewValueEntities, IEnumerable<TransactionValueEntity> valueEntities)
            : base(id, validTo, title, description, confirmButtonText, declineButtonText, confirmText, declineText, timeoutText, overviewValueEntities, valueEntities)
        {
            EbicsKeyId = ebicsKeyId;
            EbicsKeyName = ebicsKeyName;
            EnforcePasswordInput = enforcePasswordInput;
        }

        public string EbicsKeyId { get; }

        public string EbicsKeyName { get; }

        public bool EnforcePasswordInput { get; }
    }
}
