namespace LorreDor.Model.Messaging
{
    /// <summary>
    /// A code chosen by hand; Organization holds the organization's code, or null.
    /// </summary>
    public class ManualInputMessage
    {
        public string Code { get; set; }
        public string Organization { get; set; }

        public ManualInputMessage(string code, string organization)
        {
            Code = code;
            Organization = organization;
        }
    }
}
