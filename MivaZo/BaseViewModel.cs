using System;
using System.Threading.Tasks;
using System.Timers;
using System.Collections.Generic;
using System.Net;

using SolreDor;
using MivaZo;
using MivaZo.ViewModelInterfaces;
using MivaZo.DependencyInterfaces;
using MivaZo.ComponentViewModels;
using MivaZo.Logic;

using IxsaTec;
using IxsaTec.Settings;

using IxlaRo.MessagingStack;
using IxlaRo.MessagingStack.EventArgClasses;
using IxlaRo.MessagingStack.MessageData;
using IxlaRo;
using SoldeVo;

using Newtonsoft.Json;
using MivaZo.Helpers;

using Xamarin.Forms;

using Prism.Mvvm;
using Prism.AppModel;
using Prism.Services;
using Prism.Navigation;

using Plugin.Connectivity;
using Acr.UserDialogs;


namespace MivaZo
{
    /// <summary>
    /// Base class for all view models.
    /// </summary>
    public class BaseViewModel : BindableBase, INavigationAware, IPageNavigationAware, IApplicationLifecycleAware
    {
        /// <summary>
        /// Method that processes a message received from the coach.
        /// </summary>
        /// <param name="e"></param>
        public delegate void MessageProcessor(MessageEventArgs e);

        #region Convenience Variables
        /// <summary>
        /// Tracks busy status of the application.
        /// </summary>
        protected bool isBusy;

        /// <summary>
        /// Title of the view model.
        /// </summary>
        private string title;

        /// <summary>
        /// Indicates whether this view model's page is the current page.
        /// </summary>
        protected bool currentPage = true;

        /// <summary>
        /// Indicates whether the page has navigated to after page load.
        /// </summary>
        private bool hasAppeared;
        #endregion Convenience Variables

        /// <summary>
        /// Serves as a lock to let processes know if they need to wait an update, or if they can continue on if an update is in progress.
        /// </summary>
        public static bool IsProcessing { get; set; } = false;

        /// <summary>
        /// Gets and sets the title of the viewmodel
        /// </summary>
        public string Title
        {
            get { return title; }
            set { SetProperty(ref title, value, nameof(Title)); }
        }

        /// <summary>
        /// Message description for user during system startup update.
        /// </summary>
        public static string ProcessingMessage { get; set; }

        #region Interfaces
        /// <summary>
        /// Provides interface for dialog services like prompts and alert displays.
        /// </summary>
        public IPageDialogService DialogService { get; protected set; }

        /// <summary>
        /// Provides navigation service for app.
        /// </summary>
        public INavigationService NavigationService { get; protected set; }

        /// <summary>
        /// Provides access to app settings on device.
        /// </summary>
        public IAppSettingsAccess SettingsAccessor { get; protected set; }     
        
        /// <summary>
        /// Provides access to platform-dependent features.
        /// </summary>
        public IDeviceController DeviceController { get; protected set; }

        /// <summary>
        /// Allows us to carry out file input and output operations on the device.
        /// </summary>
        public IFileIO FileIO { get; protected set; }

        /// <summary>
        /// Allows us to play sound bytes.
        /// </summary>
        public ISound Sound { get; protected set; }
        #endregion Interfaces

        #region Class Initialisers
        /// <summary>
        /// Resolves the platform services and keeps the navigation and dialog services.
        /// </summary>
        /// <returns></returns>
        protected BaseViewModel(INavigationService navigationService, IPageDialogService dialogService)
        {
            Sound = DependencyService.Get<ISound>();
            FileIO = DependencyService.Get<IFileIO>();
            SettingsAccessor = DependencyService.Get<IAppSettingsAccess>();

            DeviceController = DependencyService.Get<IDeviceController>();
            

            DialogService = dialogService;
            NavigationService = navigationService;
        }
        #endregion Class Initializers

        #region User Interfaces
        /// <summary>
        /// Allows exposure of busy state to View.
        /// </summary>
        public virtual bool IsBusy
        {
            get { return isBusy; }
            set { SetProperty(ref isBusy, value, nameof(IsBusy)); }
        }

        /// <summary>
        /// Has the current page been displayed to the user.
        /// </summary>
        protected bool HasAppeared
        {
            get { return hasAppeared; }
            set { SetProperty(ref hasAppeared, value, nameof(HasAppeared)); }
        }
        #endregion User Interfaces

        #region User Alerts.

        /// <summary>
        /// Helper that handles display of appropriate alerts to the user when communication errors take place.
        /// </summary>
        /// <param name="notification"></param>
        public async virtual void ShowErrorDialog(Notification notification)
        {
            await DialogHelper.ShowErrorDialog(notification, DialogService);
        }

        /// <summary>
        /// When only a simple message is needed
        /// </summary>
        /// <param name="message"></param>
        /// <param name="title"></param>
        public Task ShowMessageDialog(string message, string title = "Notice", string okMessage = "OK")
        {
            // Display alert in standard Xamarin.Forms fashion.
            return DialogService.DisplayAlertAsync(title, message, okMessage);
        }

        /// <summary>
        /// When a question needs to be asked that involves confirmation or denial
        /// </summary>
        /// <param name="message"></param>
        /// <param name="title"></param>
        public async Task<bool> ShowConfirmationDialog(string header, string message, string confirm, string cancel)
        {
            return await DialogService.DisplayAlertAsync(header, message, confirm, cancel);
        }

        #endregion User Alerts

        #region Page Lifecycle

        /// <summary>
        /// Called when page is navigating away.
        /// </summary>
        /// <param name="parameters"></param>
        public virtual void OnNavigatedFrom(INavigationParameters parameters)
        {
            currentPage = false;
        }

        /// <summary>
        /// Called when page is navigating to.
        /// </summary>
        /// <param name="parameters"></param>
        public virtual void OnNavigatedTo(INavigationParameters parameters)
        {
            currentPage = true;
        }

        /// <summary>
        /// Derived classes can perform necessary actions after the page appears.
        /// </summary>
        public virtual void HandleOnAppearing()
        {
            HasAppeared = true;
        }

        /// <summary>
        ///  Derived classes can perform necessary actions after the page disappears.
        /// </summary>
        public virtual void HandleOnDisappearing()
        {
            HasAppeared = false;
        }

        /// <summary>
        /// Called when the app is successfully connected/reconnected to the coach.
        /// </summary>
        public virtual void OnConnection()
        {
            IsBusy = false;
        }
        #endregion Page Lifecycle

        /// <summary>
        /// Handles messages
        /// </summary>
        /// <param name="message"></param>
        public void ShowMessageOnUi(Object message)
        {
            // The dialog task is not awaited, so this returns before the user closes the dialog.
            ShowMessageDialog(message.ToString());
        }

        #region Data Updating
        /// <summary>
        /// Requests all necessary component parts of the coach UI system from API and updates  device paired with this coach.
        /// </summary>
        protected virtual async Task UpdateData(UpdateData data)
        {
            int systemId = data.System != null ? data.System.Id : 0;
            // Determine if cached UI data for different coach is present on device.
            if (SettingsAccessor.CurrentUIId != -1 && (systemId.Equals(0) || CrossConnectivity.Current.IsConnected))
            {
                // A CurrentUIId other than -1 means a UI is cached. It is cleared before the
                // download, and for a coach with no system, but kept when there is no Internet
                // to load the new one.
                ClearCache();
            }

            // With no system id there is nothing to download. IsProcessing is cleared so waiting
            // processes can continue.
            if (systemId.Equals(0))
            {
                IsProcessing = false;
                return;
            }

            // Don't update coach if we don't have Internet Access.
            if (!CrossConnectivity.Current.IsConnected)
            {
                // IsProcessing must be cleared on every exit path, including this one, before
                // navigating away.
                await ShowMessageDialog("An Internet connection is required to load the coach UI." + Environment.NewLine + Environment.NewLine + "Please connect to the Internet and try again.");
                IsProcessing = false;
                await NavigationService.NavigateAsync(NavigationLogic.PairedDevicesViewNavigation);
                return;
            }

            #region Request and Store UI Information

            // Request UI from API and display to user.
            data = await RequestUI(data, systemId);

            // Cache images for use reduced memory footprint.  Images come cached with widgets.  UI provides list of all images for upfront caching.
            foreach (IxlaRo.MessagingStack.MessageData.FileInfo fileData in data.Images.Files)
            {
                // Images are written to files under their own names. ClearCache removes them by
                // deleting every file in the root.
                FileIO.WriteToFile(fileData.FileData, fileData.FileName);
            }

            // Determine if system is equipped with video player.
            bool systemHasVideo = false;

            // The keypad's Enter widgets read these page ids when the widgets are cached below.
            SettingsAccessor.IdSetupPageId = data.IdSetupPageId;
            SettingsAccessor.FeatureCodePageId = data.FeatureCodePageId;

            // Iterate through all pages to update cache and store in local database.
            foreach (KeyValuePair<int, string> pageData in data.Pages)
            {
                // The custom converter is needed to deserialize the page's widgets.
                SoldeVo.Page deserializedPage = JsonConvert.DeserializeObject<SoldeVo.Page>(pageData.Value, new PageJsonConverter());

                // Scale page.
                SoldeVo.Image backgroundImage = deserializedPage.GetBackgroundImage();
                // The scale is set from the background before the widgets are scaled. The
                // background itself is only scaled afterwards, because ScaleWidgets reads its
                // unscaled width and height as the bounds.
                LayoutHelper.DetermineScale(backgroundImage);

                // Running this in serial is much, much faster than muliti-threaded, but we are making more than 
                //  one change on the main thread, rendering the page twice, once before spinning off tasks to scale
                //  each widget, the second after all are scaled.  It didn't result in graceful ui change.
                deserializedPage = await ScaleWidgets(deserializedPage);

                LayoutHelper.ScaleBackgroundImage(backgroundImage);

                // The bitwise OR keeps the flag true once any page reports video, and CacheWidgets
                // still runs for every page.
                systemHasVideo = systemHasVideo | PageViewViewModel.CacheWidgets(deserializedPage);

                // Overwrite page with updated images and serialize for cache.
                string serializedPage = JsonConvert.SerializeObject(deserializedPage);
                // Save cache
                SettingsAccessor.CachePage(pageData.Key, serializedPage);
            }

            #endregion Request and Store UI Information

            #region Store Metadata and Request Device Information from Coach

            // Cache metadata for offline use.
            SettingsAccessor.CurrentSystemId = systemId;
            // Metadata is written only after every page is cached. CurrentUIId other than -1 marks
            // the cache as filled.
            SettingsAccessor.CurrentSystemHasVideo = systemHasVideo;
            SettingsAccessor.CurrentUIId = data.UIId;
            SettingsAccessor.BootPageId = data.BootPageId;
            SettingsAccessor.CacheTimers(data.TimeoutTimers);
            SettingsAccessor.CacheLockoutTimers(data.LockoutTimers);

            // Missing software information is sent as id 0 with an empty tag.
            int coachSoftwareId = data.SoftwareInformation != null ? data.SoftwareInformation.Id : 0;
            string coachSoftwareTag = string.IsNullOrEmpty(data.SoftwareInformation?.Tag) ? "" : data.SoftwareInformation.Tag;

            await CoachLogic.UpdateCoachInfoApi(systemId, coachSoftwareId, coachSoftwareTag, SettingsAccessor.ConnectedCoachId, SettingsAccessor.ConnectedCoachName, SettingsAccessor.ConnectedCoachType);

            #endregion Store Metadata

            // IsProcessing is cleared here on success; after an exception above, the caller
            // clears it.
            IsProcessing = false;
        }

        /// <summary>
        /// Meat and potatoes for requesting ui information from API.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="systemId"></param>
        /// <exception cref="WebException">URL</exception>
        /// <returns></returns>
        async Task<UpdateData> RequestUI(UpdateData data, int systemId)
        {
            // Request update from API
            string url = GlobalConfig.APIUrl + $"Coach/GetMobileUI?systemId={systemId}";

            // Network and deserialization failures are not caught here and propagate to
            // UpdateData.
            byte[] resultBytes = await HttpRestService.Instance.GetDataByte(url);

            UpdateData uiUpdate = MessageSerializer.DeserializeObject<UpdateData>(resultBytes);

            // Only the UI fields are copied into the caller's data. System, software information
            // and timers keep the values passed in.
            data.Images = uiUpdate.Images;
            data.Pages = uiUpdate.Pages;
            data.BootPageId = uiUpdate.BootPageId;
            data.UIId = uiUpdate.UIId;
            data.IdSetupPageId = uiUpdate.IdSetupPageId;
            data.FeatureCodePageId = uiUpdate.FeatureCodePageId;

            return data;
        }

        /// <summary>
        /// Redundant, but necessary for consistent prism navigation.  Sometimes Prism confuses OnNavigatedTo with initial load, which triggered a reload of UI from API.
        /// </summary>
        /// <param name="parameters"></param>
        public void OnNavigatingTo(INavigationParameters parameters) { }

        /// <summary>
        /// Scales every widget on the page to the bounds of the page's background image.
        /// </summary>
        /// <returns></returns>
        async Task<SoldeVo.Page> ScaleWidgets(SoldeVo.Page page)
        {
            // Convert cached input widgets to output widgets for this platform.
            SoldeVo.Image backgroundImage = page.GetBackgroundImage();
            // The unscaled background size, from origin 0,0, is the reference area every widget is
            // scaled against.
            Rectangle backgroundBounds = new Rectangle(new Point(0, 0), new Xamarin.Forms.Size(backgroundImage.Width, backgroundImage.Height));

            for (int i = 0; i < page.BaseWidgets.Count; i++)
            {
                // Widgets are scaled one after another and replaced in place, so their list order
                // is kept.
                page.BaseWidgets[i] = await LayoutHelper.ScaleWidget(backgroundBounds, page.BaseWidgets[i]);
            }

            return page;
        }
        #endregion Data Updating

        #region Cache Management

        /// <summary>
        /// Clears device cache of all system data when new coach is being paired.
        /// </summary>
        public virtual void ClearCache()
        {
            // Found a recently incorrectly cached UI.  Delete all cached files.
            foreach (string file in FileIO.GetFilesInDirectory(FileIO.Root))
            {
                FileIO.DeleteFile(file);
            }

            // Clear local database
            SettingsAccessor.ClearPageCache();

            // Remove cached metadata for identification of cached UI file.
            SettingsAccessor.CurrentUIId = -1;
            // -1 means nothing cached. UpdateData tests CurrentUIId against it to decide whether
            // to clear.
            SettingsAccessor.CurrentSystemId = -1;
            SettingsAccessor.CurrentSystemHasVideo = false;
            SettingsAccessor.CurrentUIName = string.Empty;

            SettingsAccessor.BootPageId = -1;

            // Null clears the cached timer sets.
            SettingsAccessor.CacheTimers(null);
            SettingsAccessor.CacheLockoutTimers(null);
        }
        #endregion Cache Management

        #region ApplicationLifecycleMethods
        /// <summary>
        /// In an ideal world, we could just use OnNavigated, and do lifecycle stuff there.
        /// Unfortunately, Prism performs the navigation itself, whereas we are doing native only navigation.
        /// In fact, it performs native navigation first, then calls the prism navigation events.
        /// </summary>

        public void OnResume()
        {
            // App resume and sleep are mapped to the appearing and disappearing handlers, so
            // HasAppeared follows the app lifecycle too.
            HandleOnAppearing();
        }

        public void OnSleep()
        {
            HandleOnDisappearing();
        }
        #endregion ApplicationLifecycleMethods
    }
}
