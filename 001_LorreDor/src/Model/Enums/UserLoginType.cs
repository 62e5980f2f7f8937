/*
 * How a user logs in: by password or by AD.
 */
namespace LorreDor.Model.Enums
{
    public enum UserLoginType
    {
        Password,
        AD
    }
}
