/*
 * Link to the SiPa host: the window hands over its handle and passes its messages to WndProc,
 * which raises the card and keyboard-mode events. WndProc has the shape of WPF's HwndSourceHook.
 */
using System;

namespace Torderel.Security.SmartVerify.SmartCard.Contract
{
    public interface ISiPaHostApi
    {
        event EventHandler<SmartCardState>? SmartCardStateChanged;

        event EventHandler<KeyboardMode>? KeyboardModeChanged;

        /// <summary>
        /// Binds the window that receives the host's messages.
        /// </summary>
        void SetWndHandlePtr(nint handle);

        /// <summary>
        /// Hook for the window's message loop.
        /// </summary>
        nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled);
    }
}
