/*
 * Presents a UserProfile's fields as display strings for user lists, including a full name, a role
 * name and the role a toggle would switch to. A shared EmptyUser instance, whose first name is "No
 * Records", stands for an empty list, and the name and role getters detect it by comparing the
 * first name.
 */
using DrataTra;
using SoldeVo;

namespace MivaZo.ComponentViewModels.Users
{
    public class UserInfoViewModel
    {
        public UserProfile UserInfo;

        private static string emptyRecords = "No Records";
        /// <summary>
        /// Any profile whose first name equals the sentinel text is treated as empty by Fullname
        /// and CoachRole, not only this instance.
        /// </summary>
        public static UserInfoViewModel EmptyUser = new UserInfoViewModel(new UserProfile() { FirstName = emptyRecords });

        public UserInfoViewModel(UserProfile info)
        {
            UserInfo = info;
        }

        public string Username
        {
            get
            {
                return UserInfo.UserName;
            }
        }

        public string Fullname
        {
            get
            {
                if (Firstname == emptyRecords)
                {
                    return emptyRecords;
                }
                // Placeholder {1} takes Firstname and {0} takes Lastname, so first name X and last
                // name Y give "X Y".
                return string.Format("{1} {0}", Lastname, Firstname);
            }
        }

        public string Firstname
        {
            get
            {
                return UserInfo.FirstName;
            }
        }

        public string Lastname
        {
            get
            {
                return UserInfo.LastName;
            }
        }

        public string CoachRole
        {
            get
            {
                if (Firstname == emptyRecords)
                {
                    return "";
                }
                return RoleAsString(UserInfo.CoachRole);
            }
        }

        public string UserId
        {
            get
            {
                return UserInfo.UserId;
            }
        }

        public bool IsOwner()
        {
            return UserInfo.CoachRole == (int)CoachEnums.CoachRoles.Owner;
        }

        /// <summary>
        /// Reading with no profile gives false, and setting with no profile is ignored instead of
        /// throwing.
        /// </summary>
        public bool HasVideoAccess
        {
            get
            {
                if (UserInfo == null)
                {
                    return false;
                }

                return UserInfo.PermissionVideoAccess;
            }
            set
            {
                if(UserInfo != null)
                {
                    UserInfo.PermissionVideoAccess = value;
                }
            }
        }

        /// <summary>
        /// Shows the name of the role the toggle would give, for example Guest for an Owner.
        /// </summary>
        public string NextRole
        {
            get
            {
                int nextRole = GetNextRole();
                return RoleAsString(nextRole);
            }
        }

        /// <summary>
        /// Roles toggle between Owner and Guest. Any role other than Owner moves to Owner.
        /// </summary>
        public int GetNextRole()
        {
            if(UserInfo.CoachRole == (int)CoachEnums.CoachRoles.Owner)
            {
                return (int)CoachEnums.CoachRoles.Guest;
            }

            return (int)CoachEnums.CoachRoles.Owner;
        }

        /// <summary>
        /// Roles missing from the lookup dictionary show as "Undefined" instead of throwing.
        /// </summary>
        private string RoleAsString(int coachRole)
        {
            if (!CoachEnums.CoachRolesDictionary.ContainsKey(coachRole))
            {
                return "Undefined";
            }

            return CoachEnums.CoachRolesDictionary[coachRole];
        }
    }
}
