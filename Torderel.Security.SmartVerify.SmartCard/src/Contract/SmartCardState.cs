/*
 * Card states that SiPaHostApi raises from the host's messages and SmartCardService passes on.
 */
namespace Torderel.Security.SmartVerify.SmartCard.Contract
{
    public enum SmartCardState
    {
        Inserted,
        Changed,
        Removed,
        Terminated
    }
}
