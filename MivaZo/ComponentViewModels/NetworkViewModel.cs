/*
 * A wifi network entry on the available-networks page. The constructor maps the reported strength
 * once to an icon and a text label. Selecting a connected network only shows an alert. Any other
 * network tells the page it is selected, then asks for either a confirmation (remembered) or a
 * password (new). Accepted input is sent as a connect request through CommunicationCenter; a
 * cancelled dialog is reported to the page as Finished.
 */
using Acr.UserDialogs;
using SolreDor;
using IxlaRo;
using IxlaRo.MessagingStack;
using IxlaRo.MessagingStack.MessageData;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using static IxlaRo.MessagingStack.MessageData.NetworkInfo;

namespace MivaZo.ComponentViewModels
{
    public class NetworkViewModel : SelectableListItemViewModel
    {
        #region Fields
        /// <summary>
        /// Protected so the remembered-network subclass can report its own operations to the same
        /// page.
        /// </summary>
        protected AvailableWifiNetworksPageViewModel wifiParent;
        /// <summary>
        /// Strength thresholds are compared with strictly greater-than, so a value equal to a
        /// threshold falls into the lower band.
        /// </summary>
        private int mediumSignalStrength = 30;
        private int highSignalStrength = 50;
        private int maxSignalStrength = 70;
        #endregion

        #region Constructor
        public NetworkViewModel(NetworkInfo network, AvailableWifiNetworksPageViewModel wifiPage)
        {
            Network = network;
            this.wifiParent = wifiPage;
            // Computed once here; SignalStrength and Icon do not follow later changes to
            // Network.Strength.
            DetermineStrengthIcon();
        }
        #endregion

        #region Properties
        /// <summary>
        /// The Network to manage for this ViewModel.
        /// </summary>
        public NetworkInfo Network { get; set; }

        /// <summary>
        /// The name of the network
        /// </summary>
        public override string Name
        {
            get
            {
                return Network.Name;
            }
        }

        /// <summary>
        /// A string representation of the network signal strength
        /// </summary>
        public string SignalStrength { get; set; }

        /// <summary>
        /// Shows if this network is connected, in string form.
        /// </summary>
        public override string Detail
        {
            get
            {
                // The getter ignores anything stored through the setter and returns only
                // "Connected" or null.
                if (Network.Connected)
                {
                    return "Connected";
                }
                else
                {
                    return null;
                }
            }
            set
            {
                base.Detail = value;
            }
        }

        /// <summary>
        /// Whether this wifi network has been connected to before.
        /// </summary>
        public bool Remembered {
            get
            {
                return Network.Remembered;
            }
        }
        #endregion

        #region PrivateMethods

        /// <summary>
        /// Determines the strength icon to display. The higher the value, the better the signal
        /// </summary>
        private void DetermineStrengthIcon()
        {
            int iconNumber;
            // Example: Strength 50 is not above 70 or 50 but is above 30, giving icon 2 and
            // "Normal signal"; 0 or below gives icon 0 and "No signal".
            if (Network.Strength > maxSignalStrength)
            {
                iconNumber = 4;
                SignalStrength = "Very strong signal";
            }
            else if (Network.Strength > highSignalStrength)
            {
                iconNumber = 3;
                SignalStrength = "Strong signal";
            }
            else if (Network.Strength > mediumSignalStrength)
            {
                iconNumber = 2;
                SignalStrength = "Normal signal";
            }
            else if(Network.Strength > 0)
            {
                iconNumber = 1;
                SignalStrength = "Weak signal";
            }
            else
            {
                iconNumber = 0;
                SignalStrength = "No signal";
            }
            // The icon file name embeds the band number, for example wifi2_48dp.png for a normal
            // signal.
            Icon = ImageSource.FromFile($"wifi{iconNumber}_48dp.png");

        }


        /// <summary>
        /// An async call to deal with the selecting of the network in the list
        /// </summary>
        public async override void Selected()
        {
            bool attemptConnection = false;
            if (Network.Connected)
            {
                // A connected network only gets an informational alert with its strength text; the
                // page receives no ManagingNetwork calls on this path.
                AlertAction(Network, SignalStrength);
            }
            else
            {
                // The page is told a network is selected before any dialog appears; every later
                // path ends with either Connect or Finished.
                wifiParent.ManagingNetwork(NetworkOperation.Selected,true);
                if (Network.Remembered)
                {
                    if (await ConfirmAction(Network, "Connect"))
                    {
                        attemptConnection = true;
                    }
                }
                else
                {
                    // A cancelled prompt has Ok false, so no connection is attempted and the page
                    // receives Finished.
                    var result = await RequestNetworkPassword();
                    if (result.Ok)
                    {
                        Network.Password = result.Value;
                        attemptConnection = true;
                    }
                }
                if (attemptConnection)
                {
                    wifiParent.ManagingNetwork(NetworkOperation.Connect, true);
                    // Action is set before sending because SendConnectionRequest serializes the
                    // whole NetworkInfo, including Action and Password.
                    Network.Action = NetworkAction.Connect;
                    SendConnectionRequest(Network);
                    // Serialization happens synchronously inside SendConnectionRequest, so
                    // clearing the password afterwards leaves it out of memory without affecting
                    // the message already built.
                    Network.Password = null;
                }
                else
                {
                    wifiParent.ManagingNetwork(NetworkOperation.Finished, true);
                }
            }
        }
        
        /// <summary>
        /// The dialog body is this item's SignalStrength text, while the title and OK button come
        /// from the arguments.
        /// </summary>
        protected async Task<bool> ConfirmAction(NetworkInfo targetNetwork, string confirmText)
        {
            return await UserDialogs.Instance.ConfirmAsync(new ConfirmConfig() { Message = SignalStrength, OkText = confirmText, Title = targetNetwork.Name });
        }

        /// <summary>
        /// Async void: callers continue at once without waiting for the alert to be dismissed.
        /// </summary>
        protected async void AlertAction(NetworkInfo targetNetwork, string text)
        {
            await UserDialogs.Instance.AlertAsync(text, targetNetwork.Name);
        }
        
        /// <summary>
        /// secondTry only changes the prompt text to a retry message; the input is masked as a
        /// password.
        /// </summary>
        public async Task<PromptResult> RequestNetworkPassword(bool secondTry = false)
        {
            String promptMessage = null;
            if (secondTry)
            {
                promptMessage = "Invalid password please try again.";
            }
            else
            {
                promptMessage = "Please enter the network password.";
            }
            return await UserDialogs.Instance.PromptAsync(new PromptConfig() { Title = "Password", Message = promptMessage, InputType = InputType.Password, OkText = "Connect" });

        }

        
        /// <summary>
        /// Sends a network request message.
        /// </summary>
        /// <param name="network"></param>
        public static void SendConnectionRequest(NetworkInfo network)
        {
            Message message = new Message();
            message.MessageType = IxlaRo.MessagingStack.MessagingEnums.MessageTypes.WifiNetwork;
            message.Data = IxlaRo.MessageSerializer.SerializeObject(network, false);
            CommunicationCenter.GetInstance().SendMessage(message);
        }
        #endregion
    }
}
