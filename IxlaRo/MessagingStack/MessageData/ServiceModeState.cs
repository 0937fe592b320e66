/*
 * Numbers four service mode states from 1, so a default zero matches none of them.
 */
namespace IxlaRo.MessagingStack.MessageData
{
    public enum ServiceModeState
    {
        Enter = 1,
        In = 2,
        Exit = 3,
        Out = 4
    }
}
