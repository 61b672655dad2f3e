/*
 * Holds a version string and an updater string, both freely settable.
 */
namespace AutoUpdateService
{
    public class AppUpdaterParams
    {
        public string Version { get; set; }
        public string Updater { get; set; }
    }
}
