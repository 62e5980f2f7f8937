/*
 * Holds the outcome of a login, but its factories set only status and description. LoginStatus,
 * User, Username and UserDTO keep their defaults until the caller assigns them after construction.
 */
using LorreDor.Data;
using LorreDor.Model.Comm.DTO;
using LorreDor.Model.DB;

namespace LorreDor.Model.Comm.Result
{
    public class LoginResult : StatusResult
    {
        /// <summary>
        /// Holds the enum's zero value when it is never assigned.
        /// </summary>
        public LoginStatus LoginStatus { get; set; }
        public AccountUser User { get; set; }
        public string Username { get; set; }
        public LoginResponseDTO UserDTO { get; set; }

        public LoginResult(bool status, string description) : base(status, description)
        {

        }

        public static LoginResult Success(string description = "")
        {
            return new LoginResult(true, description);
        }

        public static LoginResult Error(string description = "")
        {
            return new LoginResult(false, description);
        }
    }
}
