/*
 * Represents one system-update entry on the folder page and installs it on request.
 * SaveFolderCommand runs SaveFolder, which asks for two confirmations in turn. Once both are
 * accepted, it makes this entry the parent's current design system and runs the parent's
 * PushUpdate off the calling thread. Failures are reported through the parent's error dialog.
 * Entries with Id 0 are display-only: they show a bare name and are never installed.
 */
using SoldeVo;
using IxlaRo.MessagingStack.MessageData;
using IxsaTec;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Net;
using System.Threading.Tasks;

namespace MivaZo.ComponentViewModels
{
    public class FolderViewModel : BindableBase
    {
        #region Fields

        /// <summary>
        /// Dialog texts for the two-step confirmation; the button and warning strings are public,
        /// so other code can reuse them.
        /// </summary>
        private static readonly string UpdateConfirmation = "This update will take a few minutes. During this time, you will be unable to interact with your coach and the battery disconnect cannot be turned off. Would you like to proceed?";
        private static readonly string ConfirmationTitle = "Install System Update";
        private static readonly string No = "Cancel";
        public static readonly string Yes = "Continue";
        public static readonly string VbusUpdateWarningTitle = "WARNING!";
        public static readonly string VbusUpdateWarningMessage = "Do not shut off the battery disconnect until this update is complete. If you cannot do this, please wait until a later time to run this update.";
        public static readonly string VbusUpdateCancelText = "Wait";

        #endregion
        public FolderViewModel(DesignStudioSystem folder, FolderPageViewModel parent)
        {
            SaveFolderCommand = new DelegateCommand(SaveFolder);
            DataModel = folder;
            Parent = parent;
        }

        public DelegateCommand SaveFolderCommand { get; private set; }

        public DesignStudioSystem DataModel { get; set; }

        public FolderPageViewModel Parent { get; set; }

        public string FullName
        {
            get
            {
                // Id 0 shows only the name. Otherwise configuration and version are appended: Name
                // "Base", Configuration "A", Version 3 gives "Base [Av3]".
                if (DataModel.Id == 0)
                {
                    return DataModel.Name;
                }
                return $"{DataModel.Name} [{DataModel.Configuration}v{DataModel.Version}]";
            }
        }

        /// <summary>
        /// Async void, so nothing outside can observe failures; both dialogs and PushUpdate are
        /// awaited inside the try, so their exceptions reach the catch blocks below.
        /// </summary>
        public async void SaveFolder()
        {
            try
            {
				if(DataModel.Id == 0) {
					return;
				}
                if(await ConfirmUpdate())
                { 
					// Set before PushUpdate starts, so the parent holds this entry as current when
					// the update runs.
					Parent.CurrentDesignSystem = DataModel;
					// Task.Run keeps PushUpdate off the calling thread; awaiting it brings its
					// exceptions back into this try.
					await Task.Run(new Action(Parent.PushUpdate));
				}
            }
            catch(WebException)
            {
                // A WebException shows the REST service's connection message and title; any other
                // exception shows the generic data error without a title.
                Parent.ShowErrorDialog(new Notification()
                {
                    NotificationType = Notification.NotificationTypes.Basic,
                    Message = HttpRestService.UnableToConnectMessage,
                    Title = HttpRestService.UnableToConnectTitle
                });
            }
            catch(Exception)
            {
                Parent.ShowErrorDialog(new Notification()
                {
                    NotificationType = Notification.NotificationTypes.Basic,
                    Message = FolderPageViewModel.DataError,
                });
            }

        }

		/// <summary>
		/// Shows the second warning only if the first dialog was accepted. It returns true only
		/// when both were accepted, and false as soon as either is declined.
		/// </summary>
		private async Task<bool> ConfirmUpdate() {
            bool answer = await Parent.ShowConfirmationDialog(ConfirmationTitle, UpdateConfirmation, Yes, No);
            if (!answer)
            {
                return answer;
            }
            answer = await Parent.ShowConfirmationDialog(VbusUpdateWarningTitle, VbusUpdateWarningMessage, Yes, VbusUpdateCancelText);
            return answer;
		}
    }
}
