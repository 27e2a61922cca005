using System;

[Serializable]
public class JigData
{
    public JigMetaData JigMetaData = new JigMetaData();
    public JigModelData JigModelData = new JigModelData();
    public JigAssets JigAssets = new JigAssets();
}
