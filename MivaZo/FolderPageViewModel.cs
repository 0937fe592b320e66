/*
 * Loads the user's systems from the web API into AvailableSystems on every navigation. PushUpdate
 * then sends the chosen one to the coach as a COACH_UPDATE message. Progress messages from the
 * coach drive the loading overlay's progress value. A finished Processing message either opens the
 * configuration wizard at its Finished step or shows the coach's notification.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;
using System.Threading.Tasks;
using SolreDor;
using SoldeVo;
using IxlaRo;
using IxlaRo.MessagingStack;
using IxlaRo.MessagingStack.MessageData;
using IxsaTec;
using IxsaTec.CustomExceptions;
using IxsaTec.Settings;
using MivaZo.ComponentViewModels;
using MivaZo.Helpers;
using MivaZo.Logic;
using Newtonsoft.Json;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;

namespace MivaZo
{
    /// <summary>
    /// "System Updates": lists the systems the user may install and installs the chosen one on the
    /// connected coach, as the configuration wizard's install-system step does.
    /// </summary>
    public class FolderPageViewModel : CoachCommunicationViewModel
    {
        public static readonly string DataError = HttpRestService.FailedToRetrieveDataMessage;

        public FolderPageViewModel(INavigationService navigationService, IPageDialogService dialogService) : base(navigationService, dialogService)
        {
            Title = "System Updates";
        }

        /// <summary>
        /// A FolderViewModel is built with this view model as its second argument. This is how a
        /// list entry can set CurrentDesignSystem and call PushUpdate.
        /// </summary>
        public ObservableCollection<FolderViewModel> AvailableSystems { get; } = new ObservableCollection<FolderViewModel>();

        /// <summary>
        /// The system PushUpdate installs; set by the chosen list entry.
        /// </summary>
        public DesignStudioSystem CurrentDesignSystem { get; set; }

        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            await PopulateSystems();
        }

        /// <summary>
        /// The user's systems (ids from Manufacturer/SystemsWithFolders), each described by
        /// System/GetSystemInfo.
        /// </summary>
        private async Task PopulateSystems()
        {
            // Cleared first, so coming back to the page does not add the systems twice.
            AvailableSystems.Clear();
            try
            {
                string jsonDTO = await HttpRestService.Instance.GetDataString($"{GlobalConfig.APIUrl}Manufacturer/SystemsWithFolders/");
                // The response is a JSON object keyed by system id. Only its keys are used, and a
                // key that is not an integer fails the parse and falls to the general catch.
                foreach (int id in JsonConvert.DeserializeObject<Dictionary<int, string>>(jsonDTO).Keys)
                {
                    // One request per system, awaited one at a time. If one fails, the entries
                    // already added stay in the list.
                    AvailableSystems.Add(new FolderViewModel(await HttpRestService.Instance.GetData<DesignStudioSystem>($"{GlobalConfig.APIUrl}System/GetSystemInfo/{id}"), this));
                }
            }
            catch (WebException)
            {
                // The catches run most specific first. A WebException and a NoInternetException
                // both report a connection problem (as ERROR and INFO). Any other exception
                // reports a data error.
                ShowErrorDialog(new Notification { NotificationType = Notification.NotificationTypes.ERROR, Message = HttpRestService.UnableToConnectMessage, Title = HttpRestService.UnableToConnectTitle });
            }
            catch (NoInternetException)
            {
                ShowErrorDialog(new Notification { NotificationType = Notification.NotificationTypes.INFO, Message = HttpRestService.UnableToConnectMessage, Title = HttpRestService.UnableToConnectTitle });
            }
            catch (Exception)
            {
                ShowErrorDialog(new Notification { NotificationType = Notification.NotificationTypes.ERROR, Message = DataError, Title = HttpRestService.UnableToRetrieveTitle });
            }
        }

        /// <summary>
        /// Sends CoachUpdate{SystemId} to the coach; the install ends on a Processing message with
        /// IsDone.
        /// </summary>
        public void PushUpdate()
        {
            // The overlay is shown on the main thread, and the message below is sent without
            // waiting for that to happen.
            Device.BeginInvokeOnMainThread(() =>
            {
                DeviceController.ShowLoadingOverlay(true);
                // Progress starts at 1 until the coach's first ProgressUpdate arrives.
                DeviceController.UpdateProgress(1);
            });
            Message message = new Message();
            message.MessageType = MessagingEnums.MessageTypes.COACH_UPDATE;
            // CurrentDesignSystem has to be set by the chosen list entry before this line runs.
            message.Data = MessageSerializer.SerializeObject(new CoachUpdate { SystemId = CurrentDesignSystem.Id }, false);
            CommunicationCenter.GetInstance().PassDown(message);
        }

        protected override async Task HandleCoachMessage(object sender, MessageEventArgs e)
        {
            // The base handler runs first. This override only adds handling for progress and
            // processing messages.
            await base.HandleCoachMessage(sender, e);

            if (e.Message.MessageType == MessagingEnums.MessageTypes.ProgressUpdate)
            {
                ProgressStatusUpdate update = MessageSerializer.DeserializeObject<ProgressStatusUpdate>(e.Message.Data, false);
                // A progress message that deserializes to null is ignored.
                if (update != null)
                {
                    DeviceController.UpdateProgress(update.ProgressAmount);
                }
            }
            else if (e.Message.MessageType == MessagingEnums.MessageTypes.Processing)
            {
                Processing processing = MessageSerializer.DeserializeObject<Processing>(e.Message.Data, false);
                // Processing messages that are not done leave the overlay up.
                if (processing.IsDone)
                {
                    DeviceController.HideLoadingOverlay();
                    // As in the wizard, no notification means the install succeeded: the wizard is
                    // shown past its last step.
                    if (processing.Notification == null)
                    {
                        NavigationParameters parameters = new NavigationParameters();
                        parameters.Add(ParameterKeys.ConfigurationStep, ConfigurationStep.Finished);
                        await NavigationService.NavigateAsync(NavigationLogic.CoachConfigurationNavigationPage(), parameters);
                    }
                    else
                    {
                        ShowErrorDialog(processing.Notification);
                    }
                }
            }
        }
    }
}
