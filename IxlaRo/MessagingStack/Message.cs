namespace IxlaRo.MessagingStack
{
    using System;
    
    /// <summary>
    /// Format of the coach objects that will transmit and receive
    /// to the mobile device.
    /// </summary>
    public class Message
    {
        public Message()
        {
        }

        /// <summary>
        /// Lets the user build a message from a type and an object to serialize.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="data"></param>
        public Message(MessagingEnums.MessageTypes type, object data)
        {
            this.MessageType = type;
            if(data != null)
            {
                this.Data = MessageSerializer.SerializeObject(data, false);
            }
        }

        #region Attributes

        public MessagingEnums.MessageTypes MessageType { get; set; }

        public string SenderId { get; set; }

        public byte[] Data { get; set; }

        #endregion

        /// <summary>
        /// The Data array gets its own buffer, so changing the copy's bytes does not change the
        /// original.
        /// </summary>
        public Message DeepCopy()
        {
            var copy = new Message();
            copy.MessageType = MessageType;
            if (this.SenderId != null)
            {
                copy.SenderId = String.Copy(this.SenderId);
            }
            else
            {
                copy.SenderId = null;
            }
            if (this.Data != null)
            {
                copy.Data = new byte[this.Data.Length];
                this.Data.CopyTo(copy.Data, 0);
            }
            else
            {
                copy.Data = null;
            }
            return copy;
        }
    }
}
