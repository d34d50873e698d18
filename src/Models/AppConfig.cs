namespace SyvaRo.Models
{
    /// <summary>
    /// The settings kept in config.json; Config reads and writes it with System.Text.Json.
    /// </summary>
    public class AppConfig
    {
        public string DownloadFolder { get; set; } = string.Empty;
        public string DMSS { get; set; } = string.Empty;
        public DateTime LastUpdated { get; set; }
        public string StreamDeckApp { get; set; } = string.Empty;
        // The session token, encrypted with Shared.EncryptString; blank when logged out.
        public string Session { get; set; } = string.Empty;
        public List<BlenderLink> Links { get; set; } = new List<BlenderLink>();
        public string ProfileTab { get; set; }
    }

    /// <summary>
    /// A Blender executable linked to the plugin's add-on.
    /// </summary>
    public class BlenderLink
    {
        public string Version { get; set; } = string.Empty;
        public string MajorVersion { get; set; } = string.Empty;
        public string ExePath { get; set; } = string.Empty;
    }
}
