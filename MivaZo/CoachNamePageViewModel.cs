/*
 * Lets the user build a coach name from a year, a model, an optional option and a unit number,
 * then sends that name to the connected coach. Admin users first get a manufacturer list from the
 * REST API and load that manufacturer's systems when one is picked. Other roles load every system
 * with folders at once. Each system's folder paths are split into a year-to-models map and a
 * "year::model"-to-options map, which feed the cascading pickers, and every picker or unit-number
 * change rebuilds the name. Sending locks the pickers until the coach replies; on success the
 * newest stored system matching the chosen path is passed on as the update id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using SolreDor;
using SoldeVo.Enums;
using IxlaRo;
using IxlaRo.MessagingStack;
using IxlaRo.MessagingStack.MessageData;
using IxsaTec;
using Settings = IxsaTec.Settings;
using IxsaTec.CustomExceptions;
using MivaZo.Helpers;
using MivaZo.Logic;
using Newtonsoft.Json;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;
using static IxlaRo.MessagingStack.CommunicationServer;
using static IxlaRo.MessagingStack.EventArgClasses.ConnectionEventArgs;
using static IxlaRo.MessagingStack.MessagingEnums;
using static IxlaRo.MessagingStack.MessageData.Notification;

namespace MivaZo
{
    public class CoachNamePageViewModel : BaseConfigurationViewModel
    {
        /// <summary>
        /// Overwritten with the first path segment of every folder UnpackFolders reads, so it holds
        /// the last one seen; HandleCoachMessage uses it to match stored systems.
        /// </summary>
        private string ManufacturerName;
        /// <summary>
        /// Kept in the same order as ManufacturerOptions, so a picker index maps straight back to a
        /// Manufacturer here.
        /// </summary>
        private List<Manufacturer> Manufacturers = new List<Manufacturer>();
        /// <summary>
        /// UnpackFolders adds to this list on each call; HandleCoachMessage searches it for systems
        /// matching the chosen path.
        /// </summary>
        private List<SimpleSystem> Systems = new List<SimpleSystem>();

        /// <summary>
        /// Year to the distinct models seen under it, in the order first seen; for example
        /// "Maker\2020\Sky Liner\Bunk" gives "2020" -&gt; ["Sky Liner"].
        /// </summary>
        private Dictionary<string, List<string>> YearsDictionary = new Dictionary<string, List<string>>();
        /// <summary>
        /// Key is "year::model", so the same model name under two years keeps separate option
        /// lists; options are appended in folder order without a duplicate check.
        /// </summary>
        private Dictionary<string, List<string>> ModelsDictionary = new Dictionary<string, List<string>>();

        private IList<string> manufacturerOptions = new List<string>();
        private IList<string> yearOptions = new List<string>();
        private IList<string> modelOptions = new List<string>();
        private IList<string> optionOptions = new List<string>();

        /// <summary>
        /// These flags are combined with IsReady in the public getters, so a picker is usable only
        /// while both are true.
        /// </summary>
        private bool yearEnabled = true;
        private bool modelEnabled = true;
        private bool optionEnabled = true;

        public CoachNamePageViewModel(INavigationService navigationService, IPageDialogService dialogService) : base(navigationService, dialogService)
        {
            SetName = new Command(OnSetNameButtonClicked);
        }

        public System.Windows.Input.ICommand SetName { get; set; }

        public IList<string> ManufacturerOptions
        {
            get => manufacturerOptions;
            set => SetProperty(ref manufacturerOptions, value);
        }
        public IList<string> YearOptions
        {
            get => yearOptions;
            set => SetProperty(ref yearOptions, value);
        }
        public IList<string> ModelOptions
        {
            get => modelOptions;
            set => SetProperty(ref modelOptions, value);
        }

        public IList<string> OptionOptions
        {
            get => optionOptions;
            set => SetProperty(ref optionOptions, value);
        }

        /// <summary>
        /// -1 means nothing is picked yet and matches the picker's unselected state.
        /// </summary>
        private int manufacturerSelectedIndex = -1;
        public int ManufacturerSelectedIndex
        {
            get => manufacturerSelectedIndex;
            set
            {
                if (manufacturerSelectedIndex != value)
                {
                    manufacturerSelectedIndex = value;
                    // An index outside Manufacturers is still stored but starts no load.
                    if ((value < Manufacturers.Count) && (value >= 0))
                    {
                        Manufacturer selectedManufacturer = Manufacturers[manufacturerSelectedIndex];
                        ManufacturerSelected(selectedManufacturer);
                    }
                }
            }
        }

        /// <summary>
        /// The three Enabled getters read IsReady, so their bindings must be refreshed whenever
        /// readiness changes.
        /// </summary>
        protected override void IsReadyPropertyChanges()
        {
            base.IsReadyPropertyChanges();
            RaisePropertyChanged(nameof(YearEnabled));
            RaisePropertyChanged(nameof(ModelEnabled));
            RaisePropertyChanged(nameof(OptionEnabled));
        }

        private string yearSelectedItem;
        public string YearSelectedItem
        {
            get => yearSelectedItem;
            set
            {
                // An equal value does nothing; a new one runs the year cascade in YearSelected.
                if (yearSelectedItem != value)
                {
                    yearSelectedItem = value;
                    YearSelected(value);
                }
            }
        }

        private string modelSelectedItem;
        public string ModelSelectedItem
        {
            get => modelSelectedItem;
            set
            {
                if (modelSelectedItem != value)
                {
                    modelSelectedItem = value;
                    ModelSelected(value);
                }
            }
        }

        private string optionSelectedItem;
        public string OptionSelectedItem
        {
            get => optionSelectedItem;
            set
            {
                if (optionSelectedItem != value)
                {
                    optionSelectedItem = value;
                    OptionSelected(value);
                }
            }
        }
        private string unitNumber;
        public string UnitNumber
        {
            get => unitNumber;
            set
            {
                SetProperty(ref unitNumber, value);
                // The name is rebuilt on every unit-number edit, so CoachName and NameReady stay
                // in step with the text box.
                BuildName();
            }
        }
        private string coachName;
        public string CoachName
        {
            get => coachName;
            set => SetProperty(ref coachName, value);
        }
        private bool showManufacturers;
        public bool ShowManufacturers
        {
            get => showManufacturers;
            set => SetProperty(ref showManufacturers, value);
        }
        private bool showOption;
        public bool ShowOption
        {
            get => showOption;
            set => SetProperty(ref showOption, value);
        }

        public bool YearEnabled
        {
            // False while a load or send is in progress, even if the flag itself is true.
            get => yearEnabled && IsReady;
            set => SetProperty(ref yearEnabled, value);
        }
        public bool ModelEnabled
        {
            get => modelEnabled && IsReady;
            set => SetProperty(ref modelEnabled, value);
        }
        public bool OptionEnabled
        {
            get => optionEnabled && IsReady;
            set => SetProperty(ref optionEnabled, value);
        }

        private bool nameReady;
        /// <summary>
        /// True only when BuildName found a year, a model and a unit number together.
        /// </summary>
        public bool NameReady
        {
            get => nameReady;
            set => SetProperty(ref nameReady, value);
        }

        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            // Admins pick a manufacturer first and load its systems in ManufacturerSelected; other
            // roles get the unfiltered systems list right away.
            if (CommunicationCenter.GetInstance().Role.Equals("Admin"))
            {
                await PickManufacturer();
            }
            else
            {
                await PopulateLists();
                // Runs after the lists are filled so the year picker shows the keys just loaded.
                PrepareYear();
            }
        }

        private void OnSetNameButtonClicked()
        {
            NameReady = false;
            // The backing fields are cleared directly; the getters also need IsReady, which is
            // cleared next, so every picker locks until the reply arrives.
            yearEnabled = false;
            modelEnabled = false;
            optionEnabled = false;
            IsReady = false;
            // The coach's answer comes back as a CoachName message and is handled in
            // HandleCoachMessage.
            CommunicationCenter.GetInstance().PassDown(new Message { MessageType = MessageTypes.CoachName, Data = MessageSerializer.SerializeString(CoachName) });
        }

        protected override async Task HandleCoachMessage(object sender, MessageEventArgs e)
        {
            await base.HandleCoachMessage(sender, e);
            Message message = e.Message;

            if (message.MessageType == MessageTypes.CoachName)
            {
                // The reply carries only a bool telling whether the coach took the name.
                bool success = MessageSerializer.DeserializeObject<bool>(message.Data);
                // if success, set also our coach's state and go to the next step
                if (success)
                {
                    // used in Coach Config Wifi Settings
                    SettingsAccessor.ConnectedCoachName = CoachName;
                    SettingsAccessor.ConnectedCoachState = CoachConfigState.Named;
                    // any match on an existing system stored in the systems service will be selected for an update instead of creating a new one.  This will help with the default naming.
                    int idToUse = -1;
                    // The backing fields are read as they stand when the reply arrives, since the
                    // pickers were locked during the send.
                    string yearValue = yearSelectedItem;
                    string modelValue = modelSelectedItem;
                    string optionValue = optionSelectedItem;
                    List<SimpleSystem> matchingSystems = new List<SimpleSystem>();
                    foreach (SimpleSystem system in Systems)
                    {
                        if(system.IsMe(ManufacturerName, yearValue, modelValue, optionValue))
                        {
                            matchingSystems.Add(system);
                        }
                    }
                    if(matchingSystems.Count > 0)
                    {
                        // The highest Id wins among matches; with matches 4 and 9, id 9 is passed
                        // on. If nothing matches, -1 is passed.
                        SimpleSystem existingSystem = matchingSystems.OrderByDescending(system => system.Id).First();
                        if(existingSystem != null)
                        {
                            idToUse = existingSystem.Id;
                        }
                    }
                    NavigationParameters parameters = new NavigationParameters
                    {
                        { ParameterKeys.ConfigurationStep, ConfigurationStep.ConnectToWifi },
                        { ParameterKeys.SystemUpdateId, idToUse }
                    };

                    // The next configuration step is Wi-Fi, carrying the chosen system id along.
                    await NavigationService.NavigateAsync(NavigationLogic.CoachConfigurationNavigationPage(), parameters);
                }
                else
                {
                    ErrorLabel = "Unable to set name on coach.  Please try again.";
                    // The pickers were in use when the name was sent, so they open again.
                    yearEnabled = true;
                    modelEnabled = true;
                    // The option picker only opens again if it was being shown for the chosen
                    // model.
                    optionEnabled = ShowOption;
                    IsReady = true;
                    // NameReady was cleared on send, so rebuilding the name restores it.
                    BuildName();
                }
            }
        }

        /// <summary>
        /// Builds "YY-" from the last two characters of the year, then two letters from the model
        /// and from the option, then "-" and the unit number, all upper-cased. For example, year
        /// "2019", model "Sky Liner", option "Twin" and unit "12": "19-" + "S" + "L" + "T" + "w" +
        /// "-12" gives "19-SLTW-12". With no year the name stays empty. With a year but no model,
        /// "19--12" is built and NameReady stays false.
        /// </summary>
        private void BuildName()
        {
            NameReady = false;
            string year = yearSelectedItem;
            string model = modelSelectedItem;
            string option = optionSelectedItem;

            bool haveYear = false;
            bool haveModel = false;
            bool haveUnitNumber = false;

            string value = "";
            if (!string.IsNullOrEmpty(year))
            {
                haveYear = true;
                value = year.Substring(year.Length - 2) + "-";
                if (!string.IsNullOrEmpty(model))
                {
                    haveModel = true;
                    string modelTrimmed = model.Substring(0, 1);
                    // we want to get the first character of the second word, if we dont have two words, we will use the first character and second character
                    int indexOfSpace = model.IndexOfAny(new char[] { '-', ' '});
                    // A separator at position 0 or as the last character does not count; then the
                    // second character is used, and a one-character model adds nothing.
                    if (indexOfSpace > 0 && indexOfSpace + 1 < model.Length)
                    {
                        modelTrimmed += model.Substring((indexOfSpace + 1), 1);
                    }
                    else if (model.Length > 1)
                    {
                        modelTrimmed += model.Substring(1, 1);
                    }
                    value += modelTrimmed;
                    if (!string.IsNullOrEmpty(option))
                    {
                        string optionTrimmed = option.Substring(0, 1);
                        // we want to get the first character of the second word, if we dont have two words, we will use the first character and second character
                        indexOfSpace = option.IndexOfAny(new char[] { '-', ' ' });
                        if (indexOfSpace > 0 && indexOfSpace + 1 < option.Length)
                        {
                            optionTrimmed += option.Substring((indexOfSpace + 1), 1);
                        }
                        else if (option.Length > 1)
                        {
                            optionTrimmed += option.Substring(1, 1);
                        }
                        value += optionTrimmed;
                    }
                }
                // The dash is appended even when the model is missing, so the unit number is
                // always set off after the year part.
                value += "-";
                if (!string.IsNullOrEmpty(UnitNumber))
                {
                    haveUnitNumber = true;
                    value += UnitNumber;
                }
            }
            NameReady = haveYear && haveModel && haveUnitNumber;
            // Upper-casing uses the device culture, so letter mapping can differ between locales.
            CoachName = value.ToUpper(CultureInfo.CurrentCulture);
        }
        /// <summary>
        /// Locks year and model and hides the option while the manufacturer list loads. A failed
        /// call shows a dialog chosen by exception type (INFO for no internet, ERROR otherwise) and
        /// leaves the picker as it was.
        /// </summary>
        private async Task PickManufacturer()
        {
            YearEnabled = false;
            ModelEnabled = false;
            ShowOption = false;
            List<Manufacturer> manufacturers = null;
            try
            {
                string url = $"{Settings.GlobalConfig.APIUrl}Manufacturer/";
                string jsonDTO = (await HttpRestService.Instance.GetDataResponse(url))?.Content.ReadAsStringAsync().Result;
                // Newtonsoft rejects a null string, so a missing response ends in the general
                // catch below.
                manufacturers = JsonConvert.DeserializeObject<List<Manufacturer>>(jsonDTO);
            }
            catch (WebException)
            {
                ShowErrorDialog(new Notification { NotificationType = NotificationTypes.ERROR, Message = HttpRestService.UnableToConnectMessage, Title = HttpRestService.UnableToConnectTitle });
            }
            catch (NoInternetException)
            {
                ShowErrorDialog(new Notification { NotificationType = NotificationTypes.INFO, Message = HttpRestService.UnableToConnectMessage, Title = HttpRestService.UnableToConnectTitle });
            }
            catch (Exception)
            {
                ShowErrorDialog(new Notification { NotificationType = NotificationTypes.ERROR, Message = HttpRestService.FailedToRetrieveDataMessage, Title = HttpRestService.UnableToRetrieveTitle });
            }
            if (!(manufacturers is null))
            {
                Manufacturers = manufacturers;
                // Names are added in list order so picker indexes line up with Manufacturers.
                List<string> manufacturerNames = new List<string>();
                foreach (Manufacturer manufacturer in manufacturers)
                {
                    manufacturerNames.Add(manufacturer.Name);
                }
                ShowManufacturers = true;
                ManufacturerOptions = manufacturerNames;
            }
        }

        /// <summary>
        /// Runs from the index setter as async void. IsReady stays false until the load ends. The
        /// maps are cleared first so the previous manufacturer's years and models do not mix in.
        /// </summary>
        private async void ManufacturerSelected(Manufacturer selectedManufacturer)
        {
            IsReady = false;
            YearsDictionary.Clear();
            ModelsDictionary.Clear();
            await PopulateLists(selectedManufacturer.Id);
            PrepareYear();
            IsReady = true;
        }
        /// <summary>
        /// Fills the year picker from the year keys and resets everything below it. The year picker
        /// is enabled only if at least one year exists; the model picker is emptied and locked, and
        /// the option is hidden.
        /// </summary>
        private void PrepareYear()
        {
            List<string> yearSource = new List<string>();
            foreach (KeyValuePair<string, List<string>> row in YearsDictionary)
            {
                yearSource.Add(row.Key);
            }
            YearOptions = yearSource;
            // Years are only loaded when at least one is known; an empty list leaves the year
            // picker locked.
            YearEnabled = yearSource.Count > 0;
            ModelOptions = new List<string>();
            ModelEnabled = false;
            ShowOption = false;
            NameReady = false;
        }
        private void YearSelected(string year)
        {
            IsReady = false;
            // The option picker hides on any year change, since the options belong to a model
            // under the old year.
            ShowOption = false;
            if (!string.IsNullOrEmpty(year))
            {
                // The year comes from YearOptions, which are this map's keys, so the lookup finds
                // it.
                List<string> modelSource = YearsDictionary[year];

                // An empty model list replaces the earlier models too.
                ModelOptions = modelSource;
                ModelEnabled = true;
            }
            // A null or empty year keeps the old model list but still rebuilds the name.
            BuildName();
            IsReady = true;
        }

        private void ModelSelected(string model)
        {
            IsReady = false;
            if (!string.IsNullOrEmpty(model))
            {
                // create the key for the model dictionary
                string key = $"{yearSelectedItem}::{model}";
                // Every model listed under a year got this key in UnpackFolders at the same time,
                // so the lookup finds it.
                List<string> optionSource = ModelsDictionary[key];
                // A model without options hides and empties the option picker, so BuildName sees
                // only the model.
                if (optionSource.Count > 0)
                {
                    OptionOptions = optionSource;
                    OptionEnabled = true;
                    ShowOption = true;
                }
                else
                {
                    OptionOptions = new List<string>();
                    OptionEnabled = false;
                    ShowOption = false;
                }
            }
            BuildName();
            IsReady = true;
        }

        /// <summary>
        /// Options have no further cascade; only the name is rebuilt, with readiness toggled around
        /// it like the other pickers.
        /// </summary>
        private void OptionSelected(string option)
        {
            IsReady = false;
            BuildName();
            IsReady = true;
        }

        /// <summary>
        /// With the default -1 every system is requested; otherwise only those tied to the given
        /// manufacturer id. The reply maps system id to newline-separated folder paths. On any
        /// error the map stays null and UnpackFolders does nothing.
        /// </summary>
        private async Task PopulateLists(int id = -1)
        {
            Dictionary<int, string> systemsWithFolders = null;
            try
            {
                if(id != -1)
                {
                    string queryString = HttpRestService.ToQueryString(new Dictionary<string, string> { { "id", $"{id}" } });
                    string url = $"{Settings.GlobalConfig.APIUrl}Manufacturer/AssociatedSystemsWithFolders/{queryString}";
                    string jsonDTO = (await HttpRestService.Instance.GetDataResponse(url))?.Content.ReadAsStringAsync().Result;
                    systemsWithFolders = JsonConvert.DeserializeObject<Dictionary<int, string>>(jsonDTO);
                }
                else
                {
                    string url = $"{Settings.GlobalConfig.APIUrl}Manufacturer/SystemsWithFolders/";
                    string jsonDTO = (await HttpRestService.Instance.GetDataResponse(url))?.Content.ReadAsStringAsync().Result;
                    systemsWithFolders = JsonConvert.DeserializeObject<Dictionary<int, string>>(jsonDTO);
                }
            }
            catch (WebException)
            {
                ShowErrorDialog(new Notification { NotificationType = NotificationTypes.ERROR, Message = HttpRestService.UnableToConnectMessage, Title = HttpRestService.UnableToConnectTitle });
            }
            catch (NoInternetException)
            {
                ShowErrorDialog(new Notification { NotificationType = NotificationTypes.INFO, Message = HttpRestService.UnableToConnectMessage, Title = HttpRestService.UnableToConnectTitle });
            }
            catch (Exception)
            {
                ShowErrorDialog(new Notification { NotificationType = NotificationTypes.ERROR, Message = HttpRestService.FailedToRetrieveDataMessage, Title = HttpRestService.UnableToRetrieveTitle });
            }
            UnpackFolders(systemsWithFolders);
        }

        /// <summary>
        /// Each path line reads "manufacturer\year\model\option", such as "Maker\2020\Sky
        /// Liner\Bunk". It becomes a Folder chain on its system and fills the year and model maps.
        /// </summary>
        private void UnpackFolders(Dictionary<int, string> systemsWithFolders)
        {
            if(systemsWithFolders is null)
            {
                return;
            }
            foreach (KeyValuePair<int, string> row in systemsWithFolders)
            {
                SimpleSystem system = new SimpleSystem();
                system.Id = row.Key;
                Systems.Add(system);

                if (!string.IsNullOrEmpty(row.Value))
                {
                    // Handles CRLF, CR and LF line ends; StringSplitOptions.None keeps empty lines
                    // as entries.
                    string[] folders = row.Value.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                    foreach (string folder in folders)
                    {
                        system.Folders.Add(new Folder(folder));
                        string[] parts = folder.Split('\\');
                        if(!(parts is null) && parts.Length > 0)
                        {
                            ManufacturerName = parts[0].Trim();
                            // Missing trailing segments become "", which the checks below treat as
                            // absent.
                            string year = parts.Length > 1 ? parts[1].Trim() : "";
                            if (!string.IsNullOrEmpty(year))
                            {
                                if (!YearsDictionary.ContainsKey(year))
                                {
                                    YearsDictionary[year] = new List<string>();
                                }
                            }
                            string model = parts.Length > 2 ? parts[2].Trim() : "";
                            string key = $"{year}::{model}";
                            if (!string.IsNullOrEmpty(model))
                            {
                                if (!ModelsDictionary.ContainsKey(key))
                                {
                                    ModelsDictionary[key] = new List<string>();
                                }
                                // A model is listed once per year, whatever number of systems
                                // share it.
                                if (!YearsDictionary[year].Contains(model))
                                {
                                    YearsDictionary[year].Add(model);
                                }
                            }
                            string option = parts.Length > 3 ? parts[3].Trim() : "";
                            if (!string.IsNullOrEmpty(option))
                            {
                                // Options are appended in order and repeats are kept, so two
                                // systems with the same option list it twice.
                                ModelsDictionary[key].Add(option);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Manufacturer entry deserialized from the Manufacturer endpoint; Name fills the picker and Id
    /// filters the systems request.
    /// </summary>
    class Manufacturer
    {
        public string Name { get; set; }
        public int Id { get; set; }
    }

    /// <summary>
    /// One stored system: its server id and its folder paths, each parsed into a Folder chain.
    /// </summary>
    class SimpleSystem
    {
        public int Id { get; set; }
        public List<Folder> Folders = new List<Folder>();
        /// <summary>
        /// True if any folder chain matches manufacturer, year and model exactly (ordinal string
        /// compare). With an option the fourth level must equal it; without one the model folder
        /// must have no child. For example "Maker\2020\Sky\Bunk" matches ("Maker", "2020", "Sky",
        /// "Bunk") but not ("Maker", "2020", "Sky", null).
        /// </summary>
        public bool IsMe(string manufacturer, string year, string model, string option)
        {
            bool value = false;
            foreach(Folder folder in Folders)
            {
                if (folder.Name.Equals(manufacturer))
                {
                    Folder child = folder.SubFolder;
                    if(!(child is null) && child.Name.Equals(year))
                    {
                        Folder grandchild = child.SubFolder;
                        bool matched = true;
                        if (!(grandchild is null) && grandchild.Name.Equals(model))
                        {
                            if (!string.IsNullOrEmpty(option))
                            {
                                Folder greatGrandchild = grandchild.SubFolder;
                                if (greatGrandchild is null || !greatGrandchild.Name.Equals(option))
                                {
                                    matched = false;
                                }
                            }
                            // if we have no subfolders, we only have year and model
                            else if(!(grandchild.SubFolder is null))
                            {
                                matched = false;
                            }
                        }
                        else
                        {
                            matched = false;
                        }
                        if(matched)
                        {
                            value = true;
                            break;
                        }
                    }
                }
            }
            return value;

        }
    }

    /// <summary>
    /// Turns a backslash path into a linked chain, one Folder per segment.
    /// </summary>
    class Folder
    {
        public Folder(string folderString)
        {
            parseFolders(folderString);
        }

        private void parseFolders(string folderString)
        {
            if (!string.IsNullOrEmpty(folderString))
            {
                // Splitting into at most two pieces keeps the rest of the path whole for the
                // child. "Maker\2020\Sky" becomes Name "Maker" plus SubFolder("2020\Sky").
                string[] values = folderString.Split(new char[] { '\\' }, 2);
                if (!(values is null) && values.Length > 0)
                {
                    Name = values[0].Trim();
                    // A trailing backslash or blank remainder leaves SubFolder null, which ends
                    // the chain.
                    if (values.Length > 1 && values[1].Trim().Length > 0)
                    {
                        SubFolder = new Folder(values[1].Trim());
                    }
                }
            }
        }
        public string Name { get; set; }
        public Folder SubFolder { get; set; }
    }
}
