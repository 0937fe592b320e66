/*
 * Pairs a coach identifier with the user profiles linked to it.
 */
using SoldeVo;
using System.Collections.Generic;

namespace IxlaRo.MessagingStack.MessageData
{
    public class CoachLinkInformation
    {
        public string coachId { get; set; }

        public IEnumerable<UserProfile> Users { get; set; }
    }
}
