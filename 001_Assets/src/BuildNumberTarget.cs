/*
 * Fills the required TextMeshPro label with a version string built from a serialized template.
 */
using TMPro;
using UnityEngine;

[RequireComponent(typeof(TextMeshProUGUI))]
public class BuildNumberTarget : MonoBehaviour
{
    [SerializeField]
    private string _versionTemplate = "version #version# (#buildNumber#)";

    public void SetText(string version, string buildNumber)
    {
        // Every occurrence of each placeholder is replaced; with the default template, "1.2" and
        // "45" give "version 1.2 (45)".
        GetComponent<TextMeshProUGUI>().text = _versionTemplate.Replace("#version#", version).Replace("#buildNumber#", buildNumber);
    }
}
