/*
 * Backs a page that lists the coach's cameras and lets the user add, edit and delete them. Two
 * sources are loaded together: the camera list is requested from the coach as a
 * CameraConfiguration message whose reply arrives in HandleCoachMessage, and the video converter
 * configurations are fetched over HTTP. Each source clears its own waiting flag when done. The
 * IsLoadingData setter calls ProcessData when the combined flag falls, so camera view models are
 * built only after both sources have answered. Edits from a camera page come back as a navigation
 * parameter, and the whole list is then sent to the coach.
 */
using IxlaRo;
using IxlaRo.MessagingStack;
using MessageData = IxlaRo.MessagingStack.MessageData;
using MivaZo.ComponentViewModels.Users;
using Prism.Commands;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using SolreDor;
using SoldeVo;
using IxsaTec;
using IxsaTec.Settings;
using MivaZo.Helpers;
using Prism.Navigation;
using Prism.Services;
namespace MivaZo
{
    public class VideoConfigurationPageViewModel : CoachCommunicationViewModel
    {
        /// <summary>
        /// This caps the list in both CanAdd and AddDefaultCamera, so adding stops silently at 15
        /// cameras.
        /// </summary>
        private const int MAX_CAMERAS = 15;
        private const string DEFAULT_CAMERA_NAME = "A Camera";
        private const string DEFAULT_CAMERA_IP = "0.0.0.0";
        private bool addVisible;
        public VideoConfigurationPageViewModel(INavigationService navigationService,
            IPageDialogService dialogService)
            : base(navigationService, dialogService)
        {
            Title = "Video Configuration";
            // The refresh command reloads the cameras from the coach, and the converter list only
            // if none is held. The add command appends one default camera.
            LoadCamerasCommand = new DelegateCommand(RefreshData);
            AddCameraCommand = new DelegateCommand(AddDefaultCamera);
            Cameras = new ObservableCollection<CameraViewModel>();
        }
        public DelegateCommand LoadCamerasCommand { get; set; }
        public DelegateCommand AddCameraCommand { get; set; }
        public ObservableCollection<CameraViewModel> Cameras { get; set; }
        public List<VideoConverter> CameraConfigurations { get; set; }
        public bool CanAdd
        {
            // Computed on each read; nothing here raises a change notification for it.
            get { return Cameras.Count < MAX_CAMERAS; }
        }
        public bool AddVisible
        {
            get { return this.addVisible; }
            set { this.SetProperty(ref this.addVisible, value); }
        }
        private MessageData.CameraConfigurationData coachCameraConfigurationData { get; set; }
        private bool isLoadingData = false;
        private bool IsLoadingData
        {
            get { return this.isLoadingData; }
            set
            {
                // ProcessData runs only when the flag actually falls from true to false. Setting
                // it to false when it is already false, as after an unrequested coach message,
                // does not rebuild the list.
                if (this.isLoadingData != value)
                {
                    this.isLoadingData = value;
                    if (!value)
                    {
                        ProcessData();
                    }
                }
            }
        }
        private bool IsWaitingForCameras { get; set; }
        private bool IsWaitingForCameraConfiguration { get; set; }
        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            if (parameters.ContainsKey(ParameterKeys.CameraInformation))
            {
                // This value comes back from a camera page. A Name equal to CAMERA_DELETED marks
                // the matching camera for removal; otherwise its details replace the old ones.
                // Only the first camera with that Id is handled.
                CameraInformation cameraDetails = (CameraInformation)parameters[ParameterKeys.CameraInformation];

                if (cameraDetails != null)
                {
                    CameraViewModel deleteCamera = null;
                    foreach (CameraViewModel camera in this.Cameras)
                    {
                        if (camera.CameraDetails.Id == cameraDetails.Id)
                        {
                            if (cameraDetails.Name == CameraPageViewModel.CAMERA_DELETED)
                            {
                                deleteCamera = camera;
                                break;
                            }
                            else
                            {
                                camera.CameraDetails = cameraDetails;
                                break;
                            }
                        }
                    }
                    if (deleteCamera != null)
                    {
                        Cameras.Remove(deleteCamera);
                    }
                    // After any change from the camera page, the whole list is sent to the coach,
                    // not just the edited camera.
                    SaveConfiguration();
                }

            }
            else
            {
                LoadCameras();
            }
            // Converter configurations are fetched only when none are held, so a failed earlier
            // fetch is retried on the next visit. The returned task is not awaited.
            if (CameraConfigurations == null || CameraConfigurations.Count == 0)
            {
                LoadCameraConfigurations();
            }
        }

        protected override async Task HandleCoachMessage(object sender, MessageEventArgs e)
        {
            await base.HandleCoachMessage(sender, e);
            Message message = e.Message;
            if (message.MessageType == MessagingEnums.MessageTypes.CameraConfiguration)
            {
                if (message.Data != null)
                {
                    this.coachCameraConfigurationData = MessageSerializer.DeserializeObject<MessageData.
                        CameraConfigurationData>(message.Data);
                }
                // Any CameraConfiguration message ends the wait, even one without data. Because
                // LoadCameras clears the stored data before asking, a reply without data leaves no
                // coach cameras.
                this.IsWaitingForCameras = false;
                // The combined flag stays true until both sources finish. For example, if the
                // converters arrived first, this coach reply is what drops it to false and
                // triggers ProcessData.
                IsLoadingData = IsWaitingForCameraConfiguration || IsWaitingForCameras;
                IsBusy = IsLoadingData;
            }
        }

        private void SaveConfiguration()
        {
            // An empty list is sent too, so removing the last camera removes it on the coach.
            MessageData.CameraConfigurationData cameraConfigurationData = new MessageData.
                CameraConfigurationData
            {
                Cameras = new List<CameraInformation>()
            };
            foreach (CameraViewModel camera in this.Cameras)
            {
                cameraConfigurationData.Cameras.Add(new CameraInformation
                {
                    Id = camera.CameraDetails.Id,
                    Name = camera.CameraDetails.Name,
                    Action = camera.CameraDetails.Action,
                    Ip = camera.CameraDetails.Ip,
                    URL = camera.CameraDetails.URL,
                    Port = camera.CameraDetails.Port,
                    Protocol = camera.CameraDetails.Protocol,
                    ConfigurationId = camera.CameraDetails.ConfigurationId,
                    StreamName = camera.CameraDetails.StreamName
                });
            }
            var message = new Message(MessagingEnums.MessageTypes.CameraConfiguration,
                cameraConfigurationData);
            CommunicationCenter.GetInstance().SendMessage(message);
        }

        private void LoadCameras()
        {
            // The old coach data and the camera list are cleared before the request goes out, so
            // the list is rebuilt only from the reply.
            this.coachCameraConfigurationData = null;
            IsBusy = true;
            IsWaitingForCameras = true;
            this.IsLoadingData = true;
            Cameras.Clear();
            // This is a CameraConfiguration message with null data, the same message type that
            // SaveConfiguration sends with a list.
            Message message = new Message(MessagingEnums.MessageTypes.CameraConfiguration, null);
            CommunicationCenter.GetInstance().SendMessage(message);
        }
        private void ProcessData()
        {
            // Without converter configurations, for example after a failed fetch, no cameras are
            // built and AddVisible stays as it was.
            if (this.CameraConfigurations == null) { return; }
            List<CameraInformation> cameras = new List<CameraInformation>();
            if (this.coachCameraConfigurationData != null)
            {
                cameras = this.coachCameraConfigurationData.Cameras;
            }
            if (cameras != null && cameras.Count > 0)
            {
                foreach (CameraInformation cameraDetails in cameras)
                {
                    CameraViewModel camera = new CameraViewModel(this.NavigationService, this.DialogService, this);
                    // Details are copied into a new object, so editing a camera view model does
                    // not alter the stored coach data.
                    camera.CameraDetails = new CameraInformation
                    {
                        Id = cameraDetails.Id,
                        Name = cameraDetails.Name,
                        Action = cameraDetails.Action,
                        Ip = cameraDetails.Ip,
                        URL = cameraDetails.URL,
                        ConfigurationId = cameraDetails.ConfigurationId,
                        Port = cameraDetails.Port,
                        Protocol = cameraDetails.Protocol,
                        StreamName = cameraDetails.StreamName
                    };
                    Cameras.Add(camera);
                }
            }
            // When the coach returned no cameras, one default camera is added, so the page does
            // not open with an empty list.
            if (Cameras.Count == 0)
            {
                AddDefaultCamera();
            }
            this.AddVisible = true;
        }

        private void RefreshData()
        {
            this.AddVisible = false;
            LoadCameras();
            if (CameraConfigurations == null || CameraConfigurations.Count == 0)
            {
                LoadCameraConfigurations();
            }
        }
        public async Task LoadCameraConfigurations()
        {
            try
            {
                // Resetting to null first means a failed fetch leaves the list null, which
                // ProcessData treats as not ready.
                CameraConfigurations = null;
                this.IsLoadingData = true;
                this.IsWaitingForCameraConfiguration = true;
                this.IsBusy = true;
                string cameraConfiguration_uri = $"{GlobalConfig.APIUrl}Video/Index";

                List<VideoConverter> converters =
                    (await HttpRestService.Instance.GetDataList<VideoConverter>(cameraConfiguration_uri)).OrderBy(s => s.Name)
                        .ThenBy(s => s.Configuration)
                        .ThenBy(s => s.Version).ToList();
                // The Custom entry is appended after sorting, so it is always last, after the
                // server entries ordered by Name, Configuration and Version.
                converters.Add(new VideoConverter() { Name = "Custom", IsCustom = true });
                CameraConfigurations = converters;
            }
            catch (Exception)
            {
                this.ShowErrorDialog(new MessageData.Notification
                {
                    NotificationType = MessageData.Notification.NotificationTypes.ERROR,
                    Message = HttpRestService.UnableToConnectMessage,
                    Title = HttpRestService.UnableToConnectTitle
                });
            }
            finally
            {
                // The finally block clears this source's wait whether or not the fetch worked, so
                // a failure still lets the combined flag fall once the coach has replied.
                this.IsWaitingForCameraConfiguration = false;
                this.IsLoadingData = this.IsWaitingForCameraConfiguration || this.IsWaitingForCameras;
                this.IsBusy = this.IsLoadingData;
            }
        }

        private void AddDefaultCamera()
        {
            CameraViewModel camera = null;
            if (Cameras.Count < MAX_CAMERAS)
            {
                // With no cameras, the new camera gets Id 1.
                int cameraId = 0;
                if (Cameras.Count > 0)
                {
                    // The new Id is one more than the largest, e.g. Ids 3, 7, 2 give 8.
                    cameraId = Cameras.Max(c => c.CameraDetails.Id);
                }
                CameraInformation cameraDetails = new CameraInformation
                {
                    Name = VideoConfigurationPageViewModel.DEFAULT_CAMERA_NAME,
                    Action = CameraInformation.DEFAULT_CAMERA_ACTION,
                    Ip = VideoConfigurationPageViewModel.DEFAULT_CAMERA_IP,
                    Id = cameraId + 1,
                    ConfigurationId = -1
                };
                camera = new CameraViewModel(this.NavigationService, this.DialogService, this);
                camera.CameraDetails = cameraDetails;
                Cameras.Add(camera);
            }
            // At the limit nothing is added and nothing is selected; otherwise the new camera is
            // selected right away.
            if (camera != null)
            {
                camera.SelectCamera();
            }
        }
    }
}
