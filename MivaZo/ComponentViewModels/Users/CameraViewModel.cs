/*
 * Wraps one camera's details as a list item; selecting it opens the camera page with the camera,
 * the parent's full configuration list and a just-added flag. SelectCamera sets that flag for a
 * single navigation.
 */
using SoldeVo;
using MivaZo.Helpers;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using System;

namespace MivaZo.ComponentViewModels.Users
{
    public class CameraViewModel : BaseViewModel
    {
        private CameraInformation cameraDetails;
        private bool justAdded = false;


        private VideoConfigurationPageViewModel Parent { get; set; }

        public CameraViewModel(INavigationService navigationService, IPageDialogService dialogService, VideoConfigurationPageViewModel parent) : base(navigationService, dialogService)
        {
            Parent = parent;
            CameraPage = new DelegateCommand(CameraSelected);
        }

        public DelegateCommand CameraPage { get; set; }

        public CameraInformation CameraDetails
        {
            get { return cameraDetails; }
            set
            {
                SetProperty(ref cameraDetails, value);
                // Detail is derived from the camera details, so the view is told it changed as
                // well.
                RaisePropertyChanged(nameof(Detail));
            }
        }

        public string Detail
        {
            get 
            {
                // The IP is preferred; a null or empty IP falls back to the URL, so Action "A"
                // with no IP and URL "u" gives "A - u".
                string ip = cameraDetails.Ip;
                if(string.IsNullOrEmpty(ip))
                {
                    ip = cameraDetails.URL;
                }

                return CameraDetails.Action + " - " + ip;
            }
        }

        private async void CameraSelected()
        {
            NavigationParameters p = new NavigationParameters();
            p.Add(ParameterKeys.CameraInformation, cameraDetails);
            p.Add(ParameterKeys.CameraConfigInformation, Parent.CameraConfigurations);
            p.Add(ParameterKeys.JustAddedCamera, justAdded);

            await NavigationService.NavigateAsync("CameraPage", p);
        }

        public void SelectCamera()
        {
            // CameraSelected reads the flag while building its parameters, before its first await,
            // so resetting it right after the call does not affect that navigation.
            justAdded = true;
            CameraSelected();
            justAdded = false;
        }
    }
}
