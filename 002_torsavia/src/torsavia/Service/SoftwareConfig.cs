/*
 * Holds the settings for one installable program: name, download URL, expected hash, size,
 * registry key path and, once found, the installed executable path.
 */
namespace torsavia.Service
{
    public class SoftwareConfig
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public string Hash { get; set; }
        public string Size { get; set; }
        public string Regedit { get; set; }
        public string InstalledPath { get; set; }
    }
}
