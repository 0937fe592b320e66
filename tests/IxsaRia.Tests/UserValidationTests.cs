/*
 * Checks which message comes first from UserManagement's registration and profile-edit validation.
 * Each theory row builds a UserProfile and runs the validator. Only the first message is compared,
 * or null when the list is empty.
 */
using MivaZo.Logic;
using SoldeVo;
using Xunit;

namespace IxsaRia.Tests
{
    public class UserValidationTests
    {
        // Each case breaks one more rule than the next, so the first message is that rule's.
        [Theory]
        [InlineData("Ann", "Lee", "ann@example.test", "secret1", "secret1", true, null)]
        [InlineData("Ann", "Lee", "ann@example.test", "secret1", "secret1", false, "License Agreement must be accepted.")]
        [InlineData("Ann", "Lee", "ann@example.test", "secret1", "Secret1", false, "New password and password confirmation do not match.")]
        [InlineData("Ann", "Lee", "ann@example.test", "abc12", "x", false, "New password must be a minimum of 6 characters.")]
        [InlineData("Ann", "Lee", "ann@example.test", " ", "x", false, "Password required.")]
        [InlineData("Ann", "Lee", "ann@example", " ", "x", false, "Valid email address required.")]
        [InlineData("Ann", "", "ann@example", " ", "x", false, "Last name required.")]
        [InlineData(null, "", "ann@example", " ", "x", false, "First name required.")]
        public void RegistrationReportsTheFirstBrokenRuleFirst(string first, string last, string email, string password, string confirm, bool eula, string expected)
        {
            var user = new UserProfile { FirstName = first, LastName = last, UserName = email, Password = password, ConfirmPassword = confirm };

            var errors = UserManagement.ValidateRegistration(user, eula);

            // Since only errors[0] is compared, the rows fix the priority: first name, last name,
            // email, password required, length, match, then licence. For example, abc12 has five
            // characters, so it fails the six-character minimum before its mismatch with x is
            // reached.
            Assert.Equal(expected, errors.Count == 0 ? null : errors[0]);
        }

        /// <summary>
        /// The all-null row shows that no password rule runs when no new password is given; an
        /// empty current password is reported only alongside a new one.
        /// </summary>
        [Theory]
        [InlineData(null, null, null, null)]
        [InlineData("", "newpass", "newpass", "Current password required.")]
        [InlineData("secret1", "abc12", "abc12", "New password must be a minimum of 6 characters.")]
        [InlineData("secret1", "newpass", "Newpass", "New password and password confirmation do not match.")]
        [InlineData("secret1", "newpass", "newpass", null)]
        public void ProfileEditChecksPasswordsOnlyForANewPassword(string current, string newPassword, string confirm, string expected)
        {
            // Here Password holds the current password and NewPassword the new one, while
            // registration checks ConfirmPassword against Password.
            var user = new UserProfile { FirstName = "Ann", LastName = "Lee", UserName = "ann@example.test", Password = current, NewPassword = newPassword, ConfirmPassword = confirm };

            var errors = UserManagement.ValidateProfileEdit(user);

            Assert.Equal(expected, errors.Count == 0 ? null : errors[0]);
        }
    }
}
