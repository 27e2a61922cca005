namespace QuanoRen.Core.Data
{
    public partial class JigSoundAsset
    {
        public string GetUrl(bool preferLocal = false)
        {
            return JigAssets.ResolveUrl(GetJigAsset(), ServerIOWorkshop.JigAssetTypes.sound, preferLocal);
        }
    }
}
