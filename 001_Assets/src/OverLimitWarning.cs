using System;

// The server's word that a team is over its plan's jig limit: the tooltip to show, the limit, until when viewers
// may still dismiss the warning, and whether to offer to contact us.
[Serializable]
public class OverLimitWarning
{
    public bool IsOverJigLimit;
    public string LimitedJigsTooltip = "";
    public int MaxJigs;
    public DateTime DismissableUntilDate;
    public bool ShowContactUs;
}
