/*
 * Holds one scanned version folder name and whether its add-on folder exists.
 */
namespace SyvaRo.Models
{
    public class BlenderLinks
    {
        // Properties
        public bool IsLinked { get; set; }
        public string Link { get; set; } = string.Empty;
    }
}
