/*
 * Sends messages through a CommunicationServer whose child is a loopback Connection, once with
 * each serializer. The connection writes each message to bytes, records them and passes the
 * read-back copy up at once. So a reply sent from the receive handler goes down and comes back up
 * before the test's next send.
 */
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
                // The copy read from the bytes goes up, not the original, so what arrives shows
                // what the serializer preserved.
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
            // The first message is answered at once, on the sending thread.
            server.OnReceivedExternalMessage += (s, e) =>
            {
                received.Add(e.Message);
                // Only the first message is answered; answering every one would loop, since each
                // reply comes back through this handler.
                if (received.Count == 1)
                    server.SendMessage(new Message(T.HomePageChanged, 42));
                return System.Threading.Tasks.Task.CompletedTask;
            };

            var first = new Message(T.HomePageChanged, 41);
            var second = new Message(T.Heartbeat, new HashSet<int> { 5, 6 });
            server.SendMessage(first);
            server.SendMessage(second);

            Assert.Same(server, link.Parent);
            // Three writes: the test's two messages and the reply.
            Assert.Equal(3, link.Sent.Count);
            // The reply comes before the heartbeat because it is sent and received inside the
            // handler for the first message.
            Assert.Equal(new[] { T.HomePageChanged, T.HomePageChanged, T.Heartbeat }, received.ConvertAll(m => m.MessageType));
            Assert.Equal(new[] { 41, 42 }, new[] { MessageSerializer.DeserializeObject<int>(received[0].Data), MessageSerializer.DeserializeObject<int>(received[1].Data) });
            Assert.Equal(new HashSet<int> { 5, 6 }, MessageSerializer.DeserializeObject<HashSet<int>>(received[2].Data));
        }
    }
}
