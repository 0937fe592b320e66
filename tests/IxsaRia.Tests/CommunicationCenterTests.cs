/*
 * Exercises CommunicationCenter and the Bluetooth link: incoming messages handed up while the UI
 * thread is blocked, heartbeats tied to held widget ids, rights that need a link, and the
 * local-network access check. The constructor resets shared statics because xUnit builds a new
 * instance of the class for each test. For the network check, CheckAgainst runs a scripted coach
 * on a loopback listener while CheckLocalNetwork connects to it. Answer builds the scripts, which
 * read the length-prefixed request and reply with a length-prefixed AccessStatus.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using IxlaRo;
using IxlaRo.MessagingStack;
using IxlaRo.MessagingStack.EventArgClasses;
using IxlaRo.MessagingStack.MessageData;
using IxlaRo.Serializers;
using IxsaRia.Droid.SystemAccess;
using IxsaTec.Settings;
using Android.OS;
using SolreDor;
using Xamarin.Forms;
using Xunit;

namespace IxsaRia.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so these tests do not overlap even
    /// though they share the CommunicationCenter instance and the DependencyService registrations.
    /// </summary>
    [Collection("App")]
    public class CommunicationCenterTests
    {
        private readonly AppSettingsAccess settings;

        public CommunicationCenterTests()
        {
            // The app's own platform parts on the Android stand-in, with fresh preferences.
            Environment.SetEnvironmentVariable("ANDROID_DATA_DIR", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            Forms.Init(Android.App.Application.Context, null);
            DependencyService.RegisterSingleton<IAppSettingsAccess>(settings = new AppSettingsAccess());
            DependencyService.RegisterSingleton<IBluetooth>(new IxsaRia.Droid.Bluetooth.Bluetooth());
            CommunicationCenter.GetInstance().Close();
            // No one signed in (an earlier test may have left a user with a role).
            IxsaTec.HttpRestService.Instance.CredentialsManager = null;
        }

        /// <summary>
        /// Records each message passed down instead of sending it; the list is locked because
        /// heartbeats may add to it from another thread while the test reads it.
        /// </summary>
        private class Below : Layer
        {
            public readonly List<Message> Sent = new List<Message>();
            public override void PassDown(Message message) { lock (Sent) Sent.Add(message); }
        }

        private class Above : Layer
        {
            public readonly List<Message> Received = new List<Message>();
            public override void PassUp(Message message) { lock (Received) Received.Add(message); }
        }

        private class PiLink : IxsaRia.Droid.Bluetooth.Bluetooth
        {
            public PiLink() { serializer = new JsonBluetoothSerializer(); }
        }

        [Fact]
        public void MessagesArrivingBackToBackWhileTheUiThreadIsBusyAreEachHandledOnceInOrder()
        {
            AppHarness.Launch();
            try
            {
                var link = new PiLink();
                var above = new Above();
                link.Parent = above;
                // The raw-data handler is non-public, so it is fetched by reflection and invoked
                // with a null sender, as though each message had just arrived.
                var received = typeof(IxsaRia.Bluetooth.BleConnection).GetMethod("MainSocketMessageReceived", BindingFlags.NonPublic | BindingFlags.Instance);
                var sent = new[] { MessagingEnums.MessageTypes.InternetInformation, MessagingEnums.MessageTypes.VersionCheck, MessagingEnums.MessageTypes.PageView };
                var busy = new ManualResetEventSlim();
                // The blocking wait posted to the main looper keeps the UI thread busy until busy
                // is set, so all three messages arrive while UI work has to queue behind it.
                new Handler(Looper.MainLooper).Post(() => busy.Wait());
                foreach (var type in sent)
                {
                    received.Invoke(link, new object[] { null, new RawMessageEventArgs { Message = new JsonBluetoothSerializer().WriteMessage(new Message(type, "x")) } });
                }
                busy.Set();
                Assert.True(AppHarness.WaitFor(() => above.Received.Count >= sent.Length));
                // The pause after the count is reached gives any duplicate delivery time to show
                // up, so the exact comparison below would catch it.
                Thread.Sleep(300);
                Assert.Equal(sent, above.Received.Select(m => m.MessageType));
            }
            finally
            {
                AppHarness.End();
            }
        }

        [Fact]
        public void HeartbeatRunsFromTheFirstHeldWidgetUntilTheLastIsReleased()
        {
            var center = CommunicationCenter.GetInstance();
            var below = new Below();
            center.Children.Add(below);

            center.AddHeartbeat(7);
            center.AddHeartbeat(9);
            Assert.NotNull(CommunicationCenter.HeartbeatTimer);
            // Releasing 7, and then 42, which was never added, leaves the timer running because 9
            // is still held.
            CommunicationCenter.RemoveHeartbeat(7);
            CommunicationCenter.RemoveHeartbeat(42);
            Assert.NotNull(CommunicationCenter.HeartbeatTimer);

            // Only the heartbeats count: a widget of an earlier app run may still send its command here.
            Message Beat() { lock (below.Sent) return below.Sent.FirstOrDefault(m => m.MessageType == MessagingEnums.MessageTypes.Heartbeat); }
            // Waits up to three seconds for a beat; a missed one fails later at the NotNull check,
            // after the timer is stopped.
            SpinWait.SpinUntil(() => Beat() != null, 3000);
            CommunicationCenter.RemoveHeartbeat(9);
            Assert.Null(CommunicationCenter.HeartbeatTimer);

            var beat = Beat();
            Assert.NotNull(beat);
            // The beat carries the held ids serialized without compression; 7 was released before
            // waiting, so only 9 is expected.
            Assert.Equal(new[] { 9 }, MessageSerializer.DeserializeObject<int[]>(beat.Data, false));
        }

        [Fact]
        public void OwnerAndServiceModeRightsHoldOnlyWhileALinkIsUp()
        {
            var center = CommunicationCenter.GetInstance();
            // Role 2 and service mode are both set, yet with no link up all three checks below
            // refuse.
            settings.SetUserInformation(new SoldeVo.UserProfile { CoachRole = 2 });
            center.IsInServiceMode = true;

            Assert.False(center.IsOwner());
            Assert.False(center.HasServiceModeAccess());
            Assert.False(center.CanUpdateCoachSoftware());

            center.IsBluetoothConnected = true;
            Assert.True(center.IsOwner());
            Assert.True(center.HasServiceModeAccess());
            Assert.True(center.CanUpdateCoachSoftware());

            // Without an owner or a role, neither service mode nor an ownerless coach grants it.
            settings.ConnectedCoachRole = 0;
            center.NoCoachOwner = true;
            Assert.False(center.HasServiceModeAccess());
            Assert.False(center.CanUpdateCoachSoftware());
        }

        /// <summary>
        /// Runs one access check against a scripted coach. The listener on port 0 gets a free port
        /// from the system, the script runs on the first accepted client in the background, and
        /// CheckLocalNetwork is given that address and port.
        /// </summary>
        private static async Task<bool> CheckAgainst(Func<NetworkStream, Task> coach)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var answering = Task.Run(async () =>
            {
                using (var client = await listener.AcceptTcpClientAsync())
                {
                    await coach(client.GetStream());
                }
            });
            var info = new InternetInformation { IpAddress = IPAddress.Loopback.GetAddressBytes(), Port = ((IPEndPoint)listener.LocalEndpoint).Port };
            var granted = await CommunicationCenter.GetInstance().CheckLocalNetwork(info);
            // Awaiting the coach after the check rethrows any exception from the script, such as a
            // failed request-type assertion, so it fails the test.
            await answering;
            listener.Stop();
            return granted;
        }

        /// <summary>
        /// Reads a 4-byte length in the machine's byte order, as BitConverter gives it, then loops
        /// until the body is full, since one ReadAsync may return fewer bytes than asked.
        /// </summary>
        private static async Task<Message> ReadRequest(NetworkStream stream)
        {
            var header = new byte[4];
            await stream.ReadAsync(header, 0, 4);
            var body = new byte[BitConverter.ToInt32(header, 0)];
            for (int read = 0; read < body.Length;)
            {
                read += await stream.ReadAsync(body, read, body.Length - read);
            }
            return new BinaryBluetoothSerializer().ReadMessage(body);
        }

        /// <summary>
        /// lengthChange is added to the announced length: with 5, the header promises five bytes
        /// that never come. splitHeader sends the header as two 2-byte writes 200 ms apart, so the
        /// reader must join a header that arrives in pieces.
        /// </summary>
        private static Func<NetworkStream, Task> Answer(bool hasAccess, int lengthChange = 0, bool splitHeader = false) => async stream =>
        {
            var request = await ReadRequest(stream);
            Assert.Equal(MessagingEnums.MessageTypes.AccessRequest, request.MessageType);
            var reply = new BinaryBluetoothSerializer().WriteMessage(new Message(MessagingEnums.MessageTypes.AccessStatus, new AccessStatus { HasAccess = hasAccess }));
            var header = BitConverter.GetBytes(reply.Length + lengthChange);
            await stream.WriteAsync(header, 0, splitHeader ? 2 : 4);
            if (splitHeader)
            {
                await Task.Delay(200);
                await stream.WriteAsync(header, 2, 2);
            }
            await stream.WriteAsync(reply, 0, reply.Length);
        };

        [Fact]
        public async Task LocalNetworkAccessIsGrantedOnlyByTheCoachsAnswer()
        {
            settings.ConnectedGroupId = Guid.NewGuid().ToString();
            settings.SetUserInformation(new SoldeVo.UserProfile { UserId = Guid.NewGuid().ToString() });
            Assert.True(await CheckAgainst(Answer(true)));
            Assert.True(await CheckAgainst(Answer(true, splitHeader: true)));
            Assert.False(await CheckAgainst(Answer(false)));
            // A reply shorter than its length prefix, or none at all, refuses.
            Assert.False(await CheckAgainst(Answer(true, 5)));
            // This coach reads the request and returns without replying; leaving the using block
            // disposes the client, closing the connection.
            Assert.False(await CheckAgainst(async stream => await ReadRequest(stream)));
        }
    }
}
