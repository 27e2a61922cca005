using UnityEngine;

public class JigBase : MonoBehaviour
{
    public virtual void Awake()
    {
    }
}
