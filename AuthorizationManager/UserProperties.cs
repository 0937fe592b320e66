namespace AuthorizationManager
{
    /// <summary>
    /// The signed-in user, as the server's user information endpoint describes it.
    /// </summary>
    public class UserProperties
    {
        public string UserName { get; set; }
        public string Role { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public string UserId { get; set; }
    }
}
