/*
 * Declares an internal class holding only an empty public constructor.
 */
namespace MivaZo.Messaging
{
    class Messenger
    {
        public Messenger()
        {
        }
    }
}
