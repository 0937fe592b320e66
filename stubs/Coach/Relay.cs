// Stands in for a coach device (plain stand-in): its side of the cloud relay. When WEB_ROOT is set the
// coach signs in at {WEB_ROOT}/token as the coach account of stubs/CloudServer/data/users.json, joins
// the SignalR 2 hub DataConnection with JoinAsCoach(coachId, groupId), and answers each phone message
// (NewMessage, a Message as MessageSerializer's JSON) as it answers those over Bluetooth, sending its
// own as SendMessage(json, "False"). ConnectionCreated(id) starts a phone's link, CloseConnection ends it.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using IxlaRo;
using IxlaRo.Interfaces;
using IxlaRo.MessagingStack;
using IxlaRo.Serializers;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json.Linq;

namespace Coach
{
    public partial class CoachDevice
    {
        private const string RelayUser = "coach@example.com";
        private const string RelayPassword = "coach123";

        private HubConnection relay;
        private IHubProxy relayHub;
        private bool relayLeft;
        private Task relaySending = Task.CompletedTask;

        /// <summary>The phone paired through the relay; its messages are MessageSerializer JSON.</summary>
        private class RelayLink : Link, IBluetoothSerializer
        {
            private readonly IBluetoothSerializer bluetooth;

            public RelayLink(IBluetoothSerializer bluetooth)
            {
                this.bluetooth = bluetooth;
                Serializer = this;
            }

            public byte[] WriteMessage(Message message) => Encoding.UTF8.GetBytes(MessageSerializer.SerializeObjectToJson(message));

            public Message ReadMessage(byte[] serializedMessage) => MessageSerializer.DeserializeObject<Message>(Encoding.UTF8.GetString(serializedMessage));

            // The coach's protocol version is its Bluetooth one.
            public int GetMajorMPV() => bluetooth.GetMajorMPV();

            public int GetMinorMPV() => bluetooth.GetMinorMPV();
        }

        /// <summary>Whether the coach has joined the relay (for a caller that waits for it).</summary>
        public bool JoinedRelay
        {
            get
            {
                lock (sync)
                {
                    return relay != null;
                }
            }
        }

        /// <summary>Joins the relay in the background when WEB_ROOT is set, trying again until the cloud answers.</summary>
        private void JoinRelay()
        {
            var webRoot = Environment.GetEnvironmentVariable("WEB_ROOT");
            if (string.IsNullOrEmpty(webRoot))
            {
                return;
            }
            _ = Task.Run(async () =>
            {
                while (relay == null && !relayLeft)
                {
                    try
                    {
                        await ConnectRelayAsync(webRoot.TrimEnd('/')).ConfigureAwait(false);
                        Console.WriteLine("Joined the cloud relay at " + webRoot);
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine("Could not join the cloud relay: " + exception.Message);
                        await Task.Delay(2000).ConfigureAwait(false);
                    }
                }
            });
        }

        private async Task ConnectRelayAsync(string webRoot)
        {
            string token;
            using (var http = new HttpClient())
            {
                var form = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "password",
                    ["username"] = RelayUser,
                    ["password"] = RelayPassword
                });
                var response = await http.PostAsync(webRoot + "/token", form).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                token = (string)JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false))["access_token"];
            }

            var connection = new HubConnection(webRoot);
            connection.Headers.Add("Authorization", "Bearer " + token);
            var hub = connection.CreateHubProxy("DataConnection");
            RelayLink link = null;
            hub.On<string>("ConnectionCreated", id =>
            {
                var paired = new RelayLink(options.Type == 1 ? (IBluetoothSerializer)new JsonBluetoothSerializer() : new BinaryBluetoothSerializer());
                lock (sync)
                {
                    link = paired;
                }
            });
            hub.On<string>("CloseConnection", reason =>
            {
                Console.WriteLine("Relay closed: " + reason);
                lock (sync)
                {
                    link = null;
                }
            });
            hub.On<string>("NewMessage", json =>
            {
                RelayLink phone;
                lock (sync)
                {
                    phone = link;
                }
                try
                {
                    if (phone != null)
                    {
                        Handle(phone, Encoding.UTF8.GetBytes(json));
                    }
                }
                catch (Exception exception)
                {
                    Console.WriteLine("Could not answer a message: " + exception.Message);
                }
            });
            try
            {
                await connection.Start().ConfigureAwait(false);
                await hub.Invoke("JoinAsCoach", coachId, groupId).ConfigureAwait(false);
            }
            catch (Exception)
            {
                connection.Dispose();
                throw;
            }
            bool left;
            lock (sync)
            {
                relayHub = hub;
                relay = connection;
                left = relayLeft;
            }
            if (left)
            {
                connection.Stop(TimeSpan.FromSeconds(2));
            }
        }

        /// <summary>Sends a message to the relay's phone, each after the one before.</summary>
        private void SendToRelay(RelayLink link, Message message)
        {
            var json = Encoding.UTF8.GetString(link.WriteMessage(message));
            lock (sync)
            {
                relaySending = relaySending.ContinueWith(_ => relayHub.Invoke("SendMessage", json, "False")).Unwrap();
            }
        }

        private void LeaveRelay()
        {
            HubConnection joined;
            lock (sync)
            {
                relayLeft = true;
                joined = relay;
            }
            joined?.Stop(TimeSpan.FromSeconds(2));
        }
    }
}
