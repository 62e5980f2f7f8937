/*
 * What a help button does: navigate, open a URL, or nothing.
 */
namespace LorreDor.Model.Help
{
    public enum HelpButtonActionType
    {
        NavigateToPage,
        OpenUrl,
        Static
    }
}
