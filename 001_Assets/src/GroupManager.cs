using System.Collections.Generic;

// The groups of elements of the open jig.
public class GroupManager : JigSingleton<GroupManager>
{
    public List<ElementsGroup> ElementsGroups = new List<ElementsGroup>();
}
