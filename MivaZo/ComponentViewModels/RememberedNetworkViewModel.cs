/*
 * A saved wifi network entry whose selection offers only to forget it. Confirming tells the page
 * Forget and sends the network with Action Forget through the base class's request sender.
 * Declining reports Finished. No password is prompted for or sent.
 */
using IxlaRo;
using IxlaRo.MessagingStack.MessageData;
using MivaZo.ComponentViewModels;
using System;
using Xamarin.Forms;
using static IxlaRo.MessagingStack.MessageData.NetworkInfo;

namespace MivaZo.ComponentViewModels
{
    public class RememberedNetworkViewModel : NetworkViewModel
    {
        public RememberedNetworkViewModel(NetworkInfo network, AvailableWifiNetworksPageViewModel wifiPage) : base (network, wifiPage){}

        public async override void Selected()
        {
            wifiParent.ManagingNetwork(NetworkOperation.Selected, true);
            if (await ConfirmAction(Network, "Forget"))
            {
                wifiParent.ManagingNetwork(NetworkOperation.Forget, true);
                Network.Action = NetworkAction.Forget;
                SendConnectionRequest(Network);
            }
            else
            {
                wifiParent.ManagingNetwork(NetworkOperation.Finished, true);
            }
        }

      
    }
}
