/*
 * Login outcomes, separating account, credential, license, user state and connection failures from
 * success.
 */
namespace LorreDor.Data
{
    public enum LoginStatus
    {
        AccountNotFound,
        IncorrectLogin,
        Successfull,
        Unknown,
        MultipleAccountFound,
        InvalidAccount,
        InvalidLicense,
        TamperedLicense,
        UserNotActive,
        LoginTypeNotSupported,
        LoginRequestError,
        ConnectionError,
        UserNotFound
    }
}
