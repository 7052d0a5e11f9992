/*
 * Tracking part of SiPaHostApi: registers the window with the SiPa host library so that the
 * host's card messages reach it, and unregisters it again. Without the host library installed the
 * failure is only logged.
 */
using Microsoft.Extensions.Logging;
using System;

namespace Torderel.Security.SmartVerify.SmartCard
{
    public partial class SiPaHostApi
    {
        /// <summary>
        /// Registers wndHandle with the host library, using the export that matches the process
        /// bitness.
        /// </summary>
        private void EnableTracking()
        {
            try
            {
                bool returnValue;
                if (Environment.Is64BitProcess)
                {
                    returnValue = NativeMethods.CEnableTracking64(wndHandle);
                }
                else
                {
                    returnValue = NativeMethods.CEnableTracking(wndHandle);
                }

                logger.LogInformation("EnableTracking: {0}", returnValue);
            }
            catch (Exception ex)
            {
                this.logger.LogError("Error (Exception) - " + ex.Message + "on enabling tracking");
            }
        }

        /// <summary>
        /// Unregisters wndHandle from the host library; called by Dispose on both paths.
        /// </summary>
        private void DisableTracking()
        {
            try
            {
                bool returnValue;
                if (Environment.Is64BitProcess)
                {
                    returnValue = NativeMethods.CDisableTracking64(wndHandle);
                }
                else
                {
                    returnValue = NativeMethods.CDisableTracking(wndHandle);
                }

                logger.LogInformation("DisableTracking: {0}", returnValue);
            }
            catch (Exception ex)
            {
                this.logger.LogError("Error (Exception) - " + ex.Message + "on disabling tracking");
            }
        }
    }
}
