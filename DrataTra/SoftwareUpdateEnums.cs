namespace DrataTra
{
    public class SoftwareUpdateEnums
    {
        public SoftwareUpdateEnums() { }

        /// <summary>
        /// CoachApplication  - Coach App 
        /// BtomApplication - Betriebssystem von Datenbrillen
        /// BtomPlusApplication App f b2's 
        /// </summary>
        public enum SoftwareUpdateTypes
        {
            /// <summary>
            /// Values start at 1 and are explicit, so 0 is no valid update type and must never be
            /// reused.
            /// </summary>
            CoachApplication = 1,
            BtomApplication = 2,
            BtomPlusApplication = 3
        }
    }
}
