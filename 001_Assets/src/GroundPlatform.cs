using UnityEngine;

// The platform the jig stands on in the 3D view.
public class GroundPlatform : MonoBehaviour
{
    public void SetVisibility(bool visible)
    {
        gameObject.SetActive(visible);
    }
}
