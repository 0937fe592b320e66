/*
 * Defines four connection states with fixed integer values from zero to three.
 */
namespace DrataTra
{
    public enum ConnectionStatus
    {
        /// <summary>
        /// Zero is the enum default, so an unassigned status reads as None.
        /// </summary>
        None = 0,
        Listen = 1,
        Connecting = 2,
        Connected = 3
    }
}
