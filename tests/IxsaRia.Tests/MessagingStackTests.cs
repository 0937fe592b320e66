using System.Collections.Generic;
using IxlaRo;
using IxlaRo.Interfaces;
using IxlaRo.MessagingStack;
using IxlaRo.Serializers;
using Xunit;
using T = IxlaRo.MessagingStack.MessagingEnums.MessageTypes;

namespace IxsaRia.Tests
{
    public class MessagingStackTests
    {
        class Server : CommunicationServer
        {
            protected override void HandleConnectionCreated(object sender, ConnectionCreatedEventArgs e) { }
        }

        // The bottom layer: what goes down is written to bytes, and the bytes are read back and passed up.
        class LoopConnection : Connection
        {
            public IBluetoothSerializer Serializer;
            public List<byte[]> Sent = new List<byte[]>();
            protected override void SendMessage(Message message)
            {
                var bytes = Serializer.WriteMessage(message);
                Sent.Add(bytes);
                PassUp(Serializer.ReadMessage(bytes));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MessagesGoDownAndComeUpWholeInOrder(bool binary)
        {
            var server = new Server();
            var link = new LoopConnection { Serializer = binary ? (IBluetoothSerializer)new BinaryBluetoothSerializer() : new JsonBluetoothSerializer() };
            server.Children.Add(link);
            var received = new List<Message>();
            server.OnReceivedExternalMessage += (s, e) => { received.Add(e.Message); return System.Threading.Tasks.Task.CompletedTask; };

            var first = new Message(T.UpdateHomePage, 41);
            var second = new Message(T.WIDGETHEARTBEAT, new HashSet<int> { 5, 6 });
            server.SendMessage(first);
            server.SendMessage(second);

            Assert.Same(server, link.Parent);
            Assert.Equal(2, link.Sent.Count);
            Assert.Equal(new[] { T.HomePageChanged, T.Heartbeat }, new[] { received[0].MessageType, received[1].MessageType });
            Assert.Equal(41, MessageSerializer.DeserializeObject<int>(received[0].Data));
            Assert.Equal(new HashSet<int> { 5, 6 }, MessageSerializer.DeserializeObject<HashSet<int>>(received[1].Data));
        }
    }
}
