/*
 * User account data: names, user name, three password fields, a coach role number and a video
 * access flag.
 */
namespace SoldeVo
{
    public class UserProfile
    {
        public string UserId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string NewPassword { get; set; }
        public string ConfirmPassword { get; set; }
        public int CoachRole { get; set; }
        public bool PermissionVideoAccess { get; set; }
    }
}
