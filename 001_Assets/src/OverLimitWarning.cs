using System;

// The server's word that a team is over its plan's jig limit, with the tooltip to show.
[Serializable]
public class OverLimitWarning
{
    public bool IsOverJigLimit;
    public string LimitedJigsTooltip = "";
}
