/*
 * Drives a coach setup wizard that skips its Wi-Fi step, using step state and UI helpers from
 * CoachConfigurationPageViewModel. On arrival, OnNavigatedTo reads an optional system id from the
 * navigation parameters and may move past the Wi-Fi step or the software step before refreshing
 * the UI. Each run of the NextStep command calls OnNextStepButtonClicked, which acts on the
 * current ConfigStep. It may open the name page, fetch and start a software install, send a system
 * change message through CommunicationCenter, or navigate to the page view. Afterwards the step
 * advances by a computed amount and UpdateUI is called.
 */
using Acr.UserDialogs;
using SolreDor;
using SoldeVo;
using IxlaRo;
using IxlaRo.MessagingStack;
using IxlaRo.MessagingStack.MessageData;
using IxsaTec;
using MivaZo.Helpers;
using MivaZo.Logic;
using Plugin.Connectivity;
using Prism.Navigation;
using Prism.Services;
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace MivaZo
{
    public class NoWifiCoachConfigurationPageViewModel : CoachConfigurationPageViewModel
    {
        public NoWifiCoachConfigurationPageViewModel(INavigationService navigationService, IPageDialogService dialogService) 
                        : base(navigationService, dialogService)
        {
            // The command is created once here, and each execution of NextStep runs
            // OnNextStepButtonClicked.
            NextStep = new Command(OnNextStepButtonClicked);
        }

        public ICommand NextStep { get; set; }

        /// <summary>
        /// Declared async void, so the caller does not wait for the software lookup, and UpdateUI
        /// runs only after that lookup finishes.
        /// </summary>
        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            HandleNavigatedTo(parameters);

            if (parameters != null && parameters.ContainsKey(ParameterKeys.SystemUpdateId))
            {
                // The value is cast directly to int, so the parameter must hold a boxed int or the
                // cast throws.
                SystemToInstall = (int)parameters[ParameterKeys.SystemUpdateId];
            }

            if (ConfigStep == ConfigurationStep.ConnectToWifi)
            {
                // Arriving on the Wi-Fi step moves straight past it by one enum value.
                ConfigStep++;
            }
            else if (ConfigStep == ConfigurationStep.InstallSoftware)
            {
                var info = await SoftwareUpdatesLogic.GetCurrentSoftwareInfo(SettingsAccessor.ConnectedCoachId, SettingsAccessor.ConnectedCoachType);
                // With no current software info for the connected coach, the install step is
                // skipped.
                if (info == null)
                {
                    ConfigStep++;
                }
            }

            UpdateUI();
        }

        async void OnNextStepButtonClicked()
        {
            // Default advance is one step; branches may override it, and the early return for
            // location setup leaves the step unchanged.
            int incrementAmount = 1;
            // Clears any error left from an earlier attempt.
            ErrorLabel = string.Empty;
            if (ConfigStep == ConfigurationStep.Name)
            {
                var navParams = new NavigationParameters();
                await NavigationService.NavigateAsync(NavigationLogic.CoachNameNavigationPage, navParams);
                // After the name page opens, the step moves two positions on, so the value right
                // after Name is skipped.
                incrementAmount = 2;
            }
            else if (ConfigStep == ConfigurationStep.InstallSoftware)
            {               
                // IsReady is set back to true only on the error and no-update paths, so on the
                // success path it stays false while the install timer runs.
                IsReady = false;
                var update = await SoftwareUpdatesLogic.GetCurrentSoftwareInfo(SettingsAccessor.ConnectedCoachId, 
                                                                               SettingsAccessor.ConnectedCoachType);
                if(update != null)
                {
                    SoftwareToInstall = update;

                    bool softwareUpdateOk = true;
                    // This default message is shown when the download returns null; a failed
                    // permission check replaces it.
                    string updateError = "The software update could not be downloaded.  Please try again later.";

                    // Only the two Btom coach types download a zip first; other types reach the
                    // timer with softwareUpdateOk still true.
                    if (SettingsAccessor.ConnectedCoachType == (int)SoldeVo.Enums.Coach.CoachType.Btom || 
                        SettingsAccessor.ConnectedCoachType == (int)SoldeVo.Enums.Coach.CoachType.BtomPlus)
                    {
                        var commCenter = CommunicationCenter.GetInstance();

                        if (!await commCenter.BluetoothServer.CheckPermissions())
                        {
                            softwareUpdateOk = false;
                            updateError = "You must enable Location in order to perform a software update.";
                        }
                        else
                        {
                            //Only check if location is enabled if there wouldn't otherwise be error message
                            if(!commCenter.BluetoothServer.IsLocationEnabled())
                            {
                                var navParams = new NavigationParameters();
                                // The view model passes itself as FromViewModel; the return below
                                // skips the step change and UpdateUI.
                                navParams.Add(ParameterKeys.FromViewModel, this);

                                var navUri = new Uri(NavigationLogic.EnableLocationNavigation);
                                await NavigationService.NavigateAsync(navUri, navParams);
                                return;
                            }

                            var softwareUpdate = await SoftwareUpdatesLogic.GetSoftwareUpdate(update);
                            if (softwareUpdate != null)
                            {
                                SoftwareZipFile = softwareUpdate.SoftwareUpdateZip;
                            }
                            else
                            {
                                softwareUpdateOk = false;
                            }
                        }
                    }
                    
                    if (softwareUpdateOk)
                    {
                        DeviceController.ShowLoadingOverlay(true);
                        DeviceController.UpdateProgress(2);
                        MessageLabel = "Starting software update on the coach...";
                        incrementAmount = 0;
                        // incrementAmount is 0, so the wizard stays on InstallSoftware while
                        // SoftwareInstallTimer carries the install forward.
                        SoftwareInstallTimer.Start();
                    }
                    else
                    {
                        ErrorLabel = updateError;
                        MessageLabel = "";
                        incrementAmount = 0;
                        SoftwareStepComplete = false;
                        // Forcing the step back to InstallSoftware and refreshing lets the user
                        // retry with the same button.
                        ConfigStep = ConfigurationStep.InstallSoftware;
                        UpdateUI();
                        IsReady = true;
                    }
                }
                else
                {
                    // No update is available, so the install step is passed by one.
                    incrementAmount = 1;
                    IsReady = true;
                }
            }
            else if (ConfigStep == ConfigurationStep.InstallSystem)
            {
                IsReady = false;
                incrementAmount = 0;
                // When SystemToInstall is -1, no message is sent and the folder page opens
                // instead.
                if (SystemToInstall != -1)
                {
                    DeviceController.ShowLoadingOverlay(true);
                    DeviceController.UpdateProgress(2);
                    MessageLabel = "Installing system on coach...";
                    var message = new Message();
                    var coachUpdate = new CoachUpdate()
                    {
                        SystemId = SystemToInstall
                    };

                    message.MessageType = MessagingEnums.MessageTypes.CHANGE_ROTATIONS;
                    // The update carries only the system id and is serialized before
                    // CommunicationCenter passes it down.
                    message.Data = MessageSerializer.SerializeObject(coachUpdate, false);

                    CommunicationCenter.GetInstance().PassDown(message);
                    
                }
                else
                {
                    var navParams = new NavigationParameters();
                    navParams.Add(ParameterKeys.NavigationAbsolute, false);
                    await NavigationService.NavigateAsync(NavigationLogic.FolderPage, navParams);
                }
            }
            else 
            {
                var navParams = new NavigationParameters();
                var navUri = new Uri(NavigationLogic.PageViewNavigation, UriKind.Absolute);
                // Any other step navigates absolutely to the page view, with incrementAmount still
                // at its default of 1.
                await NavigationService.NavigateAsync(navUri, navParams);
            }

            // Every branch sets incrementAmount, so the step advances by 0, 1 or 2. Zero keeps the
            // wizard on the current step while an install runs in the background or after an
            // error. For example, leaving Name with 2 lands two steps further on.
            ConfigStep = ConfigStep + incrementAmount;
            // UpdateUI runs after the step change so the page shows the new step.
            UpdateUI();
        }
    }
}
