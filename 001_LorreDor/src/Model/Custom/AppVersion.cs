/*
 * Hold the app's version name and code, and the screen's size and density.
 */
namespace LorreDor.Model.Custom
{
    public class AppVersion
    {
        public string VersionName { get; set; }
        public int VersionCode { get; set; }
    }

    public class ScreenResolution
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public float Density { get; set; }
    }
}
