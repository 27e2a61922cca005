using System;

// All that is saved of a jig: its metadata, models, assets, steps, scene and branding.
[Serializable]
public class JigData
{
    // The format this build writes; older jigs are read with their own version's rules.
    public const float CurrentFormatVersion = 13f;

    public float FormatVersion = CurrentFormatVersion;
    public JigMetaData JigMetaData = new JigMetaData();
    public JigModelData JigModelData = new JigModelData();
    public JigAssets JigAssets = new JigAssets();
    public JigStageData JigStageData = new JigStageData();
    public JigSceneData JigSceneData = new JigSceneData();
    public BrandingData BrandingData = new BrandingData();

    // Starts an empty jig, owned by the signed-in user and team: nothing of the previous one is kept but the
    // name the caller gave it.
    public void InitForNewJig(JigMetaData.ProState proState)
    {
        FormatVersion = CurrentFormatVersion;
        var account = JigSingleton<AccountManager>.Instance;
        JigMetaData = new JigMetaData
        {
            ProjectName = JigMetaData?.ProjectName,
            OwnerUserID = account?.JigUserId,
            OwnerTenantID = account?.CurrentTenantId ?? 0,
            FormatVersion = CurrentFormatVersion,
            FormatVersionAtCreation = CurrentFormatVersion,
            MovoSupported = proState == JigMetaData.ProState.Paid
        };
        JigModelData = new JigModelData();
        JigAssets = new JigAssets();
        JigStageData = new JigStageData();
        JigSceneData = new JigSceneData();
        BrandingData = new BrandingData();
    }
}
