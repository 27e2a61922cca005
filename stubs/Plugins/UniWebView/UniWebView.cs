// UniWebView replacement: the in-app browser view component. The project only holds one; pages open through
// Application.OpenURL on this platform.
using UnityEngine;

public class UniWebView : MonoBehaviour { }
