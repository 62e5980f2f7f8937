namespace LorreDor.Data.Constants
{
    /// <summary>
    /// The log file values, taken from LorreDor.Constants.
    /// </summary>
    public static class Constants
    {
        public const string LogPath = LorreDor.Constants.LogPath;
        public const string LogExtension = LorreDor.Constants.LogExtension;
    }
}
