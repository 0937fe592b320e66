/*
 * Converts between the text of a processing message and a one-byte code for binary mobile
 * messages. Codes 0, 1 and 2 stand for the uploading, updating and general processing texts from
 * ApplicationMessages. Encoding falls back to code 2 for unknown text, so any other text is
 * replaced by the general processing message after a round trip.
 */
using IxlaRo.ConfigurationItems;

namespace IxlaRo.Serializers.MobileBinaryMessages
{
    public static class ProcessingMapper
    {
        /// <summary>
        /// Implicit values 0 to 2 are the bytes on the wire; reordering them changes the encoding.
        /// </summary>
        private enum MessageMappings
        {
            UploadingCoach,
            UpdatingCoach,
            Processing
        }

        public static string CreateMessage(byte mapping)
        {
            // Bytes above 2 match no case and yield the empty string.
            string message = string.Empty;
            switch ((MessageMappings)mapping)
            {
                case MessageMappings.UploadingCoach:
                    {
                        message = ApplicationMessages.UploadingCoachMessage;
                        break;
                    }
                case MessageMappings.UpdatingCoach:
                    {
                        message = ApplicationMessages.UpdatingCoachMessage;
                        break;
                    }
                case MessageMappings.Processing:
                    {
                        message = ApplicationMessages.ProcessingMessage;
                        break;
                    }
            }

            return message;
        }

        /// <summary>
        /// Finds index of message in MessageData
        /// </summary>
        /// <param name="message">Processing message to index.</param>
        /// <returns>Index of processing message.</returns>
        public static byte MapProcessingMessage(string message)
        {
            // Defaults to 2, so null or unrecognized text encodes the same as ProcessingMessage.
            byte code = (byte)MessageMappings.Processing;
            if (message == ApplicationMessages.UploadingCoachMessage)
                code = (byte)MessageMappings.UploadingCoach;
            else if (message == ApplicationMessages.UpdatingCoachMessage)
                code = (byte)MessageMappings.UpdatingCoach;
            else if (message == ApplicationMessages.ProcessingMessage)
                code = (byte)MessageMappings.Processing;
            return code;
        }
    }
}
