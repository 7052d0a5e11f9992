/*
 * Binds a window to the SiPa host in a fixed order. SetWndHandlePtr stores the window handle,
 * loads the native host library, starts the host process when it is not running, lets the host's
 * messages through the window's message filter and then enables tracking. The install folder is
 * read once and cached in siPaCompactPath. Both the library loader and the process starter use it,
 * and each falls back to the current directory. The window's message loop must pass messages to
 * WndProc, which turns the host's card messages into KeyboardModeChanged and SmartCardStateChanged
 * events.
 */
using Torderel.Security.SmartVerify.SmartCard.Contract;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Torderel.Security.SmartVerify.SmartCard
{
    /// <summary>
    /// Austausch mit SiPa-Host-API
    /// </summary>
    public partial class SiPaHostApi : ISiPaHostApi, IDisposable
    {
        private readonly ILogger<SiPaHostApi> logger;
        /// <summary>
        /// Window that receives the host's messages. It stays zero until SetWndHandlePtr, and Init
        /// passes it to the message filter.
        /// </summary>
        private nint wndHandle = IntPtr.Zero;

        /// <summary>
        /// Install folder ending in a backslash, filled lazily by InitSiPaCompactPath. Null means
        /// it has not been looked up yet.
        /// </summary>
        private string? siPaCompactPath = null;

        private bool isDisposed = false;
        /// <summary>
        /// Native library handle. A non-null valid handle makes LoadUnmanagedSiPaHostLibrary return
        /// early, and only Dispose(true) releases it.
        /// </summary>
        private SafeLibraryHandle? siPaHostApiHandle = null;

        /// <summary>
        /// Raised by WndProc for every host message it handles, always right after
        /// KeyboardModeChanged.
        /// </summary>
        public event EventHandler<SmartCardState>? SmartCardStateChanged;

        public event EventHandler<KeyboardMode>? KeyboardModeChanged;

        /// <summary>
        /// wParam values of the host's card messages. Every value other than Inserted and Changed,
        /// including 0 and unlisted numbers, is reported as Removed.
        /// </summary>
        private enum SipaHostScEventWParam
        {
            SmartcardStateUnknown = 0,
            SmartCardInserted = 1,
            SmartCardRemoved = 2,
            SmartCardChanged = 3,
        }

        /// <summary>
        /// lParam values. For an inserted or changed card, only PinPadKeyboardActive selects
        /// ExternalPin, and any other value selects InternalPin.
        /// </summary>
        private enum SipaHostScEventLParam
        {
            Nothing = 0,
            PinPadKeyboardActive = 1
        }

        private const int MaxSizeOfStandardMessages = 100;
        /// <summary>
        /// Message numbers derived from this base: goodbye is 1147 + 3 = 1150, the state block
        /// starts at 1147 + 100 = 1247, card events use 1247, and the current-state message is 1247
        /// + 2 = 1249.
        /// </summary>
        private const uint WmSipaUndefined = 1147;
        private const uint WmSipaTimeToSayGoodbye = WmSipaUndefined + 3;
        private const uint WmSipaStateBase = WmSipaUndefined + MaxSizeOfStandardMessages;
        private const uint WmSipaScEvents = WmSipaStateBase;
        private const uint WmCurrentScState = WmSipaScEvents + 2;

        /// <summary>
        /// Konstruktor der Klasse SiPaHostApi.
        /// </summary>
        /// <param name="logger">Logginginstanz</param>
        public SiPaHostApi(ILogger<SiPaHostApi> logger)
        {
            this.logger = logger;
            this.logger.LogInformation("Constructor");
        }

        /// <summary>
        /// Destruktor der Klasse SIPaHostApi
        /// </summary>
        ~SiPaHostApi()
        {
            logger.LogInformation("Destructor");
            // Dispose does not suppress finalization, so this also runs after Dispose. It then
            // returns at once because isDisposed is already set; otherwise it disables tracking
            // and leaves the library handle to the SafeHandle's own finalizer.
            Dispose(false);
        }

        /// <summary>
        /// Freigabe der Ressource
        /// </summary>
        public void Dispose()
        {
            logger.LogInformation("Dispose");
            Dispose(true);
        }

        /// <summary>
        /// Implementation von Dispose-Pattern 
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Guards against a second pass, for example Dispose followed by the finalizer, so
            // tracking is disabled only once.
            if (isDisposed)
            {
                return;
            }

            // Runs on both the Dispose and the finalizer path, and always before the library
            // handle is freed.
            DisableTracking();

            if (disposing)
            {
                // Only on explicit Dispose, because during finalization the handle object may
                // already have been finalized itself.
                siPaHostApiHandle?.Dispose();
            }

            isDisposed = true;
        }

        /// <summary>
        ///Load SiPaHostApiDll.dll
        /// </summary>
        /// <returns></returns>
        private bool LoadUnmanagedSiPaHostLibrary()
        {
            bool returnValue = true;
            // Loading happens at most once while the handle stays valid. Later calls report
            // success without searching for the file.
            if ((siPaHostApiHandle != null) && !siPaHostApiHandle.IsInvalid)
            {
                return returnValue; 
            }

            string SipaDllFullPath = string.Empty;
            try
            {
                string sipaDllName = string.Empty;
                // The library's bitness must match the process, so a 64-bit process picks the file
                // with the 64 suffix.
                if (Environment.Is64BitProcess)
                {
                    sipaDllName = sipaDllName + "SiPaHostApiDll64.dll";
                }
                else
                {
                    sipaDllName = sipaDllName + "SiPaHostApiDll.dll";
                }

                // Ensures siPaCompactPath is set and ends in a backslash, so the file name can be
                // appended directly.
                InitSiPaCompactPath();
                SipaDllFullPath = siPaCompactPath!;
                SipaDllFullPath = SipaDllFullPath + sipaDllName;

                siPaHostApiHandle = NativeMethods.LoadLibrary(SipaDllFullPath);
                // Fallback: the same file name in the current working directory, e.g. C:\App gets
                // a backslash and then SiPaHostApiDll64.dll appended.
                if (siPaHostApiHandle!.IsInvalid)
                {
                    SipaDllFullPath = Environment.CurrentDirectory;

                    if (!SipaDllFullPath.EndsWith("\\"))
                    {
                        SipaDllFullPath = SipaDllFullPath + "\\";
                    }

                    SipaDllFullPath = SipaDllFullPath + sipaDllName;
                    siPaHostApiHandle = NativeMethods.LoadLibrary(SipaDllFullPath);

                    if (siPaHostApiHandle!.IsInvalid)
                    {
                        // Thrown only to reach the catch below, which turns it into a false
                        // result.
                        throw new FileNotFoundException("dll {0} not found!", SipaDllFullPath);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including an exception from LoadLibrary itself, ends here as
                // false, and Init then skips starting the host.
                returnValue = false;
                logger.LogError("Error (Exception) - " + ex.Message + "on loading");
            }
            logger.LogInformation("sucessfully loaded dll {0}", SipaDllFullPath);
            return returnValue;
        }

        /// <summary>
        /// Holt SiPaHost aus Datapath und startet ihn, wenn nicht ausgeführt.
        /// </summary>
        /// <returns></returns>
        private bool StartSiPaHostIfNotRunning()
        {
            bool returnValue;
            try
            {
                // The check uses the export that matches the process bitness. An exception here
                // counts as not running and leads to a start attempt.
                if (Environment.Is64BitProcess)
                {
                    returnValue = NativeMethods.CIsSiPaHostRunning64(false);
                }
                else
                {
                    returnValue = NativeMethods.CIsSiPaHostRunning(false);
                }
            }
            catch (Exception)
            {
                returnValue = false;
            }

            try
            {
                if (!returnValue)
                {
                    // Same search order as for the library: install folder first, then the current
                    // directory.
                    InitSiPaCompactPath();
                    string sipaHost = siPaCompactPath!;
                    string exeFile = "SHMaint.exe";
                    sipaHost = sipaHost + exeFile;
                    if (!File.Exists(sipaHost))
                    {
                        sipaHost = Environment.CurrentDirectory;
                        if (!sipaHost.EndsWith("\\"))
                        {
                            sipaHost = sipaHost + "\\";
                        }

                        sipaHost = sipaHost + exeFile;
                    }

                    if (File.Exists(sipaHost))
                    {
                        logger.LogInformation("starting SiPaHost ...");

                        using Process hostProcess = new Process();
                        hostProcess.StartInfo.FileName = sipaHost;
                        hostProcess.StartInfo.Arguments = "/startwithoutdaemon";
                        // The result of Start becomes the return value. The process is not waited
                        // on, so the host may still be starting when this method returns.
                        returnValue = hostProcess.Start();
                    }
                    else
                    {
                        // A missing executable leaves returnValue false.
                        logger.LogError("file {0} not exist", sipaHost);
                    }
                }
            }
            catch (Exception ex)
            {
                returnValue = false;
                logger.LogError("Error (Exception) - " + ex.Message + "on starting SiPaHost");
            }

            if (returnValue)
            {
                logger.LogInformation("SiPaHost is running");
            }
            else
            {
                logger.LogError("SiPaHost could not be started");
            }

            return returnValue;
        }

        /// <summary>
        /// Order matters. The handle is stored before Init because Init opens the message filter
        /// for exactly this window, and tracking is enabled only after that.
        /// </summary>
        public void SetWndHandlePtr(nint handle)
        {
            wndHandle = handle;
            Init();
            EnableTracking();
        }

        /// <summary>
        /// Hook for the window's message loop. It returns zero for every message and sets handled
        /// only for the three host messages, leaving all others to default handling.
        /// </summary>
        public nint WndProc(nint hwnd, Int32 msg, nint wParam, nint lParam, ref bool handled)
        {
            switch (msg)
            {
                // The host is shutting down, so the keyboard becomes unknown and the card is
                // reported as terminated.
                case (int)WmSipaTimeToSayGoodbye:
                    this.KeyboardModeChanged?.Invoke(this, KeyboardMode.StateUnknown);
                    this.SmartCardStateChanged?.Invoke(this, SmartCardState.Terminated);
                    handled = true;
                    break;

                // Example: wParam 1 with lParam 1 raises ExternalPin, then Inserted. wParam 0 or 2
                // raises StateUnknown, then Removed, whatever lParam holds.
                case (int)WmSipaScEvents:
                    switch ((SipaHostScEventWParam)wParam)
                    {
                        case SipaHostScEventWParam.SmartCardInserted: //Smartcard inserted
                            if ((SipaHostScEventLParam)lParam == SipaHostScEventLParam.PinPadKeyboardActive)
                            {
                                this.KeyboardModeChanged?.Invoke(this, KeyboardMode.ExternalPin);
                            }
                            else
                            {
                                this.KeyboardModeChanged?.Invoke(this, KeyboardMode.InternalPin);
                            }

                            this.SmartCardStateChanged?.Invoke(this, SmartCardState.Inserted);
                            handled = true;
                            break;

                        case SipaHostScEventWParam.SmartCardChanged: // SmartCardChanged
                            if ((SipaHostScEventLParam)lParam == SipaHostScEventLParam.PinPadKeyboardActive)
                            {
                                this.KeyboardModeChanged?.Invoke(this, KeyboardMode.ExternalPin);
                            }
                            else
                            {
                                this.KeyboardModeChanged?.Invoke(this, KeyboardMode.InternalPin);
                            }

                            this.SmartCardStateChanged?.Invoke(this, SmartCardState.Changed);
                            handled = true;
                            break;

                        default:
                            this.KeyboardModeChanged?.Invoke(this, KeyboardMode.StateUnknown);
                            this.SmartCardStateChanged?.Invoke(this, SmartCardState.Removed);
                            handled = true;
                            break;
                    }

                    break;

                // The current-state message is mapped exactly like a card event, so subscribers
                // get the same event pair for both.
                case (int)WmCurrentScState:
                    switch ((SipaHostScEventWParam)wParam)
                    {
                        case SipaHostScEventWParam.SmartCardInserted: //Smartcard inserted
                            if ((SipaHostScEventLParam)lParam == SipaHostScEventLParam.PinPadKeyboardActive)
                            {
                                this.KeyboardModeChanged?.Invoke(this, KeyboardMode.ExternalPin);
                            }
                            else
                            {
                                this.KeyboardModeChanged?.Invoke(this, KeyboardMode.InternalPin);
                            }

                            this.SmartCardStateChanged?.Invoke(this, SmartCardState.Inserted);
                            handled = true;
                            break;

                        case SipaHostScEventWParam.SmartCardChanged: // SmartCardChanged
                            if ((SipaHostScEventLParam)lParam == SipaHostScEventLParam.PinPadKeyboardActive)
                            {
                                this.KeyboardModeChanged?.Invoke(this, KeyboardMode.ExternalPin);
                            }
                            else
                            {
                                this.KeyboardModeChanged?.Invoke(this, KeyboardMode.InternalPin);
                            }

                            this.SmartCardStateChanged?.Invoke(this, SmartCardState.Changed);
                            handled = true;
                            break;

                        default:
                            this.KeyboardModeChanged?.Invoke(this, KeyboardMode.StateUnknown);
                            this.SmartCardStateChanged?.Invoke(this, SmartCardState.Removed);
                            handled = true;
                            break;
                    }

                    break;
            }

            return IntPtr.Zero;
        }

        private void Init()
        {
            try
            {
                // The host is started only after the library loaded, because the running check
                // calls into it. The filter below is set either way.
                if (LoadUnmanagedSiPaHostLibrary())
                {
                    StartSiPaHostIfNotRunning();
                }

                // The goodbye message is allowed first. Only if that succeeds are the state
                // messages 1247 to 1249 allowed, as offsets 0 to 1249 − 1247 = 2 from the base.
                uint CWm_SiPa_Last = WmCurrentScState;
                uint CWm_SiPa_First = WmSipaStateBase;
                var filterStruct = new NativeMethods.CHANGEFILTERSTRUCT();
                filterStruct.size = (uint)Marshal.SizeOf(filterStruct);
                filterStruct.info = NativeMethods.MessageFilterInfo.None;
                if (NativeMethods.ChangeWindowMessageFilterEx(wndHandle, SiPaHostApi.WmSipaTimeToSayGoodbye, NativeMethods.ChangeWindowMessageFilterExAction.Allow, ref filterStruct))
                {
                    for (uint msg = 0; msg <= CWm_SiPa_Last - CWm_SiPa_First; ++msg)
                    {
                        // Stops at the first message the filter rejects, leaving the later ones
                        // blocked.
                        if (!NativeMethods.ChangeWindowMessageFilterEx(wndHandle, CWm_SiPa_First + msg, NativeMethods.ChangeWindowMessageFilterExAction.Allow, ref filterStruct))
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, so SetWndHandlePtr still goes on to enable tracking.
                this.logger.LogError("Error (Exception) - " + ex.Message);
            }
        }

        private void InitSiPaCompactPath()
        {
            // Resolved once; later calls reuse the cached folder.
            if (siPaCompactPath == null)
            {
                string defaultPath = @"C:\Program Files (x86)\TORDEREL\PROGRAMM\SiPaCompact";
                
                try
                {
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        // Reads ProgKey from the 32-bit registry view. A missing key or value
                        // gives null and falls to the default below, and on other platforms the
                        // lookup is skipped.
                        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\TORDEREL Sipa compact");
                        siPaCompactPath = key?.GetValue("ProgKey")?.ToString();
                    }
                } catch{
                    // A registry access error also selects the default folder.
                    siPaCompactPath = defaultPath;
                }
                
                if (siPaCompactPath == null)
                {
                    siPaCompactPath = defaultPath;
                }

                // Callers append file names directly, so the folder must end with a backslash.
                if (!siPaCompactPath.EndsWith(@"\"))
                {
                    siPaCompactPath += @"\";
                }
            }
        }
    }
}
