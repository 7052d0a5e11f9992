/*
 * Where the PIN is typed, as SiPaHostApi reports it with each card message: on the computer's
 * keyboard (InternalPin) or on the reader's PIN pad (ExternalPin).
 */
namespace Torderel.Security.SmartVerify.SmartCard.Contract
{
    public enum KeyboardMode
    {
        StateUnknown,
        InternalPin,
        ExternalPin
    }
}
