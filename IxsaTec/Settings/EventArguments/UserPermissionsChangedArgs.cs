/*
 * Holds one settable video-access flag; it does not derive from EventArgs.
 */
namespace IxsaTec.Settings.EventArguments
{
    public class UserPermissionsChangedArgs
    {
        public bool HasVideoAccess { get; set; }
    }
}
