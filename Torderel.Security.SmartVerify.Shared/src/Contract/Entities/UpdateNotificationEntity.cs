/*
 * Notice of an available application update, with the text to show, the download address as a Uri
 * and the offered file version, all fixed at construction.
 */
using System;

namespace Torderel.Security.SmartVerify.Shared.Contract.Entities
{
    public class UpdateNotificationEntity
    {
        public UpdateNotificationEntity(string updateText, Uri downloadLink, Version fileVersion)
        {
            UpdateText = updateText;
            DownloadLink = downloadLink;
            FileVersion = fileVersion;
        }

        public string UpdateText { get; }

        public Uri DownloadLink { get; }

        public Version FileVersion { get; }
    }
}
