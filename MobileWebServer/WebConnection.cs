/*
 * Turns each text message from the web connection into a Message and hands it up the stack on the
 * UI thread. The hand-off is queued while a lock on Parent is held, and any exception it throws is
 * logged.
 */
using IxlaRo.MessagingStack;
using static IxsaTec.Util.ThreadRunnerAccess;
using Logging;
using System;

namespace MobileWebServer
{
    class WebConnection : BaseWebServer.BaseWebConnection
    {
        public WebConnection(string accessToken) : base(accessToken)
        {
            RequestLog = true;
        }

        public override void ReadData(string data)
        {
            Message m = IxlaRo.MessageSerializer.DeserializeObject<Message>(data);
            try
            {
                lock (Parent)
                {
                    UiThreadRunner.RunOnUiThread(PassMessage, m);
                }
            }
            catch (Exception e)
            {
                Logger.Log("Error reading data over web connection: " + e.ToString());
            }
        }
        /// <summary>
        /// Takes an object because RunOnUiThread hands its argument back untyped, and casts it back
        /// to the Message queued by ReadData.
        /// </summary>
        private void PassMessage(object message)
        {
            PassUp((Message)message);
        }
    }
}
