namespace IxlaRo.MessagingStack.MessageData
{
    /// <summary>
    /// Access flags that apply to one user id.
    /// </summary>
    public class UserPermissions
    {
        public string UserId { get; set; }

        public bool HasVideoAccess { get; set; }

        public bool IsOwner { get; set; }
    }
}
