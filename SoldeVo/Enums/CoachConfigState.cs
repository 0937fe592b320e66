/*
 * Coach setup states in declaration order, from NotConfigured 0 to Configured 3.
 */
namespace SoldeVo.Enums
{
    public enum CoachConfigState
    {
        NotConfigured, Named, Connected, Configured
    }
}
