using System;
using System.Threading.Tasks;
using DrataTra;
using SolreDor;
using SoldeVo;
using SoldeVo.Enums;
using IxlaRo;
using IxlaRo.ConfigurationItems;
using IxlaRo.MessagingStack;
using IxlaRo.MessagingStack.EventArgClasses;
using IxlaRo.MessagingStack.MessageData;
using IxsaTec.Settings;
using IxsaTec.Util;
using Acr.UserDialogs;
using Logging;
using MivaZo.EventArguments;
using MivaZo.Helpers;
using MivaZo.Logic;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;
using System.Linq;
using CoachRole = DrataTra.CoachEnums.CoachRoles;

namespace MivaZo
{
	public class CoachCommunicationViewModel : BaseViewModel
	{
		private const string wifiTitle = "Wi-Fi available";
		private const string wifiMessage = "Would you like to connect your system to Wi-Fi?";
		private const string wifiCancelText = "No Thanks";

		public CoachCommunicationViewModel (INavigationService navigationService, IPageDialogService dialogService) : base (navigationService, dialogService)
		{
		}

        public async void ShowConnectionErrorDialog(ConnectionEventArgs args)
        {
            if (!args.ForceSwitch)
            {
                // Send to the connect view if the user taps the "connect to another coach" button.
                var result = await DialogHelper.ShowOKCancelDialog(new Notification()
                {
                    Title = ApplicationMessages.ConnectionLostTitle,
                    Message = ApplicationMessages.LostConnectionMessage,
                    OkText = "Switch Coach",
                    CancelText = "Try Again",
                    NotificationType = Notification.NotificationTypes.Standard
                }, DialogService);

                // Result 1 is the OK button ("Switch Coach") and 0 is Cancel ("Try Again"). Any
                // other value dismisses the dialog with no action.
                if (result == 1)
                {
                    await NavigationService.NavigateAsync(NavigationLogic.PairedDevicesViewNavigation);
                }
                else if (result == 0)
                { 
                    var cc = CommunicationCenter.GetInstance();
                    // Passing false as the second argument limits this to one retry of the same
                    // device rather than a full switch.
                    cc.StartAutoConnect(args.Device, false);
                }
            }
            else
            {
                // if we don't attempt auto connect we never leave the connect view
                await DialogHelper.ShowErrorDialog(new Notification()
                {
                    Title = ApplicationMessages.ConnectionLostTitle,
                    Message = ApplicationMessages.ReenablePairingMessage,
                    OkText = "Ok",
                    NotificationType = Notification.NotificationTypes.Standard
                }, DialogService);

                await NavigationService.NavigateAsync(NavigationLogic.PairedDevicesViewNavigation);
            }
        }

		public override void OnNavigatedFrom (INavigationParameters parameters)
		{
			base.OnNavigatedFrom (parameters);

            // Unsubscribing here pairs with the subscription in OnNavigatedTo, so only the visible
            // page handles coach messages and a page no longer shown does not keep reacting to
            // them. A sign-out closes the hub before it navigates, so the page leaves the hub it
            // joined, not the new one GetInstance would make.
            var center = subscribedCenter ?? CommunicationCenter.GetInstance ();
            center.OnReceivedExternalMessage -= HandleCoachMessage;
            center.OnConnectionStatusChange -= HandleConnectionStatusChange;
        }

        private CommunicationCenter subscribedCenter;

		public override void OnNavigatedTo (INavigationParameters parameters)
		{
			base.OnNavigatedTo (parameters);

            subscribedCenter = CommunicationCenter.GetInstance ();
            subscribedCenter.OnReceivedExternalMessage += HandleCoachMessage;
            subscribedCenter.OnConnectionStatusChange += HandleConnectionStatusChange;
        }

        /// <summary>
        /// Called when the Coach sends the OnConnectComplete message that indicates that the 
        /// Coach and Mobile finished their connect handshake.
        /// </summary>
        public override void OnConnection()
        {
            base.OnConnection();

            // The initial connect doesn't need this until we are reconnecting.
            if (CommunicationCenter.GetInstance().IsReconnectingToCoach)
            {
                CoachLogic.SendDeviceInformation (SettingsAccessor);
            }
        }

        protected virtual void HandleConnectionStatusChange (object sender, ConnectionEventArgs e)
        {
            if (e.Status == ConnectionEventArgs.ConnectionStatus.Connecting)
            {
                if (CommunicationCenter.GetInstance().IsBluetoothConnected == false &&
                    CommunicationCenter.GetInstance().IsInternetConnected == false )
                {
                    DeviceController.ShowLoadingOverlay(false);
                }

                // Only reset these values if we are not just reconnecting.
                if (!CommunicationCenter.GetInstance().IsReconnectingToCoach)
                {
                    // This shouldn't really be needed as these values should already be the defaults
                    // but this is where we bail if we can't connect
                    SettingsAccessor.ConnectedCoachRole = (int)CoachRole.Undefined;
                }
            }
            else if (e.Status == ConnectionEventArgs.ConnectionStatus.Disconnected)
            {
                // Reset the internet connect for Bluetooth only conenction
                CommunicationCenter.GetInstance().IsReconnectingToCoach = false;
                IsProcessing = false;

                if (e.Type == ConnectionEventArgs.ConnectionType.Web)
                {
                    HandleInternetConnectionError();
                }
                else if (e.Type == ConnectionEventArgs.ConnectionType.Bluetooth)
                {
                    HandleBluetoothError(e);
                }
            }
            else if (e.Status == ConnectionEventArgs.ConnectionStatus.Connected)
            {
                // We got full connect from the coach, turn off the overlay.
                DeviceController.HideLoadingOverlay();

                // We may not have the device cached if this is a fresh app start so, cache it here
                if (e.Type == ConnectionEventArgs.ConnectionType.Bluetooth)
                {
                    string address = CommunicationCenter.GetInstance().CoachConnectionAddress;
                    if (!string.IsNullOrEmpty (address))
                    {
                        SettingsAccessor.SetCachedDevice (address);
                    }
                    else
                    {
                        Logger.Log("Got a connected event for Bluetooth but the CoachConnectionAddress is null");
                    }
                }

                OnConnection();

                // This can't be done when the connection is up as it messes with internet serve connecting on 
                // initial start or when switching coaches via server.
                CommunicationCenter.GetInstance().IsReconnectingToCoach = false;
            }
        }

        protected void HandleBluetoothError (ConnectionEventArgs connectionInfo)
        {
            var cc = CommunicationCenter.GetInstance ();
            if (cc.AttemptInternetConnection)
            {
                // Initial connect will never have IsReconnectingToCoach set to true 
                // only attempt a web connection if we already connected once to this coach
                if (!cc.IsInternetConnected)
                {
                    // Marking this as a reconnect makes the later Connecting event keep the saved
                    // role and makes OnConnection resend device information. A coach that has
                    // never been connected is treated as an initial connect.
                    cc.IsReconnectingToCoach = cc.HasConnectedToCoach;

                    // If we are linked to a coach allow for reconnecting via the server.
                    cc.CreateWebConnection (SettingsAccessor.MobileId, SettingsAccessor.ConnectedCoachId, SettingsAccessor.ConnectedGroupId);
                }
                else
                {
                    // If we are already connected via the server just stop this doing anything.
                    DeviceController.HideLoadingOverlay ();
                }

                // Use the saved cached device if we don't have one (i.e. we are restarting the app and don't have system MPV values) 
                var deviceToUse = connectionInfo.Device ?? SettingsAccessor.GetCachedDevice();
                // Bluetooth retries continue every 30000 ms, that is 30 seconds, alongside the
                // internet attempt. When the event carries no device, the cached device is used.
                cc.RestartReconnectBluetoothTimer(deviceToUse, 30000);
            }
            else
            {
                // The dialog is marshalled to the UI thread because connection events may be
                // raised from another thread.
                ThreadRunnerAccess.UiThreadRunner.RunOnUiThread (ShowDialogOnUiThread, connectionInfo);
                DeviceController.HideLoadingOverlay();
            }
        }

        public virtual void OnCoachDetailsReceived(CoachDeviceInformation info)
        {
            CommunicationCenter communicationCenter = CommunicationCenter.GetInstance ();

            communicationCenter.CoachMajorMPV = info.MajorMPV;
            communicationCenter.CoachMinorMPV = info.MinorMPV;
            communicationCenter.CoachMajorMPVBinary = info.MajorMPVBinary;
            communicationCenter.CoachMinorMPVBinary = info.MinorMPVBinary;

            // MobileCanAttemptInternetConnection uses reconnect logic so, we need to save this value.
            communicationCenter.AttemptInternetConnection = info.CoachType == (int)SoftwareUpdateEnums.SoftwareUpdateTypes.CoachApplication || info.CoachType == (int)SoftwareUpdateEnums.SoftwareUpdateTypes.BtomPlusApplication;

            SettingsAccessor.ConnectedCoachId = info.CoachId;
            SettingsAccessor.ConnectedCoachType = info.CoachType;
            SettingsAccessor.ConnectedGroupId = info.GroupId;
            SettingsAccessor.ConnectedCoachName = info.CoachName;
            SettingsAccessor.ConnectedCoachState = info.ConfigurationState;
            SettingsAccessor.ConnectedCoachBuild = info.CoachBuild;
            SettingsAccessor.ConnectedCoachApi = info.CoachApi;
                       
            // Save this value to the cache so we have a known last period if the coach went away.
            SettingsAccessor.CacheTimers(info.TimeoutTimers);
            SettingsAccessor.CacheLockoutTimers(info.LockoutTimers);

            SettingsAccessor.SetHomePage (info.HomePageId);
            SettingsAccessor.SetSystemPasscode (info.Passcode);

            // Save the name for the next connection.
            SettingsAccessor.SaveCoachName(communicationCenter.CoachConnectionAddress, info.CoachName);

            SettingsAccessor.ConnectedCoachMajorMPVBinary = info.MajorMPVBinary;
            SettingsAccessor.ConnectedCoachMinorMPVBinary = info.MinorMPVBinary;

            // Only update owner status if it was included in the message. Android sends less on initial connect, but iOS sends 
            // this information.
            if(info.HasOwner != null)
            {
                CommunicationCenter.GetInstance().NoCoachOwner = !info.HasOwner.Value;
            }

            // Only update these values we got them in the message (if we don't iOS will crash!)
            if(info.UserPermissions != null)
            {
                // The permissions carry only an owner flag, so any user who is not the owner is
                // stored as Guest.
                SettingsAccessor.ConnectedCoachRole = (info.UserPermissions.IsOwner) ? (int)CoachRole.Owner : (int)CoachRole.Guest;
                SettingsAccessor.HasVideoAccess = info.UserPermissions.HasVideoAccess;
            }

            // Only save if we got internet information from the message so, we can support old coaches
            if (info.InternetInformation != null)
            {
                CommunicationCenter.GetInstance().CoachInternetInformation = info.InternetInformation;
            }

        }

        protected void HandleInternetConnectionError ()
        {
            DeviceController.HideLoadingOverlay ();
            // Internet failure also stops the Bluetooth retry timer, so the dialog's "Try Again"
            // and "Switch Coach" choices are the only ways forward.
            CommunicationCenter.GetInstance ().StopReconnectBluetoothTimer ();
			// The device comes from the cache because an internet disconnect carries no Bluetooth
			// device for the dialog's retry.
			var connectionInfo = new ConnectionEventArgs () { Device = SettingsAccessor.GetCachedDevice () };
			// We going to fail the connection give the user a chance to switch coaches.
			ThreadRunnerAccess.UiThreadRunner.RunOnUiThread (ShowDialogOnUiThread, connectionInfo);
        }

		protected virtual async Task HandleCoachMessage (object sender, MessageEventArgs e)
		{
			Message msg = e.Message;
			switch(msg.MessageType)
			{
                case MessagingEnums.MessageTypes.Processing:
                    {
                        var processingInfo = MessageSerializer.DeserializeObject<Processing>(msg.Data, false);
                        IsProcessing = !processingInfo.IsDone;
                        ProcessingMessage = processingInfo.Message;

                        break;
                    }
                case MessagingEnums.MessageTypes.GenerateTransactionID :
                    {
                        var response = new Message();
                        Guid newTransactionID = Guid.NewGuid();
                        response.Data = MessageSerializer.SerializeString(newTransactionID.ToString());
                        response.MessageType = MessagingEnums.MessageTypes.GetTransactionID;
                        CommunicationCenter.GetInstance().SendMessage(response);
                        break;
                    }
				case MessagingEnums.MessageTypes.UpdateData:
					{
						try
						{
							// Null data is treated as a signal to rebuild the page, not as a
							// malformed message.
							if (msg.Data == null)
							{
								// Clear any cached data on the displayed page and 
								// re-initialize the page, hoping for the best
								ClearCache();
							}
							else
							{
								var data = MessageSerializer.DeserializeObject<UpdateData>(msg.Data, false);
								await UpdateData (data);
							}
						}
						catch(Exception ex)
						{
						    Logger.Log("Exception in HandleCoachMessage: " + ex.Message + "\n" + ex.StackTrace);
						    IsProcessing = false;
                            ShowErrorDialog(new Notification() { NotificationType = Notification.NotificationTypes.Standard, Message = pageBuildFail});
						}

						// Returns instead of breaking. Both lead to the end of the handler here,
						// because nothing follows the switch.
						return;
					}

                case MessagingEnums.MessageTypes.CoachDeviceDetails:
                    {
                        var info = MessageSerializer.DeserializeObject<CoachDeviceInformation>(msg.Data, false);

                        OnCoachDetailsReceived (info);

						// Allow for server connections to update info from the api as well as manually connect over IP
                        if(info.SoftwareInformation == null)
                        {
                            info.SoftwareInformation = new SoftwareInformation();
                        }
                        // The coach build is copied into the tag, so the API gets the build string
                        // even when no software information was sent.
                        info.SoftwareInformation.Tag = info.CoachBuild;

		                await CoachLogic.UpdateCoachInfoApi(info.System?.Id ?? 0, 
		                                                    info.SoftwareInformation.Id, 
		                                                    info.SoftwareInformation.Tag, 
		                                                    SettingsAccessor.ConnectedCoachId, 
		                                                    SettingsAccessor.ConnectedCoachName, 
		                                                    SettingsAccessor.ConnectedCoachType);
						
                        // Runs after OnCoachDetailsReceived and UpdateCoachInfoApi, so the
                        // connected coach id and type are already saved when a software lookup is
                        // needed. The result stops a second, passive update check below when a
                        // required install has already been sent.
                        var didUpdate = await CheckMessageProtocolVersion(info.MajorMPV, info.MinorMPV);

                        var cc = CommunicationCenter.GetInstance();
						if (cc.IsBluetoothConnected == true)
                        {
                            // Coach is ready for use.
                            if (info.ConfigurationState == CoachConfigState.Configured)
                            {
                                // The passive update prompt is offered only on Bluetooth and only
                                // for a coach in the Configured state. An unconfigured coach goes to
                                // configuration instead and has no owner yet.
                                if(cc.CanUpdateCoachSoftware() && didUpdate == false)
                                {
                                    // Do a passive check for a software update if the user can do it and it wasn't already done from a protocol version
                                    CheckSoftwareUpdate();
                                }
                            }
                            // The coach is not configured this device will need to configure it.
                            else
                            {
                                cc.NoCoachOwner = true;

                                var coachState = info.ConfigurationState;
                                var navParams = new NavigationParameters();
                                navParams.Add(ParameterKeys.ConfigurationStep, coachState);
                                await NavigationService.NavigateAsync(NavigationLogic.CoachConfigurationNavigationPage(), navParams);
                            }
                        }
                        break;
                    }

                case MessagingEnums.MessageTypes.AppCenterReport:
                    {
                        Notification notification = MessageSerializer.DeserializeObject<Notification>(msg.Data, false);
                        // The server-connected notice is suppressed, so that normal status does
                        // not appear as an error.
                        if (notification.Title != ApplicationMessages.ServerConnectedTitle)
                        {
                            ShowErrorDialog(notification);
                        }
                        break;
                    }

                case MessagingEnums.MessageTypes.UpdateCoachOwners:
                {
                    var linkInfo = MessageSerializer.DeserializeObject<CoachLinkInformation>(msg.Data, false);

                    // Mobile version of the coach won't include the coach id here.  This keeps us from having
                    // to create a separate message, or message flag, for mobile/coach.
                    if(string.IsNullOrEmpty(linkInfo.coachId))
                    {
                        linkInfo.coachId = this.SettingsAccessor.ConnectedCoachId;
                    }


                    // Own role and owner status come from the link list only over Bluetooth. The
                    // links are still stored for internet connections.
                    if (CommunicationCenter.GetInstance().IsBluetoothConnected == true)
                    {
                        UpdateOwnerStatus (linkInfo);
                    }

                    CoachLogic.UpdateCoachLinks(linkInfo);
                    break;
                }
                case MessagingEnums.MessageTypes.RoleChangedConfirmation:
                {
                    var permissionInfo = MessageSerializer.DeserializeObject<UserPermissions>(msg.Data, false);
                    UpdateUserPermissions (permissionInfo);
                    break;
                }
                case MessagingEnums.MessageTypes.CoachChangeUserRole:
                    {
                                // The user's answer alone decides the role sent to the coach.
                                // Choosing "No" sends Guest.
                                var wannaBeOwner = await ShowConfirmationDialog("Coach Role",
                                                            "Are you the owner of this coach?",

                                                           "Yes", "No");

                        int roleId = wannaBeOwner ? (int)CoachRole.Owner : (int)CoachRole.Guest;

						UserCoachRoleUpdate update = new UserCoachRoleUpdate() { CoachRole = roleId, UserId = SettingsAccessor.GetMyUserId() };
                        Message message = new Message { Data = MessageSerializer.SerializeObject(update, false), MessageType = MessagingEnums.MessageTypes.MobileChangeUserRole };

                        CommunicationCenter cc = CommunicationCenter.GetInstance ();
                        cc.SendMessage(message);

                        // We claimed the coach, update the value so the coach can know we own it.
                        if (wannaBeOwner)
                        {
                            cc.NoCoachOwner = false;
                        }

                    break;
                }
                case MessagingEnums.MessageTypes.SendInternetInstallInfo:
					await NavigationService.NavigateAsync(NavigationLogic.CoachSoftwareUpdatingViewNavigation);
                    break;
                
                case MessagingEnums.MessageTypes.DeviceIsUnlinked:
                    CommunicationCenter.GetInstance().NoCoachOwner = true;
                    alertAndLogout();
                    break;
                case MessagingEnums.MessageTypes.SystemRemoveUser:
                    var removedUserProfile = MessageSerializer.DeserializeObject<UserProfile>(msg.Data, false);
                    // Only removal of this user logs out. Removal of other users is ignored.
                    if (removedUserProfile.UserId.Equals(SettingsAccessor.GetMyUserId()))
                    {
                        alertAndLogout();
                    }
                    break; 
                case MessagingEnums.MessageTypes.UpdateHasOwner:
                    var hasOwnerResponse = MessageSerializer.DeserializeString(msg.Data);
                    // Some user now owns the coach. If that owner is not this user, this user is
                    // logged out.
                    CommunicationCenter.GetInstance().NoCoachOwner = false;
                    if (!hasOwnerResponse.Equals(SettingsAccessor.GetMyUserId()))
                    {
                        alertAndLogout();
                    }
                    break;
                case MessagingEnums.MessageTypes.WidgetVisibility:
                    var visibilityChange = MessageSerializer.DeserializeObject<WidgetVisibilityDetails>(msg.Data, false);
                    if (visibilityChange != null)
                    {
                        var matchedLocal = true;
                        // The shorter of the two lists bounds the loop. Extra incoming flags are
                        // ignored, and local flags beyond the incoming count keep their values and
                        // do not affect matchedLocal.
                        var length = Math.Min(visibilityChange.VisibilityFlags.Count, PageViewViewModel.WidgetVisibility.Length);
                        for (int i = 0; i < length; i++)
                        {
                            var flag = visibilityChange.VisibilityFlags[i];
                            // matchedLocal stays true only if every compared flag already equalled
                            // the local one, which tells the override whether anything actually
                            // changed. The local copy is overwritten either way.
                            matchedLocal = matchedLocal && (flag == PageViewViewModel.WidgetVisibility[i]);

                            PageViewViewModel.WidgetVisibility[i] = flag;
						}

						// If the incoming list is empty, nothing is compared and matchedLocal is
						// reported as true.
						HandleWidgetVisibilityChange (matchedLocal);
                    }
                    break;

                case MessagingEnums.MessageTypes.HomePageChanged:
                    var homePageId = MessageSerializer.DeserializeObject<int>(msg.Data, false);
                    SettingsAccessor.SetHomePage (homePageId);
                    break;

                case MessagingEnums.MessageTypes.InternetInformation:
                    var internetInfo = MessageSerializer.DeserializeObject<InternetInformation>(msg.Data, false);
                    CommunicationCenter.GetInstance().CoachInternetInformation = internetInfo;
					break;

				case MessagingEnums.MessageTypes.ServiceMode:
				{
					var response = MessageSerializer.DeserializeObject<ServiceModeData> (msg.Data, false);

					var notice = string.Empty;
					var cc = CommunicationCenter.GetInstance();
					if (response.State == ServiceModeState.In)
					{
						cc.IsInServiceMode = true;
						notice = "The coach is currently in service mode";

						// Until is read with .Value, so an In state that carries no Until throws
						// here. A time already passed, or under a minute away, gives zero whole
						// minutes and leaves out the remaining-time clause.
						var timeout = response.Until.Value - DateTime.Now;
						if (timeout.TotalMinutes >= 1)
						{
							notice += string.Format (" and will be for another {0} minutes", (int)timeout.TotalMinutes);
						}

						notice += ".";
					}
					else if (response.State == ServiceModeState.Exit)
					{
						cc.IsInServiceMode = false;
						notice = "The coach is now exiting service mode.";
					}

					// States other than In and Exiting leave the notice empty and change nothing,
					// so no dialog appears.
					if (!string.IsNullOrEmpty (notice))
					{
						ShowMessageDialog (notice, "Service Mode", "OK");
					}
					break;
				}

                default:
			        break;
            } 

		}

		private async Task<bool> CheckMessageProtocolVersion(int coachMajor, int coachMinor)
		{
			bool installedNewSoftwareOnCoach = false;
			// The hub that brought the coach's versions: a sign-out or a close during the awaits
			// before this call closes it, and the new hub GetInstance would make has no versions.
			var cc = subscribedCenter ?? CommunicationCenter.GetInstance ();

			// A major mismatch in either direction always counts, while a minor mismatch counts
			// only once its absolute distance reaches the allowance. With an allowance of 2,
			// mobile 3.4 accepts coach 3.3 and 3.5 but not 3.2 or 3.6.
			bool majorDifference = coachMajor != cc.MobileMajorMPV;
			int minorDiffAmt = Math.Abs (coachMinor - cc.MobileMinorMPV);

			if (majorDifference || minorDiffAmt >= CommunicationCenter.MPV_MINOR_DIFF_ALLOWANCE)
			{
				string mpvDiffMessage = string.Format ("Coach MPV is {0}.{1} and Mobile MPV is {2}.{3}", coachMajor, coachMinor, cc.MobileMajorMPV, cc.MobileMinorMPV);

				// Only a minor difference that is at least MPV_MINOR_DIFF_ALLOWANCE gets here
				// without a major difference, so the coach is behind when the mobile minor is
				// higher. For example, mobile 2.5 against coach 2.3 with an allowance of 2 asks
				// for a coach update, while coach 2.7 asks for an app update.
				bool coachShouldBeUpdated = (majorDifference && cc.MobileMajorMPV > coachMajor) || (!majorDifference && cc.MobileMinorMPV > coachMinor);
				if (coachShouldBeUpdated)
				{
					if (cc.CanUpdateCoachSoftware ())
					{
						// Required coach updates are allowed only over Bluetooth, because the
						// software zip is sent over that link.
						if (cc.IsBluetoothConnected)
						{
							string msg = string.Format ("{0}{1}{1}{2}", "The software on the coach must be updated before continuing.", 
								Environment.NewLine, "Choose Install to update or Close to exit the app.");

							bool update = await ShowConfirmationDialog ("Software Update Required", msg, "Install", "Close");
							if (update)
							{
								// No prompt is shown here because the user already chose Install
								// in the required-update dialog.
								var swInfo = await CheckSoftwareUpdate (false);
								// A failure with ShowMessage false, from the location-settings
								// redirect, counts as installed and does not close the app.
								if (!swInfo.Status && swInfo.ShowMessage)
								{
									var msg2 = string.Format ("{0}{1}{1}{2}", swInfo.Message, Environment.NewLine, "The app will now close.");
									await ShowMessageDialog (msg2, "Update Failed", "Ok");

									ThrowExitException (mpvDiffMessage + " and software update failed.");
                                    // Don't fall to return below - we've canceled the connect because of the failure!
								}
								else
								{
									installedNewSoftwareOnCoach = true;
								}
							}
							else
							{
								ThrowExitException (mpvDiffMessage + " but user chose to not update the coach software.");
							}
						}
						else
						{
							var msg = string.Format("{0}{1}{1}{2}", "The software on the coach needs updated but you must be connected over Bluetooth to do the update",
								Environment.NewLine, "Please connect to the coach via Bluetooth to update the software.  The app will now close.");

							await ShowMessageDialog (msg, "Unable to Update", "Ok");

							ThrowExitException (mpvDiffMessage + " and user isn't connected via Bluetooth.");
							// Don't fall to return below - we've canceled the connect because the user isn't on Bluetooth!
						}
					}
					else
					{
						var msg = string.Format ("{0}{1}{1}{2}", "The software on the coach needs updated but you do not have the permissions needed to do the update",
							Environment.NewLine, "Please have the coach owner update the software.  The app will now close.");

						await ShowMessageDialog (msg, "Unable to Update", "Ok");

						ThrowExitException (mpvDiffMessage + " and user doesn't have permission to update.");
						// Don't fall to return below - we've canceled the connect because the user doesn't have the permissions!
					}
				}
				else
				{
					var msg = string.Format("{0}{1}{1}{2}", "This mobile application needs to be updated to work with the coach.",
						Environment.NewLine, "The app will now close so you can update it from the store.");

					await ShowMessageDialog (msg, "App Update Required", "OK");

					ThrowExitException (mpvDiffMessage + ".  Closing app for user to install update.");
					// Don't fall to return below - we've canceled the connect because the mobile app is out of date with the coach!
				}
			}

			// Returns true only when the user accepted the install and SendSoftwareToCoach
			// reported success. Every failure path schedules an ExitException, but that exception
			// is raised later on the main thread, so execution still reaches this line and returns
			// false.
			return installedNewSoftwareOnCoach;
        }

        // This is a hack for iOS because calling BeginInvokeOnMainThread then Navigating away will
        // lock up the app as it has no UI thread.
        private static void ThrowExitException(string message)
        {
            // The exception is thrown inside a main-thread callback rather than to this caller, so
            // it escapes the UI loop instead of being caught by the awaiting message handler. Code
            // after a ThrowExitException call keeps running until that callback fires.
            Device.BeginInvokeOnMainThread(() =>
            {
                throw new ExitException(message);
            });
        }

		public virtual void HandleWidgetVisibilityChange (bool matchedLocal)
		{
		}

		protected void RequestNetworkStatus()
		{
			if (SettingsAccessor.IsCoachOwner)
			{
	            Message netInfoMessage = new Message (MessagingEnums.MessageTypes.InternetInformation, null);
				CommunicationCenter.GetInstance().SendMessage(netInfoMessage);
			}
		}

        private static string pageBuildFail = "Failed to build page.";

		private async void alertAndLogout()
		{
			// The dialog is not awaited, so logout and navigation start while the message is still
			// showing.
			ShowMessageDialog ("Your access to the coach has been removed.", "Access Removed", "OK");
			await UserManagement.Logout (SettingsAccessor, NavigationService, true);
		}

		protected async void PromptForWifi(Message message, string navigationDestination, NavigationParameters parametersForReturn, bool absoluteNavigation)
		{
			ConfirmConfig alert = null;

			// A message with data uses the coach's own dialog text. Otherwise the default Wi-Fi
			// prompt is used, with the library's default OK text.
			if (message.Data != null && message.Data.Length > 0)
			{
				var notification = MessageSerializer.DeserializeObject<Notification> (message.Data, false);

				alert = new ConfirmConfig { Title = notification.Title, Message = notification.Message, OkText = notification.OkText, CancelText = notification.CancelText };
			}
			else
			{
				// If no message was included, we'll bypass the dialog and just go straight to
				// the Wi-Fi navigation.  This won't happen for all messages, like the push
				// notifications where the device requests to register, but can't add it in
				// due to not being on Wi-Fi.  This has "promptUser" specified and adds a flag
				// to the registration successful message about user cancel - a registration message
				// without a message string so we don't confirm when the user cancels this message.
				alert = new ConfirmConfig { Title = wifiTitle, Message = wifiMessage, CancelText = wifiCancelText };
			}
				
			if (await UserDialogs.Instance.ConfirmAsync (alert))
			{
				var navParams = new NavigationParameters();
				navParams.Add(ParameterKeys.NavigationDestination, navigationDestination);
				navParams.Add(ParameterKeys.NavigationAbsolute, absoluteNavigation);
				// The return target is passed along so the Wi-Fi page can navigate back to where
				// the user was after connecting.
				navParams.Add(ParameterKeys.NavigationDetails, parametersForReturn);

				await NavigationService.NavigateAsync(NavigationLogic.AvailableWifiNetworksNavigation, navParams);
			}
		}

		protected async void PromptForMobileWifi (string title, string message, string okText)
		{
			var alert = new ConfirmConfig{ Title = title, Message = message, OkText = okText };

			if (await UserDialogs.Instance.ConfirmAsync (alert))
			{
				DeviceController.OpenWifiSettings();
			}
		}

		protected async void AlertNoInternet()
		{
			var alert = new ConfirmConfig { Title = ApplicationMessages.NoInternetTitle, Message = ApplicationMessages.NoInternetMessage };
			// The result is ignored because this alert only informs the user.
			await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync (alert);
        }

        private void ShowDialogOnUiThread (object connectionInfo) 
        {
            ShowConnectionErrorDialog (connectionInfo as ConnectionEventArgs);
		}

		/// <summary>
		/// Called when the coach sends this message in response to us asking if we are the owner.
		/// This message also contains a list of all the profiles that can be selected.
		/// </summary>
		/// <param name="linkInfo">Link info.</param>
		private void UpdateOwnerStatus(CoachLinkInformation linkInfo)
		{
			UserProfile userProfile = SettingsAccessor.GetUserInformation();
			if (userProfile != null)
			{
			    // We just need to update the coach role.
			    UserProfile userUpdate = linkInfo.Users.FirstOrDefault (u => u.UserId.Equals (userProfile.UserId));
			    if (userUpdate != null)
			    {
			        SettingsAccessor.ConnectedCoachRole = userUpdate.CoachRole;
			        SettingsAccessor.HasVideoAccess = userUpdate.PermissionVideoAccess;
			    }
			}

			// This is up here because if we created the user before searching for an owner (in the scenario we are the owner) we would
			// be making an api call unnecessarily.

			// Check if a user is in link table as an owner.
			var owner = linkInfo.Users.FirstOrDefault (u => u.CoachRole == (int)CoachRole.Owner);
			// Null Users would throw here, and with no owner row the coach is marked ownerless.
			CommunicationCenter.GetInstance().NoCoachOwner = owner == null;
		}

        private void UpdateUserPermissions(UserPermissions permissionInfo)
        {
            UserProfile userProfile = SettingsAccessor.GetUserInformation();
            // Permission changes for other users are ignored.
            if (userProfile != null && permissionInfo.UserId.Equals(userProfile.UserId))
            {
                SettingsAccessor.HasVideoAccess = permissionInfo.HasVideoAccess;
                SettingsAccessor.ConnectedCoachRole = permissionInfo.IsOwner ? (int)CoachRole.Owner : (int)CoachRole.Guest;
            }
        }

        private async Task<StatusResponse> CheckSoftwareUpdate(bool promptUser = true)
        {
            // The default is a shown failure, which is the result when no update exists or the
            // user chooses Wait.
            StatusResponse updateStatus = new StatusResponse() { Status = false, Message = "A software update could not be found for the coach.", ShowMessage = true };

            var update = await SoftwareUpdatesLogic.GetCurrentSoftwareInfo(SettingsAccessor.ConnectedCoachId, SettingsAccessor.ConnectedCoachType);
            if (update != null)
            {
                string msg = string.Format("{1} {2}{0}{0}{3}", Environment.NewLine,
                                "This update contains enhancements and improvements to your coach control system.",
                                "You will not be able to connect to the coach with your mobile device for during this update.",
                                update.SoftwareReleaseNotes);

                bool doUpdate = promptUser ? await ShowConfirmationDialog("Software update ready to install",
                                                msg,
                                                "Install Now",
                                                "Wait") : true;
                if (doUpdate)
                {
                    // if this comes back false even the did update result will also be false and thereby we only need this one result.
                    updateStatus = await SendSoftwareToCoach(update, (SoftwareUpdateEnums.SoftwareUpdateTypes)SettingsAccessor.ConnectedCoachType);
                }
            }
            return updateStatus;
        }

        private async Task<StatusResponse> SendSoftwareToCoach(SoftwareInformation update, SoftwareUpdateEnums.SoftwareUpdateTypes coachType)
        {
            // The payload stays null for coach types that fetch the software themselves.
            byte[] softwareZip = null;   // Internet update assumes relay has the software so, we don't send it.

            // Only pull the zip for the file when WE can communicate with the coach.
            if (coachType == SoftwareUpdateEnums.SoftwareUpdateTypes.BtomApplication || coachType == SoftwareUpdateEnums.SoftwareUpdateTypes.BtomPlusApplication)
            {
                var cc = CommunicationCenter.GetInstance();

				// We absolutely must have location service permissions while obtaining the software update
				// as it asks for the SSID of the coach - on iOS this isn't possible with location disabled.
				if (!await cc.BluetoothServer.CheckPermissions ())
				{
					return new StatusResponse () { Status = false, Message = "You must allow access to location to install the new software.", ShowMessage = true };
				}

                // If the location is disabled, we have to bail on updating as it needs it to get the
                // SSID of the coach.
                if(!cc.BluetoothServer.IsLocationEnabled())
                {
                    var navParams = new NavigationParameters();
                    // This view model is passed so the location page can start the retry when
                    // location is turned on.
                    navParams.Add(ParameterKeys.FromViewModel, this);
					await NavigationService.NavigateAsync(new Uri(NavigationLogic.EnableLocationNavigation), navParams);

					// Retry would automatically be fired by the destination view
					return new StatusResponse () { Status = false, Message = string.Empty, ShowMessage = false };
                }

                var data = await SoftwareUpdatesLogic.GetSoftwareUpdate(update);
                if(data == null)
                {
					// if this fails, the user will see a generic message saying it failed with no reason.
					return new StatusResponse () { Status = false, Message = "We were unable to retrieve the new software.", ShowMessage = true };
                }

                // we want to send the zip.
                softwareZip = data.SoftwareUpdateZip;
			}

			SoftwareUpdate info = new SoftwareUpdate() { SoftwareInfo = update, SoftwareUpdateZip = softwareZip };
			var message = new Message() { Data = MessageSerializer.SerializeObject(info, false), MessageType = MessagingEnums.MessageTypes.CoachSoftwareUpdate };

            // Sending runs off the UI thread because the payload may be a whole software zip.
            await Task.Run(() =>
            {
                CommunicationCenter.GetInstance().SendMessage(message);
            });

            // returning this object is useless if this was called from the UI always success. if it comes from checkSoftwareUpdate call we'll have to change this.
            return new StatusResponse() { Status = true };
        }
    }
}
