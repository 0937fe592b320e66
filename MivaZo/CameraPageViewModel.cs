/*
 * Backs a camera setup page. OnNavigatedTo loads the list of video converters and the camera being
 * edited from navigation parameters. Save, Cancel and Delete each go back to the previous page,
 * passing a CameraInformation or null under the CameraInformation key. Ip and Url clear each other
 * when given a non-empty value. The selected converter's IsCustom flag decides which of the two
 * fields is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SoldeVo;
using MivaZo.Helpers;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;

namespace MivaZo
{
    public class CameraPageViewModel : CoachCommunicationViewModel
    {
        /// <summary>
        /// Cancel on a just-added camera and Delete both send back a CameraInformation whose Name
        /// is this value, with only the Id filled in.
        /// </summary>
        public static readonly string CAMERA_DELETED = "Camera Deleted";
        private int cameraId;
        private string name;
        private IList<string> actionOptions;
        private string action;
        private string ip;
        private string url;
        /// <summary>
        /// Set from the JustAddedCamera navigation parameter and read only by CancelChanges.
        /// </summary>
        private bool deleteIfNoChanges; //if true, should backout if changes cancelled, since it was just added

        public CameraPageViewModel(INavigationService navigationService, IPageDialogService dialogService) : base(navigationService, dialogService)
        {
            Title = "Camera Setup";

            SaveCommand = new DelegateCommand(SaveCamera);
            CancelCommand = new DelegateCommand(CancelChanges);
            DeleteCommand = new DelegateCommand(DeleteCamera);

            // The list must exist before PopulateActionOptions adds to it, so this order matters.
            actionOptions = new List<string>();
            PopulateActionOptions();
        }

        public DelegateCommand SaveCommand { get; private set; }
        public DelegateCommand CancelCommand { get; private set; }
        public DelegateCommand DeleteCommand { get; private set; }

        public string Name
        {
            get => name;
            set => SetProperty(ref name, value);
        }

        public IList<string> ActionOptions
        {
            get => actionOptions;
        }

        public string Action
        {
            get => action;
            set => SetProperty(ref action, value);
        }

        public string Ip
        {
            get => ip;
            set
            {
                // A non-empty Ip first sets Url to empty. Url's setter does not clear Ip for an
                // empty value, so the two setters stop after one step. For example, with Url "a"
                // and Ip set to "b", Url becomes "" and then Ip becomes "b".
                if (!string.IsNullOrEmpty(value)) 
                {
                    Url = string.Empty;
                }
                SetProperty(ref ip, value);
            }
        }

        public string Url
        {
            get => url;
            set
            {
                // This mirrors the Ip setter: a non-empty Url empties Ip first, so at most one of
                // the two holds text after either setter runs.
                if (!string.IsNullOrEmpty(value))
                {
                    Ip = string.Empty;
                }
                SetProperty(ref url, value);
            }
        }

        /// <summary>
        /// This private property is the backing store. The public setter compares references, so
        /// assigning the same list instance raises no change notice.
        /// </summary>
        private IList<VideoConverter> videoConfigurationOptions { get; set; }
        public IList<VideoConverter> VideoConfigurationOptions
        {
            get
            {
                return videoConfigurationOptions;
            }
            set
            {
                if (videoConfigurationOptions != value)
                {
                    videoConfigurationOptions = value;
                    RaisePropertyChanged(nameof(VideoConfigurationOptions));

                }
            }
        }

        private VideoConverter selectedVideoConfiguration { get; set; }

        public VideoConverter SelectedVideoConfiguration
        {
            get
            {
                return selectedVideoConfiguration;
            }
            set
            {
                if (selectedVideoConfiguration != value)
                {
                    selectedVideoConfiguration = value;
                    RaisePropertyChanged(nameof(SelectedVideoConfiguration));
                    // IpVisible and UrlVisible are computed from the selection, so the view must
                    // be told to re-read them here.
                    RaisePropertyChanged(nameof(IpVisible));
                    RaisePropertyChanged(nameof(UrlVisible));
                }
            }
        }

        /// <summary>
        /// With no converter selected, both IpVisible and UrlVisible are false. Otherwise exactly
        /// one of them is true.
        /// </summary>
        public bool IpVisible => selectedVideoConfiguration != null && !selectedVideoConfiguration.IsCustom;

        public bool UrlVisible => selectedVideoConfiguration != null && selectedVideoConfiguration.IsCustom;

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            // Nothing is loaded unless both keys are present; a camera without the converter list
            // is ignored.
            if (parameters.ContainsKey(ParameterKeys.CameraInformation)
                && parameters.ContainsKey(ParameterKeys.CameraConfigInformation))
            {
                //store all of the defined camera converters
                VideoConfigurationOptions = (List<VideoConverter>)parameters[ParameterKeys.CameraConfigInformation];

                //get the camera type 
                VideoConverter currentVideoConverterConfig = VideoConfigurationOptions.First();
                CameraInformation cameraInfo = (CameraInformation)parameters[ParameterKeys.CameraInformation];

                //find the selected item
                foreach (VideoConverter vConverter in VideoConfigurationOptions)
                {
                    // First() needs at least one converter and is the fallback when no Id matches
                    // or cameraInfo is null. The loop does not break, so if Ids repeat, the last
                    // match wins.
                    if (vConverter.Id == cameraInfo?.ConfigurationId)
                    {
                        currentVideoConverterConfig = vConverter;
                    }
                }

                // The selection is set before Ip or Url is filled, so the visible field is right
                // when the values arrive.
                SelectedVideoConfiguration = currentVideoConverterConfig;


                if (cameraInfo != null)
                {
                    cameraId = cameraInfo.Id;
                    Name = cameraInfo.Name;
                    Action = cameraInfo.Action;
                    // Only the field matching the converter type is copied from cameraInfo. Ip is
                    // used for non-custom converters and URL for custom ones.
                    if (currentVideoConverterConfig.IsCustom)
                    {
                        Url = cameraInfo.URL;
                    }
                    else 
                    {
                        Ip = cameraInfo.Ip;
                    }
                }
            }

            if (parameters.ContainsKey(ParameterKeys.JustAddedCamera))
            {
                // The stored value must be a bool or this cast throws.
                deleteIfNoChanges = (bool)parameters[ParameterKeys.JustAddedCamera];
            }
        }

        /// <summary>
        /// Port, Protocol and StreamName come from the selected converter, not from the camera.
        /// This needs SelectedVideoConfiguration to be non-null, which OnNavigatedTo sets when both
        /// keys arrive.
        /// </summary>
        private async void SaveCamera()
        {
            NavigationParameters navigationParameters = new NavigationParameters();
            CameraInformation updatedCameraInfo = new CameraInformation()
            {
                Id = cameraId,
                Name = Name,
                Action = Action,
                Ip = Ip,
                URL = Url,
                ConfigurationId = selectedVideoConfiguration.Id,
                Port = selectedVideoConfiguration.Port,
                Protocol = selectedVideoConfiguration.Protocol,
                StreamName = selectedVideoConfiguration.StreamName
            };

            navigationParameters.Add(ParameterKeys.CameraInformation, updatedCameraInfo);
            await NavigationService.GoBackAsync(navigationParameters);
        }

        /// <summary>
        /// For a camera that was already there, going back with a null value means nothing changed.
        /// For a just-added one, it sends the same deletion marker as DeleteCamera.
        /// </summary>
        private async void CancelChanges()
        {
            NavigationParameters navigationParameters = new NavigationParameters();

            //since this was just added, assume they want to go back to configuration where they started, which is to delete
            if (deleteIfNoChanges)
            {
                CameraInformation updatedCameraInfo = new CameraInformation()
                {
                    Id = cameraId,
                    Name = CAMERA_DELETED
                };
                navigationParameters.Add(ParameterKeys.CameraInformation, updatedCameraInfo);
            }
            else
            {
                navigationParameters.Add(ParameterKeys.CameraInformation, null);
            }

            await NavigationService.GoBackAsync(navigationParameters);
        }

        private async void DeleteCamera()
        {
            // Only a "Yes" answer navigates back. On "No" the page stays open as it is.
            if (await DialogService.DisplayAlertAsync("Delete Camera?", "Are you sure you want to delete " + Name + "?", "Yes", "No"))
            {
                NavigationParameters navigationParameters = new NavigationParameters();
                CameraInformation updatedCameraInfo = new CameraInformation()
                {
                    Id = cameraId,
                    Name = CAMERA_DELETED
                };
                navigationParameters.Add(ParameterKeys.CameraInformation, updatedCameraInfo);
                await NavigationService.GoBackAsync(navigationParameters);
            }
        }

        /// <summary>
        /// Builds CONVERTER_NAME followed by ACAM_PREFIX with 1 through MAX_ACAMS appended. If
        /// MAX_ACAMS were 3, the list would hold four entries. A value below 1 adds only
        /// CONVERTER_NAME.
        /// </summary>
        private void PopulateActionOptions()
        {
            actionOptions.Add(CameraInformation.CONVERTER_NAME);

            for (int i = 1; i <= CameraInformation.MAX_ACAMS; i++)
            {
                actionOptions.Add(CameraInformation.ACAM_PREFIX + i);
            }
        }

    }
}
