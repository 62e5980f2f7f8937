/*
 * Shapes for login: credentials with a client id go out, the reply carries a token, refresh token,
 * username and account id, and a separate type holds the token pair alone.
 */
using System;

namespace LorreDor.Model.Comm.DTO
{
    public class LoginModelDTO
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string ClientId { get; set; }
    }

    public class LoginResponseDTO
    {
        public string Token { get; set; }
        public string RefreshToken { get; set; }
        public string Username { get; set; }
        public Guid AccountId { get; set; }
    }

    public class RefreshBearerDTO
    {
        public string Token { get; set; }
        public string RefreshToken { get; set; }
    }
}
