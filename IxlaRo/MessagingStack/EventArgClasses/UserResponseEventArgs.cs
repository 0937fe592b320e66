/*
 * Carries a single boolean response from the user in an event.
 */
namespace IxlaRo.MessagingStack.EventArgClasses
{
    public class UserResponseEventArgs : System.EventArgs
    {
        public bool Response { get; set; }
    }
}
