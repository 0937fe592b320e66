namespace IxlaRo.MessagingStack.MessageData
{
    /// <summary>
    /// Describes one camera: its name, availability, stream url and byte-sized number.
    /// </summary>
    public class VideoInformation
    {
        public string CameraName { get; set; }
        public bool Available { get; set; }
        public string Url { get; set; }

        public byte CameraNumber { get; set; }
    }
}
