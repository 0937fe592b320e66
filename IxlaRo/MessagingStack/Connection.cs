/*
 * Forms the bottom layer of a stack and turns outgoing messages into a one-at-a-time send queue.
 * PassDown logs and adds the message to Messages; each change to that collection calls
 * SendNextMessage, which sends the head through the subclass's SendMessage and then removes it.
 * That removal fires the handler again for the next message, so the queue drains first in first
 * out. Incoming messages are logged and passed up unchanged.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Logging;


namespace IxlaRo.MessagingStack
{
    public abstract class Connection : Layer
    {
        #region Message Queue

        #region Abstract

        protected abstract void SendMessage(Message message);

        #endregion

        protected ObservableCollection<Message> Messages = new ObservableCollection<Message>();

        /// <summary>
        /// Set while SendMessage runs; a message queued meanwhile on the same thread waits for the
        /// removal of the one being sent.
        /// </summary>
        private bool sending;

        public Connection() : base()
        {
            Messages.CollectionChanged += SendNextMessage;
        }

        #endregion

        public override void PassDown(Message message)
        {
            Logger.Log(Logger.LogLevels.Messaging_Debug, $"{DeviceId} - Sending {message.MessageType}");

            QueueMessage(message);
        }

        public override void PassUp(Message message)
        {
            Logger.Log(Logger.LogLevels.Messaging_Debug, $"{DeviceId} - Receiving {message.MessageType}");

            base.PassUp(message);
        }

        #region Members

        public string DeviceId { get; set; }

        public string Address { get; set; }

        public string Name { get; set; }

        #endregion

        #region Message Queue

        // Adds a message to the send queue. Forces first in first out.
        protected void QueueMessage(Message message)
        {
            lock (Messages)
            {
                Messages.Add(message);
            }
        }

        /// <summary>
        /// If SendMessage throws, sending is reset but the message stays at the head until the next
        /// change to Messages retries it. Each removal sends the next message from inside the
        /// previous handler, so call depth grows with the number of messages drained.
        /// </summary>
        private void SendNextMessage(object sender, NotifyCollectionChangedEventArgs e)
        {
            lock (Messages)
            {
                if (Messages.Count == 0 || sending)
                {
                    return;
                }

                Message message = Messages.First();
                sending = true;
                try
                {
                    SendMessage(message);
                }
                finally
                {
                    sending = false;
                }
            
                if (Messages.Count > 0)
                {
                    Messages.RemoveAt(0);
                }
            }
        }

        #endregion
    }
}
