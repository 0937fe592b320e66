/*
 * Forms the base node of a tree of layers through which messages travel. Adding a layer to
 * Children sets its Parent and removing it clears that Parent, keeping both sides in step. PassUp
 * climbs from child to parent, locking on each parent along the way, while PassDown fans out to
 * every child recursively. Dispose only raises OnDispose and Cleanup is an empty hook;
 * CommunicationServer relies on both when it removes a stack.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Logging;

namespace IxlaRo.MessagingStack
{
    public class Layer : IDisposable
    {
        #region Events

        public delegate void MessageHandler(Message message);

        /// <summary>
        /// Created empty in the constructor; holds at most one handler per message type.
        /// </summary>
        protected Dictionary<MessagingEnums.MessageTypes, MessageHandler> MessageHandlers { get; set; }

        public event EventHandler OnDispose;

        #endregion

        #region Members

        /// <summary>
        /// Setting Parent directly does not add this layer to the parent's Children.
        /// </summary>
        public Layer Parent { get; set; }

        #region Children

        private ObservableCollection<Layer> children = new ObservableCollection<Layer>();

        public ObservableCollection<Layer> Children
        {
            get
            {
                return this.children;
            }
            private set
            {
                this.children = value;
            }
        }

        #endregion

        #endregion

        #region Constructor

        public Layer()
        {
            MessageHandlers = new Dictionary<MessagingEnums.MessageTypes, MessageHandler>();
            this.Children.CollectionChanged += HandleChildrenUpdate;
        }

        #endregion

        #region Message Handeling

        /// <summary>
        /// Parent is set only when it differs and cleared only if it still points here. A Reset
        /// from Clear carries no OldItems, so children cleared that way keep their Parent.
        /// </summary>
        public virtual void HandleChildrenUpdate(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (var newChild in e.NewItems)
                {
                    var layer = newChild as Layer;

                    if (layer != null)
                    {
                        if (layer.Parent != this)
                        {
                            layer.Parent = this;
                        }
                    }
                }
            }

            if (e.OldItems != null)
            {
                foreach (var oldChild in e.OldItems)
                {
                    var layer = oldChild as Layer;

                    if (layer != null)
                    {
                        if (layer.Parent == this)
                        {
                            layer.Parent = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Recursion keeps every ancestor's lock held until the root returns. At a layer with no
        /// parent the message stops there; it is logged only when it carries data.
        /// </summary>
        public virtual void PassUp(Message message)
        {
            if (this.Parent != null)
            {
                lock (this.Parent)
                {
                    this.Parent.PassUp(message);
                }
            }
            else
            {
                if (message != null && message.Data != null)
                {
                    Logger.Log($"Unable to pass message up: parent is null. {message.MessageType} at {this.GetType().Name} with data {message.Data}");
                }
            }
        }

        /// <summary>
        /// Every descendant receives the same Message instance, not a copy; null children are
        /// skipped.
        /// </summary>
        public virtual void PassDown(Message message)
        {
            foreach (Layer child in this.Children)
            {
                if (child != null)
                {
                    child.PassDown(message);
                }
            }
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Releases nothing itself; for a Connection in a server stack, raising OnDispose starts
        /// the server's RemoveStack.
        /// </summary>
        public virtual void Dispose()
        {
            RaiseOnDispose();
        }
        
        public virtual void Cleanup()
        {
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// MessageUp and MessageDown build a message with SenderId left null, then pass it on from
        /// this layer.
        /// </summary>
        public void MessageUp(MessagingEnums.MessageTypes type, byte[] data)
        {
            this.PassUp(BuildMessage(type, data));
        }

        public void MessageDown(MessagingEnums.MessageTypes type, byte[] data)
        {
            this.PassDown(BuildMessage(type, data));
        }

        public Message BuildMessage(MessagingEnums.MessageTypes type, byte[] data)
        {
            var msg = new Message();

            msg.MessageType = type;
            msg.Data = data;

            return msg;
        }
        #endregion

        #region Raise Events

        private void RaiseOnDispose()
        {
            OnDispose?.Invoke(this, new EventArgs());
        }

        #endregion
    }
}
