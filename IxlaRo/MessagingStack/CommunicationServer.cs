/*
 * Forms the root of a layered messaging stack and tracks the factories that produce connections.
 * Adding a factory to ConnectionFactories subscribes the server to its connection-created and
 * disposal events, and removing it unsubscribes them. Subclasses react to new connections and call
 * createStack to chain layers beneath the server. Outgoing messages go from SendMessage down
 * through each layer's PassDown, and incoming ones climb through PassUp, where
 * OnReceivedExternalMessage subscribers see them first. When a Connection in a stack raises
 * OnDispose, RemoveStack tears its chain down, waiting first while the shared Processing flag is
 * set.
 */
namespace IxlaRo.MessagingStack
{
    using Interfaces;
    using IxlaRo.MessagingStack.EventArgClasses;
    using IxlaRo.MessagingStack.MessageData;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Used to create and listen for new mobile connections
    /// </summary>
    public abstract class CommunicationServer : Layer
    {
        #region Events

        /// <summary>
        /// Handlers return a Task, but RaiseOnReceivedExternalMessage does not await the
        /// invocation, so asynchronous handlers keep running after it returns.
        /// </summary>
        public delegate Task ReceivingMessage<TEventArgs>(object sender, TEventArgs e);

        #endregion

        /// <summary>
        /// Static, so one flag is shared by every server in the process; RemoveStack blocks while
        /// it is true.
        /// </summary>
        private static bool processing = false;

        public static bool Processing
        {
            get
            {
                return processing;
            }
            set
            {
                if (processing != value)
                {
                    processing = value;
                }
            }
        }

        #region Members

        private static bool softwareUpdateProcessing;

        public static bool SoftwareUpdateProcessing
        {
            get
            {
                return softwareUpdateProcessing;
            }
            set
            {
                if (softwareUpdateProcessing != value)
                {
                    softwareUpdateProcessing = value;
                }
            }
        }

        #region ConnectionFactories

        /// <summary>
        /// Only the collection assigned in the constructor has HandleNewListener attached;
        /// factories added to a collection assigned later get no event subscriptions.
        /// </summary>
        protected virtual ObservableCollection<IConnectionFactory> ConnectionFactories { get; set; }

        #endregion

        #endregion

        public CommunicationServer()
        {
            this.ConnectionFactories = new ObservableCollection<IConnectionFactory>();
            this.ConnectionFactories.CollectionChanged += HandleNewListener;
        }

        #region Events
        public event ReceivingMessage<MessageEventArgs> OnReceivedExternalMessage;
        public event EventHandler<ConnectionEventArgs> OnConnectionStatusChange;
        #endregion

        #region Message Handling

        public void RaiseOnReceivedExternalMessage(MessageEventArgs message)
        {
            OnReceivedExternalMessage?.Invoke(this, message);
        }

        public void SendMessage(Message message)
        {
            PassDown(message);
        }

        /// <summary>
        /// Raises the event before forwarding, so subscribers see each incoming message even when
        /// base.PassUp finds no parent and only logs it.
        /// </summary>
        public override void PassUp(Message message)
        {
            var eventArgs = new MessageEventArgs();
            eventArgs.Message = message;
            RaiseOnReceivedExternalMessage(eventArgs);

            base.PassUp(message);
        }

        /// <summary>
        /// Builds a Processing payload with the configured processing text, the done flag and an
        /// optional notification, then serializes it with MessageSerializer.
        /// </summary>
        public static byte[] CreateProcessingMessageData(bool isDoneProcessing, Notification notification = null)
        {
            var processingData = new MessageData.Processing
            {
                Message = ConfigurationItems.ApplicationMessages.ProcessingMessage,
                IsDone = isDoneProcessing,
                Notification = notification
            };

            return MessageSerializer.SerializeObject(processingData, false);
        }

        #region Listeners

        protected abstract void HandleConnectionCreated(object sender, ConnectionCreatedEventArgs e);

        /// <summary>
        /// A Replace action supplies both lists, so the old factory is unwired and the new one
        /// wired; Clear raises a Reset with OldItems null, so factories removed that way stay
        /// subscribed.
        /// </summary>
        protected virtual void HandleNewListener(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (IConnectionFactory connectionFactory in e.NewItems)
                {
                    connectionFactory.OnConnectionCreated += HandleConnectionCreated;
                    connectionFactory.OnFactoryDisposed += HandleFactoryDisposed;
                }
            }

            if (e.OldItems != null)
            {
                foreach (IConnectionFactory connectionFactory in e.OldItems)
                {
                    connectionFactory.OnConnectionCreated -= HandleConnectionCreated;
                    connectionFactory.OnFactoryDisposed -= HandleFactoryDisposed;
                }
            }
        }
        #endregion

        #region Create Stack

        /// <summary>
        /// Chains the list top-down: for [A, B, C], A becomes the server's child, B A's child and C
        /// B's child, with Layer.HandleChildrenUpdate setting each Parent. Only Connection layers
        /// get ConnectionDisposed attached.
        /// </summary>
        protected void createStack(List<Layer> stack)
        {
            Layer parent = this;

            foreach (Layer layer in stack)
            {
                parent.Children.Add(layer);
                parent = layer;

                if (layer is Connection)
                {
                    layer.OnDispose += ConnectionDisposed;
                }
            }
        }
        #endregion

        #region Dispose Stack

        // Override to add custom handling when a connection is disposed.
        protected virtual void ConnectionDisposed(object layer, EventArgs args)
        {
            RemoveStack((Layer)layer);
        }

        /// <summary>
        /// For server→A→B→C with C disposed, Cleanup runs on C, B, then A (recursion stops at A
        /// because its parent is the server), and detaching runs on A, B, C as the recursion
        /// unwinds; only A is removed from the server's Children. Layers below the disposed one get
        /// no Cleanup.
        /// </summary>
        private void RemoveStack(Layer layer)
        {
            // Blocks the calling thread, polling every five seconds, until Processing is false.
            while (Processing)
            {
                Thread.Sleep(5000);
            }

            if (layer != null)
            {
                layer.Cleanup();

                if (layer.Parent != this && layer.Parent != null)
                {
                    // Layer.PassUp locks on the parent object, so holding this lock makes any
                    // child passing a message up into this layer wait while the ancestors are
                    // removed.
                    lock (layer)
                    {
                        RemoveStack(layer.Parent);
                    }
                }

                // Clear raises a Reset without OldItems, so the children keep their Parent until
                // their own step in the unwinding resets it.
                layer.Children.Clear();
                layer.Parent = null;


                if (this.Children.Contains(layer))
                {
                    this.Children.Remove(layer);
                }
            }
        }

        /// <summary>
        /// Removing the factory fires CollectionChanged with it in OldItems, which unsubscribes
        /// both handlers; the sender must be an IConnectionFactory.
        /// </summary>
        protected void HandleFactoryDisposed(object sender, EventArgs args)
        {
            this.ConnectionFactories.Remove((IConnectionFactory)sender);
        }

        #endregion

        /// <summary>
        /// There is no await, so OnConnectionStatusChange handlers run on the calling thread before
        /// the method returns.
        /// </summary>
        protected virtual async void RaiseOnConnectionStatusChange(ConnectionEventArgs args)
        {
            OnConnectionStatusChange?.Invoke(this, args);
        }

        #endregion
    }
}
