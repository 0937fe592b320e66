/*
 * Shows the users linked to the connected coach and lets an owner put the coach into pairing mode.
 * Each visit requests the user list through the communication center and shows the loading
 * overlay. The reply, handled in HandleCoachMessage, rebuilds the list sorted by name, while a
 * timer clears the overlay and shows an error if no reply comes in time. The pair command is
 * enabled only when the page is not read-only and no pairing wait is running, and a second timer
 * re-enables it after the pairing period.
 */
using SolreDor;
using SoldeVo;
using IxlaRo;
using IxlaRo.MessagingStack;
using IxlaRo.MessagingStack.MessageData;
using IxsaTec.Helpers;
using static IxsaTec.Util.ThreadRunnerAccess;
using MivaZo.ComponentViewModels.Users;
using MivaZo.Helpers;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace MivaZo
{
    public class UsersPageViewModel : CoachCommunicationViewModel
    {
        private CustomTimer userRequestTimeout;
        private CustomTimer pairingTimer;
        private bool readOnly;
        /// <summary>
        /// Shared by all instances; PopulateUsers uses it as the reply timeout of 8 seconds.
        /// </summary>
        private static int timeoutDurationMilliseconds = 8000;
        private readonly int pairingDuration = 60000;        // Amount of time in ms that pairing is available for
        /// <summary>
        /// Raw flag; read it through PairingAllowed, which also takes ReadOnly into account.
        /// </summary>
        private bool pairingAllowed = true;

        public UsersPageViewModel(INavigationService navigationService, IPageDialogService dialogService) : base(navigationService, dialogService)
        {
            Title = "Users";
            PairCommand = new DelegateCommand(SendPairingCommand, CanPair);
            LoadUsersCommand = new DelegateCommand(PopulateUsers);
            // Starts with the empty placeholder so the list is not blank before the first reply.
            Users = new ObservableCollection<UserViewModel> { UserViewModel.EmptyUser };
        }

        public DelegateCommand PairCommand { get; set; }

        public DelegateCommand LoadUsersCommand { get; set; }

        public ObservableCollection<UserViewModel> Users { get; set; }

        public bool ReadOnly
        {
            get
            {
                return readOnly;
            }
            set
            {
                readOnly = value;
                // Changing read-only re-evaluates whether the pair command can run.
                PairCommand.RaiseCanExecuteChanged();
            }
        }

        public override bool IsBusy
        {
            get => isBusy;

            set
            {
                // Every set shows or hides the loading overlay, so setting false always removes
                // it.
                if (value)
                {
                    DeviceController.ShowLoadingOverlay(false);
                }
                else
                {
                    DeviceController.HideLoadingOverlay();
                }
                SetProperty(ref isBusy, value);
                OnPropertyChanged("IsBusy");
            }
        }

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            base.OnNavigatedFrom(parameters);
            // Cancels both timers when leaving, along with clearing the overlay.
            IsBusy = false;
            if (userRequestTimeout != null)
            {
                userRequestTimeout.Cancel();
            }
            if (pairingTimer != null)
            {
                pairingTimer.Cancel();
            }
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            CommunicationCenter comm = CommunicationCenter.GetInstance();
            // Non-owners see the list read-only, unless the coach has no owner at all.
            if (!comm.IsOwner() && !comm.NoCoachOwner)
            {
                ReadOnly = true;
            }
            // A pairing wait cut short by leaving the page runs again, so the pair button opens.
            pairingTimer?.Start();
            PopulateUsers();
        }
        protected override async Task HandleCoachMessage(object sender, MessageEventArgs e)
        {
            await base.HandleCoachMessage(sender, e);

            Message message = e.Message;
            if (message.MessageType == MessagingEnums.MessageTypes.UsersRequest)
            {
                // The reply cancels the timeout so the error message is not shown after a
                // successful load.
                if (userRequestTimeout != null)
                {
                    userRequestTimeout.Cancel();
                }
                Users.Clear();


                CoachLinkInformation linkInfo = MessageSerializer.DeserializeObject<CoachLinkInformation>(message.Data, false);

                List<UserViewModel> systemUsers = new List<UserViewModel>();
                foreach (UserProfile user in linkInfo.Users)
                {
                    // Each user view model receives the ReadOnly value current at the moment it is
                    // created.
                    systemUsers.Add(new UserViewModel(new UserInfoViewModel(user), NavigationService, ReadOnly));
                }
                // An empty user list shows the placeholder again instead of an empty list.
                if (systemUsers.Count == 0)
                {
                    Users.Add(UserViewModel.EmptyUser);
                }
                else
                {
                    foreach (UserViewModel user in systemUsers.OrderBy(u => u.Fullname))
                    {
                        Users.Add(user);
                    }
                }
                IsBusy = false;
            }
            else if (message.MessageType == MessagingEnums.MessageTypes.PairingMode)
            {
                bool enableCoachPairing = MessageSerializer.DeserializeObject<bool>(message.Data, false);
                // Only an enabling reply shows the notice; the seconds shown come from
                // pairingDuration, 60000 / 1000 = 60.
                if (enableCoachPairing)
                {
                    UiThreadRunner.RunOnUiThread(NotifyUserOfPairing, $"Your coach will be available to pair for the next {pairingDuration / 1000} seconds.");
                }
            }
        }

        private void PopulateUsers()
        {
            IsBusy = true;
            Message message = new Message
            {
                MessageType = MessagingEnums.MessageTypes.UsersRequest
            };
            CommunicationCenter.GetInstance().SendMessage(message);
            // If no UsersRequest reply arrives within 8 seconds, clears busy and tells the user. A
            // new request cancels and replaces the earlier timer.
            userRequestTimeout?.Cancel();
            userRequestTimeout = new CustomTimer(timeoutDurationMilliseconds, () =>
            {
                IsBusy = false;
                UiThreadRunner.RunOnUiThread(ShowMessageOnUi, "Sorry, we weren't able to retrieve user information from your coach. Please try again.");
                if (userRequestTimeout != null)
                {
                    userRequestTimeout.Cancel();
                }
            });
            userRequestTimeout.Start();
        }

        private void SendPairingCommand()
        {
            // Disable the pairing button for some amount of time to prevent pairing spamming
            Message request = new Message(MessagingEnums.MessageTypes.PairingMode, true);
            CommunicationCenter.GetInstance().SendMessage(request);
            // Disables the pair button for pairingDuration (60 s). Leaving the page cancels the
            // timer, and coming back starts it again.
            PairingAllowed = false;
            pairingTimer = new CustomTimer(pairingDuration, () =>
            {
                PairingAllowed = true;
                pairingTimer.Cancel();
            });
            pairingTimer.Start();
        }

        private bool PairingAllowed
        {
            get
            {
                // False whenever ReadOnly is set, so a read-only viewer cannot pair even after the
                // wait ends. The setter refreshes the command's enabled state.
                return pairingAllowed && !ReadOnly;
            }
            set
            {
                pairingAllowed = value;
                PairCommand.RaiseCanExecuteChanged();
            }
        }

        private bool CanPair()
        {
            return PairingAllowed;
        }
        
        /// <summary>
        /// Takes an object because it is run through RunOnUiThread with the message text passed as
        /// the argument.
        /// </summary>
        private async void NotifyUserOfPairing(object message)
        {
            await DialogService.DisplayAlertAsync("Bluetooth Pairing", message.ToString(), "OK");
        }
    }
}
