namespace LorreDor.Data.Constants
{
    /// <summary>
    /// The log file values; the folder is LorreDor.Constants.LogPath.
    /// </summary>
    public static class Constants
    {
        public const string LogPath = LorreDor.Constants.LogPath;
        public const string LogExtension = ".log";
    }
}
