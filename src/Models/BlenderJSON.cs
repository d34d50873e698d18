/*
 * Plain data classes that blender.json is read into. One root object holds a list for each section
 * of the app, plus the app version on offer. Every string starts empty and every list starts as a
 * new empty list, so fields left out of the JSON read as empty rather than null. ProfileData is a
 * DownloadData with a device name added.
 */
namespace SyvaRo.Models
{
    /// <summary>
    /// The product data in blender.json (read case-insensitively). File and Preview are relative to
    /// Shared.contentUrl.
    /// </summary>
    public class BlenderJSON
    {
        /// <summary>
        /// Home.MakeList disables a card's preview when Page is empty. A Page that is not an
        /// absolute address fails in new Uri, and the click is then only logged.
        /// </summary>
        public List<HomeData> Home { get; set; } = new List<HomeData>();
        public List<ProfileData> Profiles { get; set; } = new List<ProfileData>();
        public List<IconData> Icons { get; set; } = new List<IconData>();
        public List<DownloadData> ActionPacks { get; set; } = new List<DownloadData>();
        /// <summary>
        /// Shown on the Extras page through ActionPacks.MakeList, so these items get the same cards
        /// as action packs.
        /// </summary>
        public List<DownloadData> Downloads { get; set; } = new List<DownloadData>();
        public List<PluginData> Plugins { get; set; } = new List<PluginData>();
        public string AvailableAppVersion { get; set; } = string.Empty;
    }

    public class HomeData
    {
        public string Name { get; set; } = string.Empty;
        public string Preview { get; set; } = string.Empty;
        public string Page { get; set; } = string.Empty;
    }

    public class IconData
    {
        public string Name { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string Preview { get; set; } = string.Empty;
        public string Page { get; set; } = string.Empty;
        public string File { get; set; } = string.Empty;
    }

    public class DownloadData
    {
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string Preview { get; set; } = string.Empty;
        public string Page { get; set; } = string.Empty;
        public string File { get; set; } = string.Empty;
    }

    /// <summary>
    /// A profile is a download for one device model (Mobile, Mini, Neo, MK2, Plus, XL).
    /// </summary>
    public class ProfileData : DownloadData
    {
        public string Device { get; set; } = string.Empty;
    }

    public class PluginData
    {
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        /// <summary>
        /// Shared.Plugin.Current has an empty Version when no plugin is installed, and the
        /// installer view then shows "not installed" and labels its button Install.
        /// </summary>
        public string Version { get; set; } = string.Empty;
        /// <summary>
        /// PluginInstallerView downloads from this address and names the local copy after the text
        /// after its last '/'.
        /// </summary>
        public string File { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }
}
