using System.Collections.Generic;

namespace LorreDor.Model.Help
{
    /// <summary>
    /// The pages of the help carousel, numbered from 1.
    /// </summary>
    public class HelpModel
    {
        public IEnumerable<HelpPage> Pages { get; set; }
    }

    public class HelpPage
    {
        public string Title { get; set; }
        public int PageNumber { get; set; }
        public HelpButtonElement ActionLeft { get; set; }
        public HelpButtonElement ActionRight { get; set; }
        public IEnumerable<HelpElement> Elements { get; set; }
    }

    public abstract class HelpElement
    {
        public string Value { get; set; }
    }

    public class HelpTextElement : HelpElement
    {
        public HelpTextSize Size { get; set; }
    }

    /// <summary>
    /// Value is a file path when ReadFromPath is set, else base64 image data.
    /// </summary>
    public class HelpImageElement : HelpElement
    {
        public bool ReadFromPath { get; set; }
    }

    /// <summary>
    /// Value is the button text. ActionValue is the URL for OpenUrl and the HelpButtonStaticAction
    /// name for Static.
    /// </summary>
    public class HelpButtonElement : HelpElement
    {
        public HelpButtonActionType Action { get; set; }
        public string ActionValue { get; set; }
    }

    public enum HelpButtonStaticAction
    {
        BACK,
        NEXT,
        SKIP,
        FINISH,
        DEMO
    }
}
