using System;
using IxlaRo.MessagingStack.MessageData;

namespace IxlaRo.MessagingStack.EventArgClasses
{
	//source for information from message event
	public class RawMessageEventArgs : EventArgs
	{
		/// <summary>
		/// Unparsed bytes as received from the transport.
		/// </summary>
		public byte[] Message {get; set;}
	}
}
