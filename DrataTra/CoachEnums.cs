using System.Collections.Generic;

namespace DrataTra
{
    public class CoachEnums
    {
        public CoachEnums() { }
        /// <summary>
        /// Members take implicit values starting at 0, so Undefined is also the default of an unset
        /// field.
        /// </summary>
        public enum CoachRoles
        {
            Undefined,      //Rolle noch nicht festgelegt
            Guest,          //Gastnutzer haben keinen eigenen Bereich im Server, es wird immer der Bereich des Besitzers verwendet
            Owner           //Besitzer haben einen Bereich im Server auf den alle Trainer Zugriff haben
        }
        /// <summary>
        /// Keys are the enum's integer values (0, 1, 2) and values are the member names, so the
        /// dictionary must be extended whenever a role is added to CoachRoles.
        /// </summary>
        public static Dictionary<int, string> CoachRolesDictionary
            = new Dictionary<int, string>() { { (int)CoachRoles.Undefined, CoachRoles.Undefined.ToString() }, { (int)CoachRoles.Guest, CoachRoles.Guest.ToString() }, { (int)CoachRoles.Owner, CoachRoles.Owner.ToString() } };
    }
}
