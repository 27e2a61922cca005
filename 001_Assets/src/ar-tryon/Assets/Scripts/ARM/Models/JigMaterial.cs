/*
 * Serializable material record whose UID starts as a fresh GUID string.
 */
using System;

[Serializable]
public class JigMaterial
{
    public string UID;
    public int Id;
    public string Name;

    public JigMaterial()
    {
        UID = Guid.NewGuid().ToString();
    }
}
