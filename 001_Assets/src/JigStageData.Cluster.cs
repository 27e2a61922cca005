using System.Collections.Generic;

public partial class JigStageData
{
    public List<AnimationGroup> AnimationGroups = new List<AnimationGroup>();
}
