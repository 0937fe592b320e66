/*
 * Lists the coach kinds, with Undefined first so it is the default value.
 */
namespace SoldeVo.Enums
{
    public static class Coach
    {
    public enum CoachType
    {
        Undefined,
        Pi,
        Btom,
        BtomPlus,
        InitialTouch
    }
    }
}
