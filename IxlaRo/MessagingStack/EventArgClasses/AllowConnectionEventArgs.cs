/*
 * Pairs a mobile device's information with a settable Allow flag for its connection.
 */
using System;
using IxlaRo.MessagingStack.MessageData;

namespace IxlaRo.MessagingStack.EventArgClasses
{
	public class AllowConnectionEventArgs: EventArgs
	{
		public MobileDeviceInformation MobileConnection {get; set;}
		public bool Allow{ get; set;}
	}
}
