/*
 * Result carrying a success flag, a message, and whether to display it.
 */
namespace MivaZo.EventArguments
{
    public class StatusResponse
    {
        public bool Status { get; set; }
        public string Message { get; set; }
        public bool ShowMessage { get; set; }
    }
}
