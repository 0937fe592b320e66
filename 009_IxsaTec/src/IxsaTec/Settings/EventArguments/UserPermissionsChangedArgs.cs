namespace IxsaTec.Settings.EventArguments
{
    public class UserPermissionsChangedArgs
    {
        public bool HadVideoAccess { get; set; }
    }
}
