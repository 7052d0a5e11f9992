/*
 * Header and value pair that a TransactionEntity holds in its overview and detail lists, fixed at
 * construction.
 */
namespace Torderel.Security.SmartVerify.Shared.Contract.Entities
{
    public class TransactionValueEntity
    {
        public TransactionValueEntity(string header, string value)
        {
            Header = header;
            Value = value;
        }

        public string Header { get; }

        public string Value { get; }
    }
}
