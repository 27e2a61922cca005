namespace QuanoRen.Core.Data
{
    public partial class JigVideoAsset
    {
        // The video's address in the jig's language; with preferLocal, the copy kept on the device if there is one.
        public string GetUrl(bool preferLocal = false)
        {
            return JigAssets.ResolveUrl(GetJigAsset(), ServerIOWorkshop.JigAssetTypes.video, preferLocal);
        }
    }
}
