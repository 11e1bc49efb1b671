/*
 * Plain holder for a user's email address and display name.
 */
namespace Dazzle.Model
{
    public class UserInfo
    {
        public string EmailAddress;
        public string DisplayName;
    }
}
