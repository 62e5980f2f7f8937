/*
 * Text size choices for help content, including a caption style.
 */
namespace LorreDor.Model.Help
{
    public enum HelpTextSize
    {
        Normal,
        Small,
        Large,
        Caption
    }
}
