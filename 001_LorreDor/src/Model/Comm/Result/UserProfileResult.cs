/*
 * Reports the outcome of a user-profile request. Unlike CurrentUserResult, Success takes no DTO,
 * so UserProfileDTO stays null until the caller assigns it on the returned object.
 */
using LorreDor.Model.Comm.DTO;

namespace LorreDor.Model.Comm.Result
{
    public class UserProfileResult : StatusResult
    {
        public UserProfileDTO UserProfileDTO { get; set; }

        public UserProfileResult(bool status, string description) : base(status, description)
        {
            
        }

        public static UserProfileResult Success(string description = "")
        {
            return new UserProfileResult(true, description);
        }

        public static UserProfileResult Error(string description = "")
        {
            return new UserProfileResult(false, description);
        }
    }
}
