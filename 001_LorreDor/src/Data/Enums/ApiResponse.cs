/*
 * Outcome categories for server calls, covering credential, connection, HTTP-style, exception,
 * success and license failures.
 */
namespace LorreDor.Data.Enums
{
    public enum ApiResponse
    {
        InvalidCredentials,
        ConnectionError,
        UnhandledException,
        InternalServerError,
        BadRequest,
        Successfull,
        Unknown,
        Unauthorized,
        NotFound,
        Forbidden,
        InvalidLicense
    }
}
