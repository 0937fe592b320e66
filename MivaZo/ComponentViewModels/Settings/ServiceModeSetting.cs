/*
 * Settings entry that, after the user confirms a dialog, sends a service-mode message with the
 * Enter state through the shared communication center instance.
 */
using System;
using IxlaRo.MessagingStack;
using IxlaRo.MessagingStack.MessageData;
using static IxlaRo.MessagingStack.MessagingEnums;

namespace MivaZo.ComponentViewModels.Settings
{
    public class ServiceModeSetting : SelectableListItemViewModel
    {
        /// <summary>
        /// These dialog texts are static, so every instance shows the same title, message and
        /// button labels.
        /// </summary>
        private static string serviceModeWarningTitle = "Enter Service Mode?";
        private static string serviceModeConfirmation = "Yes";
        private static string serviceModeMessage = "Are you sure you want to put the coach into service mode?";
        private static string serviceModeCancel = "Cancel";

        public ServiceModeSetting(BaseViewModel parentView)
        {
            Parent = parentView;
        }

        public override string Name
        {
            get
            {
                return "Coach Service Mode";
            }
        }

        public override async void Selected()
        {
            bool sendServiceMode = await Parent.ShowConfirmationDialog(serviceModeWarningTitle, serviceModeMessage, serviceModeConfirmation, serviceModeCancel);
            // A false result from the dialog returns here, so no message is built or sent.
            if (!sendServiceMode)
            {
                return;
            }

            // The payload only sets State to Enter, so this entry can ask to enter service mode
            // but never to leave it.
            ServiceModeData data = new ServiceModeData { State = ServiceModeState.Enter };

            Message message = new Message(MessageTypes.ServiceMode, data);
            SolreDor.CommunicationCenter.GetInstance().SendMessage(message);
        }
    }
}
