namespace IxlaRo.MessagingStack.MessageData
{
    /// <summary>
    /// Pairs a user id with a numeric coach role.
    /// </summary>
    public class UserCoachRoleUpdate
    {
        public string UserId { get; set; }
        public int CoachRole { get; set; }
    }
}
