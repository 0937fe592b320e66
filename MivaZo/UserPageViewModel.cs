/*
 * Shows one linked coach user and lets the viewer change that user's owner role and video access,
 * or remove the user from the coach. The user arrives as a navigation parameter. Every change is
 * sent to the coach as a message through the shared communication center and is reflected locally
 * at once, without waiting for a reply. Removal waits a fixed time and then returns to the users
 * list.
 */
using SolreDor;
using IxlaRo;
using IxlaRo.MessagingStack;
using IxlaRo.MessagingStack.MessageData;
using MivaZo.ComponentViewModels.Users;
using MivaZo.Helpers;
using MivaZo.Logic;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace MivaZo
{
    public class UserPageViewModel : CoachCommunicationViewModel
    {
        public UserPageViewModel(INavigationService navigationService, IPageDialogService dialogService) : base(navigationService, dialogService)
        {
            RemoveLinkedUser = new DelegateCommand(LinkedUserRemove);
            BackToUsers = new DelegateCommand(BackToUsersPage);
        }

        public DelegateCommand RemoveLinkedUser { get; set; }

        public DelegateCommand BackToUsers { get; set; }

        public string BackToUsersText { get { return "Back To Users"; } }

        public bool OwnerRole
        {
            get
            {
                if (UserInfo == null)
                {
                    return false;
                }

                return UserInfo.IsOwner();
            }
            // The requested value is only compared: the new role comes from GetNextRole, is stored
            // on the user and sent to the coach. The video and privilege properties are re-raised
            // because both read OwnerRole.
            set
            {
                if ((UserInfo != null) && (UserInfo.IsOwner() != value))
                {
                    UserInfo.UserInfo.CoachRole = UserInfo.GetNextRole();
                    ChangeCoachRole(UserInfo.UserInfo.CoachRole);
                    OnPropertyChanged("OwnerRole");
                    OnPropertyChanged("HasVideoAccess");
                    OnPropertyChanged("CanEditSpecialPrivileges");
                }
            }
        }

        public bool CanEditSpecialPrivileges
        {
            get
            {
                // Special privileges can be edited only for non-owners.
                return !OwnerRole;
            }
        }

        public bool HasVideoAccess
        {
            get
            {
                if (UserInfo == null)
                {
                    return false;
                }

                // Owners always read as having video access, whatever their stored flag says. The
                // setter compares against the stored flag, not this getter, so for an owner whose
                // flag is off, the flag can still be switched on and an update sent.
                return OwnerRole || UserInfo.HasVideoAccess;
            }
            set
            {
                if ((UserInfo != null) && (UserInfo.HasVideoAccess != value))
                {
                    UserInfo.HasVideoAccess = value;
                    SendUserPermissions();
                    OnPropertyChanged("HasVideoAccess");
                }
            }
        }

        public bool SystemHasVideo
        {
            get
            {
                return CommunicationCenter.GetInstance().SystemHasVideo;
            }
        }

        /// <summary>
        /// Sends the values as the getters report them, so for an owner HasVideoAccess goes out as
        /// true even when the stored flag is false.
        /// </summary>
        private void SendUserPermissions()
        {
            Message message = new Message
            {
                MessageType = MessagingEnums.MessageTypes.UserCoachPermissions,
                Data = MessageSerializer.SerializeObject(new UserPermissions
                {
                    UserId = UserInfo.UserId,
                    HasVideoAccess = HasVideoAccess,
                    IsOwner = OwnerRole
                }, false)
            };

            CommunicationCenter.GetInstance().SendMessage(message);
        }

        public string Title
        {
            get
            {
                if (UserInfo==null)
                {
                    return "";
                }
                return UserInfo.Fullname;
            }
        }

        public string Username
        {
            get
            {
                if (UserInfo == null)
                {
                    return "";
                }
                return UserInfo.Username;
            }
        }

        public UserInfoViewModel UserInfo { get; set; }

        public override bool IsBusy
        {
            get
            {
                return isBusy;
            }
            // Every set shows or hides the loading overlay, even when the value is unchanged.
            set
            {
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
            // Keeps the overlay from staying up after leaving, including after the removal wait.
            IsBusy = false;
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            // Without the parameter, the previously shown user is kept. With it, every derived
            // property is re-raised so that the bindings read the new user.
            if (parameters.ContainsKey(ParameterKeys.UserInformation))
            {
                UserInfo = (UserInfoViewModel)parameters[ParameterKeys.UserInformation];
                OnPropertyChanged("Username");
                OnPropertyChanged("Title");
                OnPropertyChanged("OwnerRole");
                OnPropertyChanged("HasVideoAccess");
                OnPropertyChanged("SystemHasVideo");
                OnPropertyChanged("CanEditSpecialPrivileges");
            }
        }

        /// <summary>
        /// After confirmation, sends the removal request, keeps the overlay up for a fixed 10
        /// seconds and then goes to the users list. No reply from the coach is awaited; the users
        /// page loads its list with its own new request.
        /// </summary>
        private async void LinkedUserRemove()
        {
            bool result = await ShowConfirmationDialog("Remove User", "Are you sure you want to remove this user from the coach?", "Yes", "No");
            if (result)
            {
                Message message = new Message
                {
                    MessageType = MessagingEnums.MessageTypes.RemoveLinkedUser,
                    Data = MessageSerializer.SerializeObject(UserInfo.UserInfo, false)
                };

                CommunicationCenter.GetInstance().SendMessage(message);

                IsBusy = true;

                await Task.Delay(10000);

                await NavigationService.NavigateAsync(NavigationLogic.UsersPageViewNavigation);
            }
        }

        /// <summary>
        /// Sends only the user ID and the new role; the local UserInfo was already updated by the
        /// OwnerRole setter.
        /// </summary>
        private void ChangeCoachRole(int nextRole)
        {
            UserCoachRoleUpdate roleUpdate = new UserCoachRoleUpdate { UserId = UserInfo.UserId, CoachRole = nextRole };

            Message message = new Message
            {
                MessageType = MessagingEnums.MessageTypes.UpdateUserCoachRole,
                Data = MessageSerializer.SerializeObject(roleUpdate, false)
            };

            CommunicationCenter.GetInstance().SendMessage(message);
        }

        private async void BackToUsersPage()
        {
            NavigationParameters parameters = new NavigationParameters();
            await NavigationService.NavigateAsync(NavigationLogic.UsersPageViewNavigation, parameters);
        }
    }
}
