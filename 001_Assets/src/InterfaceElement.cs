using UnityEngine;

// A piece of the app's uGUI interface.
public class InterfaceElement : MonoBehaviour
{
}
