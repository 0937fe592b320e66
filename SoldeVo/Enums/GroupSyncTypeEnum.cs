/*
 * Group sync roles; Actor is 0, so the default value is Actor and not None.
 */
namespace SoldeVo.Enums
{
    public enum GroupSyncTypeEnum
    {
        Actor, Reactor, None
    }
}
