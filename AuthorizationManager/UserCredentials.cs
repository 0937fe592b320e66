using System.Collections.Generic;

namespace AuthorizationManager
{
    /// <summary>
    /// The user name and password that CredentialsManager posts to the token endpoint.
    /// </summary>
    public class UserCredentials
    {
        public UserCredentials(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public string Username { get; }
        public string Password { get; }

        /// <summary>
        /// The form fields of a password grant.
        /// </summary>
        public KeyValuePair<string, string>[] GetLoginInfo()
        {
            return new[]
            {
                new KeyValuePair<string, string>("grant_type", "password"),
                new KeyValuePair<string, string>("username", Username),
                new KeyValuePair<string, string>("password", Password)
            };
        }
    }
}
