/*
 * Shows alerts through Prism's page dialog service while suppressing duplicates. A static list
 * records which non-Basic notification types are on screen. While an entry is in that list, a
 * second notification of the same type is dropped without being shown. Basic notifications skip
 * the list and are always displayed. The entry is removed once the dialog closes.
 */
using IxlaRo.MessagingStack.MessageData;
using IxsaTec;
using System;
using System.Collections.Generic;
using Prism.Services;
using static IxlaRo.MessagingStack.MessageData.Notification;

namespace MivaZo.Helpers
{
    public class DialogHelper
    {
        /// <summary>
        /// Shared by all callers across the app; the list itself takes no locks.
        /// </summary>
        private static List<NotificationTypes> currentlyDisplayedNotifications = new List<NotificationTypes>();

        /// <summary>
        /// Shows an error dialog
        /// </summary>
        /// <param name="notification">The notification.</param>
        /// <param name="dialogService">The dialog service.</param>
        /// <returns></returns>
        public static async System.Threading.Tasks.Task ShowErrorDialog(Notification notification, IPageDialogService dialogService)
        {
            bool isBasicNotification = notification.NotificationType == NotificationTypes.Basic;
            // Example: while one notification of a non-Basic type is open, a second of that type
            // is skipped; two Basic ones would both be shown.
            if (!currentlyDisplayedNotifications.Contains(notification.NotificationType) || isBasicNotification)
            {
                if(!isBasicNotification)
                    currentlyDisplayedNotifications.Add(notification.NotificationType);
                await dialogService.DisplayAlertAsync(notification.Title, notification.Message, notification.OkText);
                if (!isBasicNotification)
                    currentlyDisplayedNotifications.Remove(notification.NotificationType);
            }
        }

        /// <summary>
        /// Shows the ok cancel dialog.
        /// </summary>
        /// <param name="notification">The notification.</param>
        /// <param name="dialogService">The dialog service.</param>
        /// <returns></returns>
        public static async System.Threading.Tasks.Task<int> ShowOKCancelDialog(Notification notification, IPageDialogService dialogService)
        {
            bool isBasicNotification = notification.NotificationType == NotificationTypes.Basic;
            // Stays -1 when the dialog is skipped as a duplicate; otherwise 1 means OK and 0 means
            // Cancel.
            int result = -1;
            if (!currentlyDisplayedNotifications.Contains(notification.NotificationType) || isBasicNotification)
            {
                if(!isBasicNotification)
                    currentlyDisplayedNotifications.Add(notification.NotificationType);
                result = (await dialogService.DisplayAlertAsync(notification.Title, notification.Message, notification.OkText, notification.CancelText)) ? 1 : 0;
                if (!isBasicNotification)
                    currentlyDisplayedNotifications.Remove(notification.NotificationType);
            }
            return result;
        }

    }
}
