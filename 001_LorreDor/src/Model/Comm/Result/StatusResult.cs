namespace LorreDor.Model.Comm.Result
{
    /// <summary>
    /// Outcome of a service call. HasSessionExpired tells the caller to send the user to login.
    /// </summary>
    public class StatusResult
    {
        public bool Status { get; set; }
        public string Description { get; set; }
        public string Additional { get; set; }
        public bool HasSessionExpired { get; set; }

        public StatusResult(bool status, string description = "", string additional = null)
        {
            Status = status;
            Description = description;
            Additional = additional;
        }

        public static StatusResult Success()
        {
            return new StatusResult(true);
        }
    }
}
