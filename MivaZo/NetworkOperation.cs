/*
 * Values follow declared order, from Selected as 0 to Finished as 3.
 */
namespace MivaZo
{
    public enum NetworkOperation
    {
        Selected,
        Forget,
        Connect,
        Finished
    }
}
