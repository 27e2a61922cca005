using System;

// Which kinds of actions a plan lets a jig's elements run; a plan that says nothing restricts none.
[Serializable]
public class AllowedJigActions
{
    public bool IsGoToStepAllowed = true;
    public bool IsGoToUrlAllowed = true;
    public bool IsGoToJigAllowed = true;
}
