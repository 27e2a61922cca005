using System;

[Serializable]
public class JigData
{
    public JigModelData JigModelData = new JigModelData();
    public JigAssets JigAssets = new JigAssets();
}
