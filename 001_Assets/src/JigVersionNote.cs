using System;

// A note about a new app version, shown once on the home panel.
[Serializable]
public class JigVersionNote
{
    public int messageId;
    public string title;
    public string message;
    public bool hasMinimumVersion;
}
