/*
 * Holds one pending transaction as the client shows it: its id, expiry, prompt and button texts,
 * and two sequences of header and value pairs. The constructor sets every value once and the
 * properties are get-only, so a changed transaction needs a new instance.
 */
using System;
using System.Collections.Generic;

namespace Torderel.Security.SmartVerify.Shared.Contract.Entities
{
    public class TransactionEntity
    {
        public TransactionEntity(string id, DateTime validTo, string title, string description, string confirmButtonText, string declineButtonText, string confirmText, string declineText, string timeoutText, IEnumerable<TransactionValueEntity> overviewValueEntities, IEnumerable<TransactionValueEntity> valueEntities)
        {
            Id = id;
            ValidTo = validTo;
            // Both sequences are stored as passed, with no copy and no null check, so a lazily
            // built sequence runs again each time it is read.
            OverviewValueEntities = overviewValueEntities;
            ValueEntities = valueEntities;
            Title = title;
            Description = description;
            ConfirmButtonText = confirmButtonText;
            DeclineButtonText = declineButtonText;
            ConfirmText = confirmText;
            DeclineText = declineText;
            TimeoutText = timeoutText;
        }

        public string Id { get; }

        public DateTime ValidTo { get; }

        public string Title { get; }

        public string Description { get; }

        public string ConfirmButtonText { get; }

        public string DeclineButtonText { get; }

        public string ConfirmText { get; }

        public string DeclineText { get; }

        public string TimeoutText { get; }

        public IEnumerable<TransactionValueEntity> OverviewValueEntities { get; }

        public IEnumerable<TransactionValueEntity> ValueEntities { get; }
    }
}
