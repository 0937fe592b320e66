/*
 * Wraps a UserInfoViewModel for list display and, unless read-only, navigates to the user page
 * with that info when tapped. Its name and role properties pass straight through to the wrapped
 * info.
 */
using MivaZo.Helpers;
using Prism.Commands;
using Prism.Navigation;
using System;
using MivaZo.Logic;

namespace MivaZo.ComponentViewModels.Users
{
    public class UserViewModel
    {
        private INavigationService navigationService;
        /// <summary>
        /// Built with no navigation service, this sentinel gets no UserPage command, so that
        /// property stays null for the empty list entry.
        /// </summary>
        public static UserViewModel EmptyUser = new UserViewModel(UserInfoViewModel.EmptyUser, null);

        private UserInfoViewModel userInfo;
        private bool readOnly;

        public UserViewModel(UserInfoViewModel info, INavigationService navigationService, bool readOnly = false)
        {
            userInfo = info;
            // The command is created only when navigation is possible; otherwise UserPage is left
            // null.
            if(navigationService != null)
            {
                this.navigationService = navigationService;
                UserPage = new DelegateCommand(UserSelected);
            }
            this.readOnly = readOnly;
        }

        public DelegateCommand UserPage { get; set; }

        public string Username { get { return userInfo.Username; } }
        public string Fullname { get { return userInfo.Fullname; } }
        public string Firstname { get { return userInfo.Firstname; } }
        public string Lastname { get { return userInfo.Lastname; } }
        public string CoachRole { get { return userInfo.CoachRole; } }

        private async void UserSelected()
        {
            // Read-only items keep their command, but running it does nothing.
            if(!readOnly)
            {
                NavigationParameters p = new NavigationParameters();
                p.Add(ParameterKeys.UserInformation, userInfo);

                await navigationService.NavigateAsync(NavigationLogic.UserPageNavigation, p);
            }
        }
    }
}
