/*
 * The update feed's answer: the offered version as text, the notice and the download address.
 */
using System;

namespace Torderel.Security.SmartVerify.Shared.Services.UpdateNotificationServiceDtos
{
    public class Update
    {
        public string ApplicationVersion { get; set; }

        public string? UpdateText { get; set; }

        public Uri? DownloadLink { get; set; }
    }
}
