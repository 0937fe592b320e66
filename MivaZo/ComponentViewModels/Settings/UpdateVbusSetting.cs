/*
 * Settings entry that, once confirmed, sends a request to start a Vbus update and then navigates
 * to the page view with auto-connect turned on. Selected only hands off to an async helper that
 * holds the whole sequence.
 */
using System;
using IxlaRo.MessagingStack;
using static IxlaRo.MessagingStack.MessagingEnums;
using Prism.Navigation;
using MivaZo.Logic;

namespace MivaZo.ComponentViewModels.Settings
{
    internal class UpdateVbusSetting : SelectableListItemViewModel
    {
        public UpdateVbusSetting(BaseViewModel parentView)
        {
            Parent = parentView;
        }

        public override string Name
        {
            get
            {
                return "Update Network";
            }
        }

        public override void Selected()
        {
            SendVbusUpdate();
        }

        private async void SendVbusUpdate()
        {
            bool sendUpdate = await Parent.ShowConfirmationDialog(FolderViewModel.VbusUpdateWarningTitle,
                FolderViewModel.VbusUpdateWarningMessage, FolderViewModel.Yes, FolderViewModel.VbusUpdateCancelText);

            if (!sendUpdate)
            {
                return;
            }

            // The start request carries no payload and is sent before navigating, so the update is
            // already requested when the page view opens.
            Message message = new Message(MessageTypes.VbusUpdateStartRequest, null);
            SolreDor.CommunicationCenter.GetInstance().SendMessage(message);

            NavigationParameters parameters = new NavigationParameters();
            parameters.Add(Helpers.ParameterKeys.AutoConnect, true);

            await Parent.NavigationService.NavigateAsync(NavigationLogic.PageViewNavigation, parameters);
        }
    }
}
