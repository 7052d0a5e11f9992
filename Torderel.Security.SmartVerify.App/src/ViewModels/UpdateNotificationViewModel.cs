/*
 * The update notice shown in the menu bar: asks for an update notice at start when the update
 * check is enabled and shows it only when the offered version is newer than the program's.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Torderel.Security.SmartVerify.App.ViewModels.Commands;
using Torderel.Security.SmartVerify.App.ViewModels.Common;
using Torderel.Security.SmartVerify.App.ViewModels.Contract;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Contract.Entities;

namespace Torderel.Security.SmartVerify.App.ViewModels
{
    /// <summary>
    /// View model of the update notice in MenuBarUserControl.
    /// </summary>
    public class UpdateNotificationViewModel : ViewModelBase, IUpdateNotificationViewModel
    {
        private readonly ILogger<UpdateNotificationViewModel> logger;
        private readonly IUpdateNotificationService updateNotificationService;
        private readonly IAppSettingsService appSettingsService;

        /// <summary>
        /// Stays null unless LoadAsync finds a newer version. IsVisible and UpdateText both derive
        /// from it, so a null value hides the notice and makes UpdateText null.
        /// </summary>
        private UpdateNotificationEntity updateNotification;

        public UpdateNotificationViewModel(
            ILogger<UpdateNotificationViewModel> logger,
            IUpdateNotificationService updateNotificationService,
            IAppSettingsService appSettingsService,
            ICommandFactory commandFactory)
        {
            this.logger = logger;
            this.updateNotificationService = updateNotificationService;
            this.appSettingsService = appSettingsService;

            // OpenDownloadLink reads updateNotification, which is set only once LoadAsync has
            // found a newer version.
            OpenDownloadLinkCommand = commandFactory.Create(_ => OpenDownloadLink());
        }

        /// <summary>
        /// Gets whether a newer version is offered.
        /// </summary>
        public bool IsVisible => updateNotification != null;

        public string UpdateText => updateNotification?.UpdateText;

        /// <summary>
        /// Opens the download link in the default browser.
        /// </summary>
        public ICommand OpenDownloadLinkCommand { get; }

        /// <inheritdoc />
        public async Task LoadAsync()
        {
            logger.LogInformation(nameof(LoadAsync));

            // With the check disabled, no request is made and the notice stays hidden.
            if (!updateNotificationService.IsUpdateCheckEnabled)
            {
                return;
            }

            UpdateNotificationEntity notification = null;
            // A thrown exception is logged and treated as "no notification": the version is still
            // logged and the notice stays hidden.
            try
            {
                notification = await updateNotificationService.TryGetApplicationUpdateNotificationAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Update check failed.");
            }

            var fileVersionInfo = appSettingsService.FileVersionInfo;
            var programVersion = new Version(fileVersionInfo.FileMajorPart, fileVersionInfo.FileMinorPart, fileVersionInfo.FileBuildPart, fileVersionInfo.FilePrivatePart);
            logger.LogInformation("Program version: {0}, offered version: {1}", programVersion, notification?.FileVersion);

            if (notification?.FileVersion != null && notification.FileVersion > programVersion)
            {
                // The field is set before the change events are raised, so bindings read the new
                // notice.
                updateNotification = notification;
                OnPropertyChanged(nameof(IsVisible));
                OnPropertyChanged(nameof(UpdateText));
            }
        }

        private void OpenDownloadLink()
        {
            logger.LogInformation("Open download link {0}", updateNotification.DownloadLink);
            // UseShellExecute hands the URI to the shell, which opens it with the default handler
            // instead of trying to start it as an executable.
            Process.Start(new ProcessStartInfo(updateNotification.DownloadLink.AbsoluteUri) { UseShellExecute = true });
        }
    }
}
