/*
 * Whether opening a card key may show a PIN or consent prompt: On forbids any UI, Off allows it.
 */
namespace Torderel.Security.SmartVerify.SmartCard
{
    internal enum SilentMode
    {
        On,
        Off
    }
}
