/*
 * Wraps the outcome of a current-user lookup. Success carries a profile DTO and an account user,
 * with status true and an empty description. Error carries only status false and a description.
 */
using LorreDor.Model.Comm.DTO;
using LorreDor.Model.DB;

namespace LorreDor.Model.Comm.Result
{
    public class CurrentUserResult : StatusResult
    {
        public UserProfileDTO UserProfileDTO { get; set; }

        public AccountUser User { get; set; }

        public CurrentUserResult(bool status, string description) : base(status, description)
        {

        }

        public static CurrentUserResult Success(UserProfileDTO userProfile, AccountUser user)
        {
            return new CurrentUserResult(true, "") { UserProfileDTO = userProfile, User = user };
        }

        /// <summary>
        /// User and UserProfileDTO stay null on this path.
        /// </summary>
        public static CurrentUserResult Error(string description = "")
        {
            return new CurrentUserResult(false, description);
        }
    }
}
