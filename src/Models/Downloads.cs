namespace SyvaRo.Models
{
    /// <summary>
    /// The Extras page list. Extras are DownloadData like action packs, so they share its cards.
    /// </summary>
    public class Downloads
    {
        public static void MakeList(FlexLayout flex)
        {
            ActionPacks.MakeList(flex, Shared.BlenderJsonData?.Downloads);
        }
    }
}
